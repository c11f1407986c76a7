/*
 * Builds a search filter from a parsed 'field relop value' part of a query. The class takes a
 * field, a relational operator token and the tokens to its right. It reads the operand from the
 * first token and returns a typed property filter; its CreateSelfRelopSearchFilter variant takes a
 * value that is already known instead of tokens. Bad query input is reported as a ParseException
 * tied to the offending token, with a message key in double braces before the readable text.
 */
using System;
using System.Globalization;
using Elravo.Api.Filters;
using Elravo.ModelFramework.Search;

namespace Elravo.Api.Parsing.Functions
{
  /// <summary>
  /// Handles relational operators on date/time properties. The operand is either an integer tick
  /// count, taken as UTC, or a literal string in one of the sDateFormats patterns.
  /// </summary>
  public class RelopCompareDateTimeFunc : QueryFunction, IDefaultRelopFunction
  {
    private static readonly CommonFilterRelation[] AllowedRelations = {
                                              CommonFilterRelation.Equal,
                                              CommonFilterRelation.NotEqual,
                                              CommonFilterRelation.Less,
                                              CommonFilterRelation.LessOrEqual,
                                              CommonFilterRelation.Greater,
                                              CommonFilterRelation.GreaterOrEqual
                                            };

    /// <summary>
    /// TryParseExact tries these exact patterns. The last one has no date part, so with
    /// NoCurrentDateDefault such a value lands on the date of DateTime.MinValue rather than today.
    /// </summary>
    private static readonly string[] sDateFormats = { "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.ffff", "HH:mm:ss.ffff" };

    public RelopCompareDateTimeFunc()
    {
      // A null FunctionName goes with CreateSearchFilter throwing: this class builds filters only
      // through its relop entry points.
      FunctionName = null;
      AllowedPropertyTypes = null;
    }

    public override FilterBase CreateSearchFilter(FieldDescriptor aField, TokenList aTokens, ObjectProxy aSelfObject)
    {
      throw new NotImplementedException("This handler is not supposed to be called a query function, only for handling simple relops");
    }

    public FilterBase CreateRelopSearchFilter(FieldDescriptor aField, OperatorToken aRelOp, TokenList aTokens, ObjectProxy aSelfObject)
    {
      // MapOperatorToFilterRelation reports operators it cannot map as None, and that is the only
      // value rejected here. Any other relation the mapping returns is accepted for dates.
      var relation = ApiHelper.MapOperatorToFilterRelation(aRelOp);
      if (relation == CommonFilterRelation.None)
      {
        throw new ParseException(aRelOp, "{{DateTime.UnsupportedRelation}}The given relation '{0}' is not supported for date/time properties.", aRelOp.Value);
      }

      var filter = new DateTimePropertyFilter { Field = aField, Relation =  relation};

      // parse the expression
      var token = aTokens.GetToken(0);
      var numberToken = token as IntegerNumberToken;
      if (numberToken != null)
      {
        // An integer counts 100 ns ticks from DateTime.MinValue in UTC. So 0 gives
        // DateTime.MinValue and 864000000000 gives exactly one day later. A negative or too large
        // count makes the DateTime constructor throw ArgumentOutOfRangeException.
        filter.DateTime = new DateTime(numberToken.NumberValue, DateTimeKind.Utc);
        // The "s" format prints to whole seconds, so the filter name drops any sub-second part the
        // ticks carry.
        filter.Name = String.Format("CompareDateTime({0}, {1}, {2})", aField, filter.Relation, filter.DateTime.ToString("s"));
        return filter;
      }

      var stringToken = token as LiteralStringToken;
      if (stringToken != null)
      {
        DateTime parsedDateTime;
        // The fixed en-US culture keeps parsing independent of the machine culture, and leading,
        // trailing and inner whitespace is tolerated. AssumeUniversal reads the text as UTC;
        // without AdjustToUniversal, .NET returns that moment converted to local time.
        if (DateTime.TryParseExact(stringToken.LiteralText, sDateFormats, new CultureInfo("en-US"), DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AssumeUniversal | DateTimeStyles.NoCurrentDateDefault, out parsedDateTime))
        {
          filter.DateTime = parsedDateTime;
          filter.Name = String.Format("CompareDateTime({0}, {1}, {2})", aField, filter.Relation, filter.DateTime.ToString("s"));
          return filter;
        }

        throw new ParseException(token, "{{Number.InvalidValue}}Expected a number but found '{0}'", token.Value);
      }

      // Reached by tokens that are neither an integer nor a literal string, for example a float or
      // an identifier.
      throw new ParseException(token, "{{Date.InvalidValue}}Expected a tick count or a literal string that could be parsed as ISO date, but found: '{0}'.", token.Value);
    }

    public FilterBase CreateSelfRelopSearchFilter(FieldDescriptor aField, OperatorToken aRelOp, object aValue)
    {
      throw new NotImplementedException();
    }

    public PropertyDataType[] DefaultDataTypes
    {
      get
      {
        return new[]
               {
                PropertyDataType.DateTime
               };
      }
    }
  }
}
