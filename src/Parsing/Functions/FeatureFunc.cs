/*
 * Builds a FeatureFilter that matches objects by which features they have. After a relation of
 * ContainsAny, ContainsNonOf or ContainsAll, each argument must be an identifier naming a feature
 * blueprint. Each name is turned into that blueprint's id in FeatureIds, and an unknown name stops
 * parsing.
 */
namespace Elravo.Api.Parsing.Functions
{
	using System;
	using System.Collections.Generic;
	using Api.Filters;

	using ModelFramework.Search;
	using Utils.Exceptions;

	/// <summary>
	/// Implements the "Feature" function that builds a filter for the query.
	/// </summary>
	/// <remarks>
	/// "Feature" -Function
	/// Feature( CommonFilterRelation::ContainsAny | CommonFilterRelation::ContainsNonOf | CommonFilterRelation::ContainsAll,
	///          ID|StringLiteral FEATURE1, ID|StringLiteral FEATURE2, ...
	/// </remarks>
	public class FeatureFunc : QueryFunction
	{
		///<summary>List of relations that are allowed for this function.</summary>
		private static readonly CommonFilterRelation[] AllowedRelations = new[]
		{
			CommonFilterRelation.ContainsAny,
			CommonFilterRelation.ContainsNonOf,
			CommonFilterRelation.ContainsAll
		};

		///<summary>Initializes a new instance of <see cref="FeatureFunc"/>.</summary>
		public FeatureFunc()
		{
			FunctionName = "Feature";
			ShortFunctionName = "feat";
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
			CommonFilterRelation lRelation;
			// Only the three listed relations pass. The returned index points at the first feature
			// name.
			int lNextIndex = ParsingHelper.ParseRelation(aTokens, 0, AllowedRelations, out lRelation);
			var lFilter = new FeatureFilter { Relation = lRelation };

			// Fetched once but scanned again for each argument, so the lookup cost is names times
			// blueprints.
			IEnumerable<Models.General.ModelCustomization.FeatureBlueprint> lFeatures = ModelFramework.ModelRepository.Instance.GetModels<Models.General.ModelCustomization.FeatureBlueprint>();

			do
			{
				Token lToken = aTokens.GetToken(lNextIndex);
				var lIdToken = lToken as IdentifierToken;

				// String literals are rejected here; only identifier tokens name features.
				if (lIdToken == null)
					throw new ParseException(lToken, "{{Feature.IdentifierExpected}}A feature technical name was expected, but '{0}' was found.", lToken.Value);
				
				UInt64 lId = 0UL;
				// The first blueprint with an exactly equal technical name wins. The comparison is
				// case-sensitive.
				foreach (var lFeature in lFeatures)
				{
					if (lFeature.TechnicalName == lIdToken.Identifier)
					{
						lId = lFeature.Id;
						break;
					}
				}

				// Zero stands for "not found", so a blueprint whose Id is 0 can't be selected.
				if (lId == 0UL)
					throw new ParseException(lToken, "{{Feature.UnknownFeature}}The supplied feature name '{0}' is unknown.", lIdToken.Identifier);

				lFilter.FeatureIds.Add(lId);
				// Steps past the name so that the separator check looks at the next token.
				++lNextIndex; // skip the '(', ',' or parameter name

			}
			while (!ParsingHelper.ParseSeparatorOrEndOfList(aTokens, ref lNextIndex));

			if (lFilter.FeatureIds.Count < 1)
				throw new ParseException(aTokens.GetToken(0), "{{Feature.MissingNames}}At least one feature's technical name is expected.");

			// Name holds the relation and count, e.g. Feature( ContainsAll, [2 names]).
			lFilter.Name = string.Format("Feature( {0}, [{1} names])", lFilter.Relation, lFilter.FeatureIds.Count);
			return lFilter;
		}
	}
}
