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
  /// Compares enumeration properties by numeric value. The operand is either the number itself or
  /// the name of a value of the field's enumeration type.
  /// </summary>
  public class RelopCompareEnumFunc : QueryFunction, IDefaultRelopFunction
  {
    public RelopCompareEnumFunc()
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
      // Unlike the Boolean and color handlers, any relation the operator maps to is accepted, so <
      // and > compare the underlying numbers.
      var filter = SetupFilter(aField, aRelOp);
      filter.Name = String.Format("CompareEnum({0}, {1}, {2})", aField, filter.Relation, aTokens.GetToken(0).Value);

      // parse the expression
      var token = aTokens.GetToken(0);

      var integerToken = token as IntegerNumberToken;
      if (integerToken != null)
      {
        filter.Number = Convert.ToDecimal(integerToken.NumberValue);
      }
      else
      {
        var identifierToken = token as IdentifierToken;
        if (identifierToken != null)
        {
          int value;
          // we expect one of the enums to be named as expected
          if (!ModelTypeRegistry.GetEnumValueForName(aField, identifierToken.Identifier, out value))
          {
            throw new ParseException(identifierToken, "{{Enum.UnknownName}}The values for the given enumeration type do not contain the name '{0}'.\r\nValid values:\r\n{1}", identifierToken.Identifier, ModelTypeRegistry.GetEnumList(aField));
          }

          filter.Number = value;
        }
        else
        {
          throw new ParseException(token, "{{Enum.InvalidValue}}Expected numeric value or technical name for enumeration value, but found: '{0}'.", token.Value);
        }
      }

      // Exactly one operand token is allowed: the value sits at position 0, so the list must end
      // at position 1.
      ParsingHelper.EnsureEndOfList(aTokens, 1);
      return filter;
    }

    public FilterBase CreateSelfRelopSearchFilter(FieldDescriptor aField, OperatorToken aRelOp, object aValue)
    {
      var filter = SetupFilter(aField, aRelOp);
      filter.Name = String.Format("CompareEnum({0}, {1}, {2})", aField, filter.Relation, aValue);

      if (aValue == null)
      {
        filter.Number = null;
      }
      else
      {
        // Convert.ToDecimal takes any IConvertible value, boxed enum values included.
        filter.Number = Convert.ToDecimal(aValue);
      }
      return filter;
    }

    public PropertyDataType[] DefaultDataTypes
    {
      get
      {
        return new[]
               {
                PropertyDataType.Enum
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
