/*
 * Builds a ClaimedByFilter that matches objects by who has claimed them, and works only in
 * multi-user mode. A relation keyword is parsed first. AnyOf and NoneOf then need a list of user
 * names and user references, while the other relations must stand alone. The filter's Name
 * summarises the relation and, for lists, the counts of names and guids.
 */
namespace Elravo.Api.Parsing.Functions
{
	using System;
	using Api.Filters;
	using ModelFramework.Search;
	using Server.Client;
	using Utils.Exceptions;

	/// <summary>
	/// Implements the "ClaimedBy" function that builds a filter for the query.
	/// </summary>
	/// <remarks>
	/// "ClaimedBy" -Function
	/// ClaimedBy( ClaimedByFilter.CheckType.IsMe | ClaimedByFilter.CheckType.IsNotMe )
	/// ClaimedBy( ClaimedByFilter.CheckType.AnyOf | ClaimedByFilter.CheckType.NoneOf, UserId1 | UserName, UserKey2 | UserName, ... )
	/// </remarks>
	public class ClaimedByFunc : QueryFunction
	{
		///<summary>Initializes a new instance of <see cref="ClaimedByFunc"/>.</summary>
		public ClaimedByFunc()
		{
			FunctionName = "ClaimedBy";
			ShortFunctionName = "clm";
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
			// Checked before any token is read, so single-user projects reject the function even
			// when the argument list is well formed.
			if (AwsConnector.Instance.Mode != AwsMode.MultiUser)
				throw new ParseException(null, "{{ClaimedBy.NotAvailableForSingleUser}}The 'ClaimedBy' function is not available for single-user projects.");

			ClaimedByFilter.CheckType lRelation;
			bool lNoTokensFound;
			// lNoTokensFound reports whether anything follows the relation, and lNextIndex points
			// at the first argument token.
			int lNextIndex = ParsingHelper.ParseCustomRelation(aTokens, 0, out lRelation, out lNoTokensFound);
			var lFilter = new ClaimedByFilter { Relation = lRelation };

			// List relations need at least one user. Without one, the error is raised at the token
			// after the relation.
			if (lRelation == ClaimedByFilter.CheckType.AnyOf || lRelation == ClaimedByFilter.CheckType.NoneOf)
			{
				if (lNoTokensFound)
					throw new ParseException(aTokens.GetToken(lNextIndex), "{{ClaimedBy.NoParametersFound}}Expecting user names or user guids, but parameter list is empty.");
			}
			else
			{
				// Any token after a relation that takes no arguments is reported by its value,
				// e.g. ClaimedBy(IsMe, x) fails on 'x'.
				if (!lNoTokensFound)
				{
					var lToken = aTokens.GetToken(lNextIndex);
					throw new ParseException(lToken, "{{ClaimedBy.NoParametersExpected}}The 'Me', 'AnyOne' & 'NoOne' operator do not expect additional parameters, but '{0}' was found.", lToken.Value);
				}
				
				lFilter.Name = string.Format("ClaimedBy( {0} )", lFilter.Relation);
				return lFilter;
			}


			// Each argument goes to one of two lists: string literals to LockerNames and user
			// references to LockerGuids. For example, ClaimedBy(AnyOf, "name1", <user reference>)
			// yields one name and one guid.
			do
			{
				Token lToken = aTokens.GetToken(lNextIndex);

				var lStringToken = lToken as LiteralStringToken;
				if (lStringToken != null)
				{
					lFilter.LockerNames.Add(lStringToken.LiteralText);
				}
				else
				{
					var lReferenceToken = lToken as ReferenceToken;
					if (lReferenceToken != null)
					{
						// Reference tokens of any kind other than User are rejected with their
						// value.
						if (lReferenceToken.Kind == ReferenceKind.User)
						{
							lFilter.LockerGuids.Add(lReferenceToken.Guid);
						}
						else
						{
							throw new ParseException(lReferenceToken, "{{ClaimedBy.ExpectUserGuid}}Expecting a user guid, but found '{0}'", lReferenceToken.Value);
						}
					}
					else
					{
						throw new ParseException(lToken, "{{ClaimedBy.ExpectUserNameOrGuid}}Expecting either a user name or a user guid, but found '{0}'", lToken.Value);
					}
				}

				// Steps past the argument so that ParseSeparatorOrEndOfList can decide whether
				// another argument follows.
				++lNextIndex; // skip the '(', ',' or parameter name
			}
			while (!ParsingHelper.ParseSeparatorOrEndOfList(aTokens, ref lNextIndex));

			// Name carries only counts, e.g. ClaimedBy( AnyOf, [1 locker names, 1 locker guids] ).
			lFilter.Name = string.Format("ClaimedBy( {0}, [{1} locker names, {2} locker guids] )", lFilter.Relation, lFilter.LockerNames.Count, lFilter.LockerGuids.Count);
			return lFilter;
		}
	}

}
