namespace Elravo.Api.Parsing.Functions
{
	using Api;
	using ModelFramework.Search;

	/// <summary>
	/// Abstract base class to implement a query function.
	/// Query functions must generate a <see cref="FilterBase"/> search filter.
	/// </summary>
	public abstract class QueryFunction
	{
		/// <summary>
		/// Gets the list of allowed property data types. NULL if all types are allowed.
		/// </summary>
		public PropertyDataType[] AllowedPropertyTypes { get; protected set; }

		/// <summary>
		/// Gets the function's name.
		/// </summary>
		public string FunctionName { get; protected set; }

		/// <summary>
		/// Gets the function's short name.
		/// </summary>
		public string ShortFunctionName { get; protected set; }

		/// <summary>
		/// Gets whether this function operates on property types.
		/// </summary>
		public bool IsPropertyFuntion { get { return (AllowedPropertyTypes != null); } }

		/// <summary>
		/// Creates a search filter to match entries.
		/// </summary>
		/// <param name="aField">Field descriptor with name and type of the property or feature name.</param>
		/// <param name="aTokens">Token list with relation operator and optional reference values.</param>
		/// <param name="aSelfObject"> The reference to the object that has the filter defined, may be NULL. </param>
		/// <returns>The filter</returns>
		public abstract FilterBase CreateSearchFilter(FieldDescriptor aField, TokenList aTokens, ObjectProxy aSelfObject);
		
	}

}
