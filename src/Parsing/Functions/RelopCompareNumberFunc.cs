/*
 * Builds a search filter from a parsed 'field relop value' part of a query. The class takes a
 * field, a relational operator token and the tokens to its right. It reads the operand from the
 * first token and returns a typed property filter; its CreateSelfRelopSearchFilter variant takes a
 * value that is already known instead of tokens. Bad query input is reported as a ParseException
 * tied to the offending token, with a message key in double braces before the readable text.
 */
using System;
using Elravo.Api.Filters;
using Elravo.ModelFramework.Search;

namespace Elravo.Api.Parsing.Functions
{
  /// <summary>
  /// Handles relational operators on integer and floating-point properties; the operand is an
  /// integer or float literal stored as a decimal.
  /// </summary>
  public class RelopCompareNumberFunc : QueryFunction, IDefaultRelopFunction
  {
    private readonly CommonFilterRelation[] AllowedRelations =
                                              new[]
                                              {
                                                CommonFilterRelation.Equal,
                                                CommonFilterRelation.NotEqual,
                                                CommonFilterRelation.Less,
                                                CommonFilterRelation.LessOrEqual,
                                                CommonFilterRelation.Greater,
                                                CommonFilterRelation.GreaterOrEqual
                                              };

    public RelopCompareNumberFunc()
    {
      FunctionName = null;
      AllowedPropertyTypes = null;
    }

    public override FilterBase CreateSearchFilter(FieldDescriptor aField, TokenList aTokens, ObjectProxy aSelfObject)
    {
      throw new NotImplementedException("This handler is not supposed to be called a query function, only for handling simple relops");
    }

    public FilterBase CreateRelopSearchFilter(FieldDescriptor aField, OperatorToken aRelOp, TokenList aTokens, ObjectProxy aSelfObject)
    {
      var filter = SetupFilter(aField, aRelOp);
      filter.Name = String.Format("CompareNumber({0}, {1}, {2})", aField, filter.Relation, aTokens.GetToken(0).Value);

      // set filter value from token
      var token = aTokens.GetToken(0);
      var integerToken = token as IntegerNumberToken;
      if (integerToken != null)
      {
        filter.Number = integerToken.NumberValue;
        return filter;
      }

      var floatToken = token as FloatNumberToken;
      if (floatToken != null)
      {
        // Convert.ToDecimal on a double rounds to 15 significant digits, so 0.1 stays 0.1. It
        // throws OverflowException for NaN, infinities or magnitudes beyond decimal's range of
        // about 7.9e28.
        filter.Number = Convert.ToDecimal(floatToken.NumberValue);
        filter.Name = String.Format("CompareNumber({0}, {1}, {2})", aField, filter.Relation, aTokens.GetToken(0).Value);
        return filter;
      }

      // Reached by any other first token, such as an identifier or a literal string.
      throw new ParseException(token, "{{Number.InvalidValue}}Expected a number, but found: '{0}'.", token.Value);
    }

    public FilterBase CreateSelfRelopSearchFilter(FieldDescriptor aField, OperatorToken aRelOp, object aValue)
    {
      var filter = SetupFilter(aField, aRelOp);
      filter.Name = String.Format("CompareNumber({0}, {1}, {2})", aField, filter.Relation, aValue);

      if (aValue != null)
      {
        // Convert.ToDecimal takes any IConvertible number; a null value leaves Number null
        // instead.
        filter.Number = Convert.ToDecimal(aValue);
      }
      else
      {
        filter.Number = null;
      }
      return filter;
    }

    public PropertyDataType[] DefaultDataTypes
    {
      get
      {
        return new[]
               {
                PropertyDataType.Integer,
                PropertyDataType.FloatingPoint
               };
      }
    }

    private NumberPropertyFilter SetupFilter(FieldDescriptor aField, OperatorToken aRelOp)
    {
      var relation = ApiHelper.MapOperatorToFilterRelation(aRelOp);
      if (relation == CommonFilterRelation.None)
      {
        throw new ParseException(aRelOp, "{{Number.UnsupportedRelation}}The supplied operator '{0}' is not supported for number properties.", aRelOp.Value);
      }

      var filter = new NumberPropertyFilter
      {
        Field = aField,
        Relation = relation
      };
      return filter;
    }
  }
}
