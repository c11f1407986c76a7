/*
 * Builds an IsDescendantOfFilter against one target object, with the same argument parsing as
 * IsAncestorOf. The target is self or an object reference. An optional identifier after it becomes
 * AscendField, and up to two integers set MaxDistance and then MinDistance. The Name shows the
 * target id as 16 hex digits, the field or "Parent", and both distances.
 */
namespace Elravo.Api.Parsing.Functions
{
	using System;
	using System.Collections.Generic;

	using Api.Filters;
	using ModelFramework;
	using ModelFramework.Search;
	using Utils.Exceptions;

	/// <summary>
	/// Implements the "IsDescendantOf(...)" function that builds a filter for the query.
	/// </summary>
	/// <remarks>
	/// "IsDescendantOf(...)" -Function
	/// IsDescendantOf( !ObjectReference !self-placeholder [, MaxDistance = -1 [, MinDistance = 1 ] ] )
	/// </remarks>
	public class IsDescendantOfFunc : QueryFunction
	{
		///<summary>Initializes a new instance of <see cref="IsDescendantOfFunc"/>.</summary>
		public IsDescendantOfFunc()
		{
			FunctionName = "IsDescendantOf";
			AllowedPropertyTypes = null; // all types allowed
		}

		/// <summary>
		/// Creates a search filter to match entries.
		/// </summary>
		/// <param name="aField">Field descriptor with name and type of the property or feature name.</param>
		/// <param name="aTokens">Token list with relation operator and optional reference values.</param>
		/// <param name="aSelfObject"> The reference to the object that has the filter defined. </param>
		/// <returns>The filter</returns>
		public override FilterBase CreateSearchFilter(FieldDescriptor aField, TokenList aTokens, ObjectProxy aSelfObject)
		{
			var lFilter = new IsDescendantOfFilter();

			// check first parameter: ID(!, ...) or !self
			int i;
			Token lToken = aTokens.GetToken(0);
			// The self keyword counts only when a self object is given. Without one, the token is
			// parsed as an ordinary object reference.
			if (lToken.IsReservedWord(ReservedWordToken.ReservedWords.Self) && aSelfObject != null)
			{
				i = 1;
				lFilter.TargetId = aSelfObject.Id;
			}
			else
			{
				var lReferenceList = new List<UInt64>();
				// The null self object here means the reference is parsed on its own. The single
				// added id becomes the target.
				i = ParsingHelper.ParseAndAddObject(aTokens, 0, null, lReferenceList);
				lFilter.TargetId = lReferenceList[0];
			}

			// check the second parameter: ID(, idref, ...) or !self , Id-Property-Name
			lToken = aTokens.GetToken(i);

			if (lToken.IsSeparator())
			{
				// are there two tokens after the first separator?
				Token lNextToken = aTokens.GetToken(i + 1);
				// The second argument is optional and recognised only by being an identifier. An
				// integer after the comma is left for the distance blocks.
				if (lNextToken is IdentifierToken)
				{
					++i;
					// ok, they tokens are a comma and an identitfier token, so it must be the second argument
					FieldDescriptor lField;
					i = ParsingHelper.ParseFieldName(aTokens, i, out lField);
					// Sets up the column type for the parsed field before it is stored as
					// AscendField.
					ModelTypeRegistry.SetupColumnType(lField, null);
					lFilter.AscendField = lField;

					lToken = aTokens.GetToken(i);
				}
			}

			// if there is a comma, there must be a third parameter
			if (lToken.IsSeparator())
			{
				// are there two tokens after the first separator?
				Token lNextToken = aTokens.GetToken(i + 1);
				var lIntToken = lNextToken as IntegerNumberToken;
				// Any non-integer after a comma fails here, e.g. (self, "x").
				if (lIntToken != null)
				{
					// Convert.ToInt32 throws OverflowException when the value exceeds the Int32
					// range.
					lFilter.MaxDistance = Convert.ToInt32(lIntToken.NumberValue);
					i += 2;
					lToken = aTokens.GetToken(i);
				}
				else
				{
					throw new ParseException(lNextToken, "{{ExpectingInteger}}An integer value was expected but '{0}' was found.", lNextToken.Value);
				}
			}
			// if there is a comma, there must be a fourth parameter
			if (lToken.IsSeparator())
			{
				// are there two tokens after the first separator?
				Token lNextToken = aTokens.GetToken(i + 1);
				var lIntToken = lNextToken as IntegerNumberToken;
				if (lIntToken != null)
				{
					// For example, (self, 5, 2) ends with MaxDistance 5 and MinDistance 2. A
					// single integer sets only MaxDistance.
					lFilter.MinDistance = Convert.ToInt32(lIntToken.NumberValue);
					i += 2;
				}
				else
				{
					throw new ParseException(lNextToken, "{{ExpectingInteger}}An integer value was expected but '{0}' was found.", lNextToken.Value);
				}
			}

			// ensure that the parameter list is closed
			ParsingHelper.EnsureEndOfList(aTokens, i);
			// Example name: IsDescendantOf( 0x00000000000000FF, Parent, 5, 2) for target 255 with
			// no property name.
			lFilter.Name = string.Format("IsDescendantOf( 0x{0:X16}, {1}, {2}, {3})", lFilter.TargetId, lFilter.AscendField != null ? lFilter.AscendField.ToString() : "Parent", lFilter.MaxDistance, lFilter.MinDistance);
			return lFilter;
		}

	}
	
}
