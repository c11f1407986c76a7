/*
 * A query over the host's models:
 *   [SELECT [*,] column, ...] [FROM PROJECT | FROM SELF] [WHERE] [criteria]
 *   [GROUP BY field] [ORDER BY field [ASC|DESC], ...] [LIMIT count]
 * Criteria are terms joined by AND and OR (AND binds tighter) and grouped by brackets. A term is a
 * query function such as Template(anyof, T1, T2), a property function such as
 * Compare(Name, contains, "x"), a comparison 'field relop value' (or 'field relop self->field')
 * handled by the relop function of the field's data type, or a bare Boolean field. A column is a
 * field, 'Feature.*' for all properties of a feature, or either after 'not' to drop it; '*' first
 * adds the columns of the rows' types and templates. FROM SELF keeps the self object's
 * descendants. ExecuteReader builds the filter graph, runs the host's Searcher into a SearchSink
 * and returns its ResultSet; results of queries that don't use self are cached while
 * QueryTools.ResultCacheEnabled is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elravo.Api.Criteria;
using Elravo.Api.Parsing;
using Elravo.Api.Parsing.Functions;
using Elravo.Api.Parsing.Tokens;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.Utils;

namespace Elravo.Api
{
	public class Query
	{
		private static readonly QueryFunction[] sFunctions =
		{
			new CompareFunc(), new TemplateFunc(), new ObjectTypeFunc(), new FeatureFunc(), new ClaimedByFunc(),
			new HasConflictFunc(), new IsAncestorOfFunc(), new IsDescendantOfFunc()
		};

		private static readonly IDefaultRelopFunction[] sRelopFunctions =
		{
			new RelopCompareNumberFunc(), new RelopCompareBooleanFunc(), new RelopCompareColorFunc(),
			new RelopCompareEnumFunc(), new RelopCompareDateTimeFunc(), new RelopCompareSlotFunc()
		};

		private readonly string mText;
		private TokenList mTokens;
		private int mPos;
		private ObjectProxy mSelf;

		public Query(string aText)
		{
			mText = aText;
		}

		public ResultSet ExecuteReader(ObjectProxy aSelfObject)
		{
			mSelf = aSelfObject;
			mTokens = Tokenizer.Tokenize(mText);
			mPos = 0;
			bool cacheable = !mTokens.Tokens.Any(t => t.IsReservedWord(ReservedWordToken.ReservedWords.Self));
			ResultSet cached = cacheable ? QueryTools.GetCachedResult(mText) : null;
			if (cached != null)
			{
				return cached;
			}

			var sink = new SearchSink();
			List<FieldDescriptor> columns = new List<FieldDescriptor>();
			bool star = false;
			if (Accept(ReservedWordToken.ReservedWords.Select))
			{
				star = Accept(OperatorToken.OperatorKind.Star);
				if (!star || Accept(OperatorToken.OperatorKind.Comma))
				{
					do
					{
						FieldDescriptor column;
						mPos = ParsingHelper.ParseFieldName(mTokens, mPos, true, true, out column);
						columns.Add(column);
					}
					while (Accept(OperatorToken.OperatorKind.Comma));
				}
			}
			if (Accept(ReservedWordToken.ReservedWords.From) && !Accept(ReservedWordToken.ReservedWords.Project))
			{
				Expect(ReservedWordToken.ReservedWords.Self);
				ParsingHelper.EnsureValidSelfObject(mTokens.GetToken(mPos - 1), mSelf);
				sink.PostFilter = new DescendantsOf(mSelf.Id);
			}
			Accept(ReservedWordToken.ReservedWords.Where);
			CriteriaNode criteria = IsClauseEnd(Current) ? null : ParseList(true);
			if (Accept(ReservedWordToken.ReservedWords.Group))
			{
				Expect(ReservedWordToken.ReservedWords.By);
				sink.GroupField = ParseField();
			}
			if (Accept(ReservedWordToken.ReservedWords.Order))
			{
				Expect(ReservedWordToken.ReservedWords.By);
				var sortDefinition = new List<FieldDescriptor>();
				do
				{
					FieldDescriptor field = ParseField();
					if (Accept(ReservedWordToken.ReservedWords.Desc))
					{
						field.SortDirection = SortDirection.Descending;
					}
					else
					{
						Accept(ReservedWordToken.ReservedWords.Asc);
					}
					sortDefinition.Add(field);
				}
				while (Accept(OperatorToken.OperatorKind.Comma));
				sink.SortDefinition = sortDefinition;
			}
			if (Accept(ReservedWordToken.ReservedWords.Limit))
			{
				var limit = Current as IntegerNumberToken;
				if (limit == null || limit.NumberValue < 1)
				{
					throw new ParseException(Current, "{{Limit.NumberExpected}}A positive number was expected after 'limit', but '{0}' was found.", Current.Value);
				}
				sink.Limit = Convert.ToInt32(limit.NumberValue);
				mPos++;
			}
			if (!Current.IsEndOfStream())
			{
				throw new ParseException(Current, "{{UnexpectedToken}}Unexpected '{0}' found.", Current.Value);
			}

			var searcher = new Searcher(sink);
			new FilterGraphBuilder().BuildGraph(searcher, criteria);
			searcher.Execute();
			if (star)
			{
				sink.ResultSet.CalculateColumns();
			}
			sink.PreProcessFields(columns);
			if (cacheable)
			{
				QueryTools.SetCachedResult(mText, sink.ResultSet);
			}
			return sink.ResultSet;
		}

		private Token Current
		{
			get { return mTokens.GetToken(mPos); }
		}

		private bool Accept(ReservedWordToken.ReservedWords aWord)
		{
			if (!Current.IsReservedWord(aWord))
			{
				return false;
			}
			mPos++;
			return true;
		}

		private bool Accept(OperatorToken.OperatorKind aKind)
		{
			if (!Current.IsOperatorToken(aKind))
			{
				return false;
			}
			mPos++;
			return true;
		}

		private void Expect(ReservedWordToken.ReservedWords aWord)
		{
			if (!Accept(aWord))
			{
				throw new ParseException(Current, "{{KeywordExpected}}'{0}' was expected, but '{1}' was found.", aWord, Current.Value);
			}
		}

		private FieldDescriptor ParseField()
		{
			FieldDescriptor field;
			mPos = ParsingHelper.ParseFieldName(mTokens, mPos, out field);
			ModelTypeRegistry.SetupColumnType(field, null);
			return field;
		}

		private static bool IsClauseEnd(Token aToken)
		{
			return aToken is DelimiterToken && !aToken.IsOpenParenthesis()
				|| aToken.IsReservedWord(ReservedWordToken.ReservedWords.Group)
				|| aToken.IsReservedWord(ReservedWordToken.ReservedWords.Order)
				|| aToken.IsReservedWord(ReservedWordToken.ReservedWords.Limit);
		}

		/// <summary>
		/// Reads terms joined by OR (aOr) or by AND. A list of one term is that term, and a nested
		/// list of the same kind is merged, so AND and OR lists alternate as the graph builder
		/// expects.
		/// </summary>
		private CriteriaNode ParseList(bool aOr)
		{
			CriteriaList list = aOr ? (CriteriaList)new OrCriteriaList() : new AndCriteriaList();
			do
			{
				CriteriaNode term = aOr ? ParseList(false) : ParseTerm();
				if (term.Type == list.Type)
				{
					list.Terms.AddRange(((CriteriaList)term).Terms);
				}
				else
				{
					list.Terms.Add(term);
				}
			}
			while (Accept(aOr ? ReservedWordToken.ReservedWords.Or : ReservedWordToken.ReservedWords.And));
			return list.Terms.Count == 1 ? list.Terms[0] : list;
		}

		private CriteriaNode ParseTerm()
		{
			Token start = Current;
			if (start.IsOpenParenthesis())
			{
				mPos++;
				CriteriaNode inner = ParseList(true);
				if (!Current.IsCloseParenthesis())
				{
					throw new ParseException(Current, "{{ExpectedCloseParenthesis}}')' was expected, but '{0}' was found.", Current.Value);
				}
				mPos++;
				return inner;
			}
			var idToken = start as IdentifierToken;
			if (idToken != null && mTokens.GetToken(mPos + 1).IsOpenParenthesis())
			{
				return new FilterCriteria { SearchFilter = ParseFunction(idToken) };
			}
			FieldDescriptor field = ParseField();
			var relop = Current as OperatorToken;
			IDefaultRelopFunction function = sRelopFunctions.FirstOrDefault(f => f.DefaultDataTypes.Contains(field.DataType));
			if (function == null)
			{
				throw new ParseException(start, "{{NoRelopForDataType}}Properties of type '{0}' can not be compared with an operator.", field.DataType);
			}
			if (relop == null || relop.Kind > OperatorToken.OperatorKind.GreaterOrEqual)
			{
				if (field.DataType != PropertyDataType.Boolean)
				{
					throw new ParseException(Current, "{{ExpectedRelop}}A comparison operator was expected, but '{0}' was found.", Current.Value);
				}
				return new FilterCriteria { SearchFilter = function.CreateRelopSearchFilter(field, null, null, mSelf) };
			}
			mPos++;
			if (Current.IsReservedWord(ReservedWordToken.ReservedWords.Self) && mTokens.GetToken(mPos + 1).IsDereference())
			{
				ParsingHelper.EnsureValidSelfObject(Current, mSelf);
				FieldDescriptor selfField;
				mPos = ParsingHelper.ParseFieldName(mTokens, mPos + 2, out selfField);
				ModelTypeRegistry.SetupColumnType(selfField, null);
				return new FilterCriteria { SearchFilter = function.CreateSelfRelopSearchFilter(field, relop, mSelf.GetValue(selfField)) };
			}
			int end = mPos;
			while (!IsClauseEnd(mTokens.GetToken(end)) && !mTokens.GetToken(end).IsReservedWord(ReservedWordToken.ReservedWords.And)
				&& !mTokens.GetToken(end).IsReservedWord(ReservedWordToken.ReservedWords.Or))
			{
				end++;
			}
			if (end == mPos)
			{
				throw new ParseException(Current, "{{ExpectedValue}}A value was expected, but '{0}' was found.", Current.Value);
			}
			FilterBase filter = function.CreateRelopSearchFilter(field, relop, mTokens.GetRange(mPos, end - mPos), mSelf);
			mPos = end;
			return new FilterCriteria { SearchFilter = filter };
		}

		/// <summary>
		/// Reads Name( parameters ) and lets the named function build its filter from the
		/// parameters; a property function takes the field as its first parameter.
		/// </summary>
		private FilterBase ParseFunction(IdentifierToken aName)
		{
			QueryFunction function = sFunctions.FirstOrDefault(f =>
				string.Equals(f.FunctionName, aName.Identifier, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(f.ShortFunctionName, aName.Identifier, StringComparison.OrdinalIgnoreCase));
			if (function == null)
			{
				throw new ParseException(aName, "{{UnknownFunction}}'{0}' is no known query function.", aName.Identifier);
			}
			mPos += 2;
			int last = ParsingHelper.FindEndToken(mTokens, mTokens.GetToken(mPos - 1), mPos);
			FieldDescriptor field = null;
			if (function.IsPropertyFuntion)
			{
				// '*' instead of a field searches all texts of an object.
				field = Accept(OperatorToken.OperatorKind.Star) ? new FieldDescriptor { DataType = PropertyDataType.Text } : ParseField();
				if (!function.AllowedPropertyTypes.Contains(field.DataType))
				{
					throw new ParseException(aName, "{{UnsupportedDataType}}'{0}' does not support properties of type '{1}'.", function.FunctionName, field.DataType);
				}
				if (!Current.IsSeparator())
				{
					throw new ParseException(Current, "{{ExpectedComma}}A separator ',' was expected, but '{0}' was found.", Current.Value);
				}
				mPos++;
			}
			FilterBase filter = function.CreateSearchFilter(field, mTokens.GetRange(mPos, last - mPos + 1), mSelf);
			mPos = last + 2;
			return filter;
		}

		/// <summary>
		/// FROM SELF: keeps the models below the self object in the hierarchy.
		/// </summary>
		private class DescendantsOf : IResultSetPostFilter
		{
			private readonly ulong mRootId;

			public DescendantsOf(ulong aRootId)
			{
				mRootId = aRootId;
			}

			public bool IsValidResultSetModel(BaseModel aModel)
			{
				for (var parent = (aModel as HierarchicalModel)?.Parent; parent != null; parent = parent.Parent)
				{
					if (parent.Id == mRootId)
					{
						return true;
					}
				}
				return false;
			}
		}
	}
}
