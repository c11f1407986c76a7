/*
 * Builds a FindConflictsFilter whose SearchIn flags choose which kinds of conflict to look for.
 * With no arguments it searches all kinds. Otherwise each identifier is parsed as a
 * SearchConflictsIn name and the flags are combined.
 */
namespace Elravo.Api.Parsing.Functions
{
	using System;
	using ModelFramework.Search;
	using Models.General.Filters;
	using Utils.Exceptions;

	/// <summary>
	/// Implements the "HasConflict(...)" function that builds a filter for the query.
	/// </summary>
	/// <remarks>
	/// "HasConflict(...)" -Function
	/// HasConflict( [ConflictType1 [, ConflictType2, ...] ] )
	/// </remarks>
	public class HasConflictFunc : QueryFunction
	{
		///<summary>Initializes a new instance of <see cref="HasConflictFunc"/>.</summary>
		public HasConflictFunc()
		{
			FunctionName = "HasConflict";
			AllowedPropertyTypes = null; // all types allowed
		}

		/// <summary>
		/// Creates a search filter to find entries that have a conflict.
		/// </summary>
		/// <param name="aField">Field descriptor with name and type of the property or feature name.</param>
		/// <param name="aTokens">Token list with relation operator and optional reference values.</param>
		/// <param name="aSelfObject"> The reference to the object that has the filter defined, unused in this filter. </param>
		/// <returns>The filter</returns>
		public override FilterBase CreateSearchFilter(FieldDescriptor aField, TokenList aTokens, ObjectProxy aSelfObject)
		{
			var lFilter = new FindConflictsFilter();
			// A list of one token or none counts as empty and selects every conflict kind.
			if (aTokens.Tokens.Count <= 1)
			{
				lFilter.SearchIn = SearchConflictsIn.All;
			}
			else
			{
				int i = 0;
				// Starts with no flags, and each parsed name is OR-ed in; for example,
				// "References, Asset" gives References | Asset.
				SearchConflictsIn lSearchIn = 0;
				while (i < aTokens.Tokens.Count)
				{
					Token lToken = aTokens.GetToken(i);
					var lIdToken = lToken as IdentifierToken;
					if (lIdToken == null)
						throw new ParseException(lToken, "{{HasConflict.ExpectIdentifier}}Expecting a conflict-type name, but found '{0}'.", lToken.Value);

					SearchConflictsIn lIn;
					// Names match the enum members case-insensitively.
					if (!Enum.TryParse(lIdToken.Identifier, true, out lIn))
						throw new ParseException(lIdToken, "{{HasConflict.InvalidValue}}The given conflict-type name '{0}' is not known. Valid values are: References, FeatureValues, TechnicalNames, Asset.", 
							lIdToken.Identifier);

					++i; // skip the parameter name
					lSearchIn |= lIn;

					// True ends the list. Otherwise the separator is passed and the next name is
					// read.
					if (ParsingHelper.ParseSeparatorOrEndOfList(aTokens, ref i))
						break;
				}
				lFilter.SearchIn = lSearchIn;

				// Runs after the loop, which ends either at the end of the list or when the index
				// passes the token count.
				ParsingHelper.EnsureEndOfList(aTokens, i);
			}

			lFilter.Name = string.Format("HasConflict( {0} )", lFilter.SearchIn);
			return lFilter;
		}
	}

}
