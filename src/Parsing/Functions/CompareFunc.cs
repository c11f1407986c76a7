/*
 * Builds property comparison filters for text, slot and object-strip properties, choosing the
 * filter class by the field's data type. Each branch first parses a relation limited to that
 * type's allowed list. It then parses the values: one text plus an optional case flag, a list of
 * object references, or nothing for the strip's emptiness checks. The text and strip branches then
 * check that the argument list is closed, and every built filter gets a readable Name. Other data
 * types are rejected with a ParseException.
 */
namespace Elravo.Api.Parsing.Functions
{
	using Api.Filters;
	using ModelFramework.Search;
	using Utils.Exceptions;

	/// <summary>
	/// Function that handles the different comparisons in a query language expression.
	/// </summary>
	/// <remarks>
	/// Text comparisons:
	/// Compare( PropertyDataType::Text, CommonFilterRelation::Equal   | CommonFilterRelation::NotEqual         , StringLiteral UserText [, bool/KeyWord CaseSensitive = false] )
	/// Compare( PropertyDataType::Text, CommonFilterRelation::Less    | SR: CommonFilterRelation::Greater      , StringLiteral UserText [, bool/KeyWord CaseSensitive = false] )
	/// Compare( PropertyDataType::Text, CommonFilterRelation::LessOrEqual  | SR: CommonFilterRelation::GreaterOrEqual  , StringLiteral UserText [,  bool/KeyWord CaseSensitive = false] )
	/// Compare( PropertyDataType::Text, CommonFilterRelation::BeginsWith  | SR: CommonFilterRelation::EndsWith       , StringLiteral BeginSequence [,  bool/KeyWord CaseSensitive = false ] )
	/// Compare( PropertyDataType::Text, CommonFilterRelation::DoesNotBeginWith  | SR: CommonFilterRelation::DoesNotEndWith, StringLiteral BeginSequence [,  bool/KeyWord CaseSensitive = false ] )
	/// Compare( PropertyDataType::Text, CommonFilterRelation::Contains    | SR: CommonFilterRelation::DoesNotContain, StringLiteral ContainingSequence [,  bool/KeyWord CaseSensitive = false ] )
	/// Compare( PropertyDataType::Text, CommonFilterRelation::ContainsAny     | SR: CommonFilterRelation::ContainsNonOf, StringLiteral ContainingSequence1 [StringLiteral ContainingSequence1], ... [,  bool/KeyWord CaseSensitive = false ] )
	/// Compare( PropertyDataType::Text, CommonFilterRelation::ContainsAll, StringLiteral ContainingSequence1 [StringLiteral ContainingSequence1], ... [,  bool/KeyWord CaseSensitive = false ] )
	/// Compare( PropertyDataType::Text, MatchRegex | DoesNotMatchRegex   , StringLiteral Regex [,  bool/KeyWord CaseSensitive = false] )
	/// Compare( PropertyDataType::Text, IsSet | IsNotSet )
	/// 
	/// Slot comparisons:
	/// Compare( PropertyDataType::Slot, CommonFilterRelation::IsSet | CommonFilterRelation::IsNotSet )
	/// Compare( PropertyDataType::Slot, Equal | NotEqual, ObjectReferenceLiteral | this | null )
	/// Compare( PropertyDataType::Slot, ContainsAny | CommonFilterRelation::ContainsNonOf, ObjectReferenceLiteral Value1 [, ObjectReferenceLiteral Value2], ... )
	/// 
	/// Strip comparisons:
	/// Compare( PropertyDataType::ObjectStrip, ContainsAny | CommonFilterRelation::ContainsNonOf, ObjectReferenceLiteral Value1 [, ObjectReferenceLiteral Value2], ... )
	/// Compare( PropertyDataType::ObjectStrip, ContainsAll, ObjectReferenceLiteral Value1 [, ObjectReferenceLiteral Value2], ... )
	/// Compare( PropertyDataType::ObjectStrip, CommonFilterRelation::IsEmpty | CommonFilterRelation::IsNotEmpty )
	/// </remarks>
	public class CompareFunc : QueryFunction
	{
		///<summary>Filter relations that are allowed for property of Text types.</summary>
		private static readonly CommonFilterRelation[] AllowedTextRelations = new CommonFilterRelation[]
		{
			CommonFilterRelation.Equal,
			CommonFilterRelation.NotEqual,
			CommonFilterRelation.Less,
			CommonFilterRelation.LessOrEqual,
			CommonFilterRelation.Greater,
			CommonFilterRelation.GreaterOrEqual,
			CommonFilterRelation.BeginsWith,
			CommonFilterRelation.DoesNotBeginWith,
			CommonFilterRelation.EndsWith,
			CommonFilterRelation.DoesNotEndWith,
			CommonFilterRelation.Contains,
			CommonFilterRelation.DoesNotContain,
			CommonFilterRelation.ContainsAny,
			CommonFilterRelation.ContainsNonOf,
			CommonFilterRelation.ContainsAll,
			CommonFilterRelation.MatchRegex,
			CommonFilterRelation.DoesNotMatchRegex,
			CommonFilterRelation.IsSet,
			CommonFilterRelation.IsNotSet,
		};

		///<summary>Filter relations that are allowed for slot properties.</summary>
		private static readonly CommonFilterRelation[] AllowedSlotRelations = new CommonFilterRelation[]
		{
			CommonFilterRelation.IsSet,
			CommonFilterRelation.IsNotSet,
			CommonFilterRelation.Equal,
			CommonFilterRelation.NotEqual,
			CommonFilterRelation.ContainsAny,
			CommonFilterRelation.ContainsNonOf
		};

		///<summary>Filter relations that are allowed for strip properties.</summary>
		private static readonly CommonFilterRelation[] AllowedStripRelations = new CommonFilterRelation[]
		{
			CommonFilterRelation.ContainsAny,
			CommonFilterRelation.ContainsNonOf,
			CommonFilterRelation.ContainsAll,
			CommonFilterRelation.IsEmpty,
			CommonFilterRelation.IsNotEmpty
		};

		///<summary>Initializes a new instance of <see cref="CompareFunc"/>.</summary>
		public CompareFunc()
		{
			FunctionName = "Compare";
			ShortFunctionName = "cmp";
			// Because this list is not null, QueryFunction.IsPropertyFuntion is true for Compare.
			// The three types match the three branches of CreateSearchFilter.
			AllowedPropertyTypes = new[]
			{
				PropertyDataType.Text,
				PropertyDataType.Slot,
				PropertyDataType.ObjectStrip,
			};
		}

		#region The Search Filter

		/// <summary>
		/// Creates a search filter to compare all BaseModel objects.
		/// </summary>
		public override FilterBase CreateSearchFilter(FieldDescriptor aField, TokenList aTokens, ObjectProxy aSelfObject)
		{
			// The field descriptor's stored type picks the branch, before any token is looked at.
			PropertyDataType lDataType = aField.DataType;
			
			switch (lDataType)
			{
				case PropertyDataType.Text:
				{
					// An empty property name turns the field into null. The filter receives the
					// null, and the Name shows AnyText() in its place.
					if (string.IsNullOrEmpty(aField.FieldName))
						aField = null;

					// Case-insensitive by default; only an extra argument after the text can turn
					// case sensitivity on.
					var lTextFilter = new TextPropertyFilter { IsCaseSensitive = false, Field = aField };

					CommonFilterRelation lTextRelation;
					// A relation outside AllowedTextRelations fails inside ParseRelation. The
					// returned index points at the value token.
					int lNextIndex = ParsingHelper.ParseRelation(aTokens, 0, AllowedTextRelations, out lTextRelation);
					lTextFilter.Relation = lTextRelation;
					string lText;
					// Exactly one text value is read here, with aSelfObject handed to
					// ParseTextValue.
					lNextIndex = ParsingHelper.ParseTextValue(aTokens, lNextIndex, aSelfObject, out lText);
					lTextFilter.CompareText = lText;

					// False means a separator was passed and another argument follows, which is
					// read as the case flag.
					if (!ParsingHelper.ParseSeparatorOrEndOfList(aTokens, ref lNextIndex))
					{
						lNextIndex = ParsingHelper.ParseTextValue(aTokens, lNextIndex, aSelfObject, out lText);
						// 'true' or 'false' set the flag; any other text turns it on when it
						// contains the letter s in any case, so CaseSensitive or cs turn it on.
						bool lFlag;
						lTextFilter.IsCaseSensitive = bool.TryParse(lText, out lFlag) ? lFlag : lText.IndexOf("s", System.StringComparison.InvariantCultureIgnoreCase) >= 0;
					}

					// Anything left after the text or the flag fails here, e.g. a fifth argument.
					ParsingHelper.EnsureEndOfList(aTokens, lNextIndex);

					// Example name: Compare<Text>( AnyText(), Contains, 'abc', CS=False).
					lTextFilter.Name = string.Format("Compare<Text>( {0}, {1}, '{2}', CS={3})",
						(aField == null) ? "AnyText()" : aField.ToString(),
						lTextFilter.Relation,
						lTextFilter.CompareText,
						lTextFilter.IsCaseSensitive);

					return lTextFilter;
				}
				case PropertyDataType.Slot:
				{
					// Same opening as the text branch but with AllowedSlotRelations. i points at
					// the first reference token.
					int i = ParsingHelper.ParseRelation(aTokens, 0, AllowedSlotRelations, out var lRelation);

					var   lSlotFilter = new RefSlotPropertyFilter
					{
						Field = aField,
						Relation = lRelation
					};

					// References are collected into the filter's ObjectIds starting at i, with
					// aSelfObject passed along.
					ParsingHelper.ParseObjectList(aTokens, i, aSelfObject, lSlotFilter.ObjectIds);
					// Receives the start index, the relation and the number of collected
					// references. This is the only argument check in the slot branch after the
					// list is parsed.
					ParsingHelper.EnsureSingleElementForEquality(aTokens, i, lRelation, lSlotFilter.ObjectIds.Count);
					// Name reports only the count, e.g. Compare<Slot>(field, ContainsAny, 3
					// references).
					lSlotFilter.Name = $"Compare<Slot>({aField}, {lSlotFilter.Relation}, {lSlotFilter.ObjectIds.Count} references)";
					return lSlotFilter;
				}
				case PropertyDataType.ObjectStrip:
				{
					int i = ParsingHelper.ParseRelation(aTokens, 0, AllowedStripRelations, out var lRelation);

					var   lStripFilter = new RefStripPropertyFilter
					{
						Field    = aField,
						Relation = lRelation
					};

					// Emptiness relations take no references, so control goes straight to the
					// end-of-list check, where any trailing argument fails.
					switch (lRelation)
					{
						case CommonFilterRelation.IsSet: // no args
						case CommonFilterRelation.IsNotSet: // no args
						case CommonFilterRelation.IsEmpty: // no args
						case CommonFilterRelation.IsNotEmpty: // no args
							break;
						default:
							// For the list relations, the returned index is kept so that
							// EnsureEndOfList checks the position after the last reference.
							i = ParsingHelper.ParseObjectList(aTokens, i, aSelfObject, lStripFilter.ObjectIds);
							break;
					}

					ParsingHelper.EnsureEndOfList(aTokens, i);
					// ObjectIds stays empty for relations that take no arguments, so their Name
					// shows 0 references.
					lStripFilter.Name = $"Compare<Strip>({aField}, {lStripFilter.Relation}, {lStripFilter.ObjectIds.Count} references)";
					return lStripFilter;
				}
				default:
					// Reported at the first token, since the data type itself has no token of its
					// own.
					throw new ParseException(aTokens.GetToken(0), "{{Compare.InvalidDataType}}Invalid data type '{0}' found in 'Compare'", lDataType);
			}
		}

		#endregion The Search Filter
	}

}
