/*
 * The entry points that Query uses to build a filter for 'field relop value' on a field of one of
 * the named data types.
 */
using Elravo.ModelFramework.Search;

namespace Elravo.Api.Parsing.Functions
{
	/// <summary>
	/// A function that handles 'field relop value' for the data types it names.
	/// </summary>
	public interface IDefaultRelopFunction
	{
		PropertyDataType[] DefaultDataTypes { get; }
		FilterBase CreateRelopSearchFilter(FieldDescriptor aField, OperatorToken aRelOp, TokenList aTokens, ObjectProxy aSelfObject);
		FilterBase CreateSelfRelopSearchFilter(FieldDescriptor aField, OperatorToken aRelOp, object aValue);
	}
}
