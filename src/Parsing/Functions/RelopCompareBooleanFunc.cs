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
  /// Handles == and != on Boolean properties; the operand may be true, false or an integer.
  /// </summary>
  public class RelopCompareBooleanFunc : QueryFunction, IDefaultRelopFunction
  {
    public RelopCompareBooleanFunc()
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
      // With neither an operator nor operand tokens, the filter tests the property for Equal true.
      if (aTokens == null && aRelOp == null)
      {
        return new BooleanPropertyFilter { Field = aField, Relation = CommonFilterRelation.Equal, Value = true };
      }

      // SetupFilter rejects unsupported operators before the operand is looked at.
      var filter = SetupFilter(aField, aRelOp);

      // parse the expression
      var token = aTokens.GetToken(0);
      // The reserved words true and false are checked before the integer form.
      if (token.IsReservedWord(ReservedWordToken.ReservedWords.True))
      {
        filter.Value = true;
        return filter;
      }

      if (token.IsReservedWord(ReservedWordToken.ReservedWords.False))
      {
        filter.Value = false;
        return filter;
      }

      var numberToken = token as IntegerNumberToken;
      if (numberToken != null)
      {
        // 0 gives false, and any other value, such as 1, 7 or -1, gives true.
        filter.Value = numberToken.NumberValue != 0;
        return filter;
      }

      throw new ParseException(token, "{{Bool.InvalidValue}}Expected Boolean literal (i.e. true, false) or an integer value, but found: '{0}'.", token.Value);
    }

    public FilterBase CreateSelfRelopSearchFilter(FieldDescriptor aField, OperatorToken aRelOp, object aValue)
    {
      var filter = SetupFilter(aField, aRelOp);

      // A null value stays null on the filter rather than becoming false. A non-null value must be
      // a boxed bool, or the unboxing cast throws InvalidCastException.
      if (aValue == null)
      {
        filter.Value = null;
      }
      else
      {
        filter.Value = (bool)aValue;
      }
      return filter;
    }

    public PropertyDataType[] DefaultDataTypes
    {
      get
      {
        return new[]
               {
                PropertyDataType.Boolean
               };
      }
    }

    /// <summary>
    /// Shared by both entry points: maps Equality to Equal and Inequality to NotEqual, and throws a
    /// ParseException for every other operator kind.
    /// </summary>
    private BooleanPropertyFilter SetupFilter(FieldDescriptor aField, OperatorToken aRelOp)
    {
      if (aRelOp.Kind != OperatorToken.OperatorKind.Equality && aRelOp.Kind != OperatorToken.OperatorKind.Inequality)
      {
        throw new ParseException(aRelOp, "{{Bool.UnsupportedRelation}}The supplied operator '{0}' is not supported for Boolean properties.", aRelOp.Value);
      }

      var filter = new BooleanPropertyFilter
      {
        Field = aField,
        Relation = (aRelOp.Kind == OperatorToken.OperatorKind.Equality) ? CommonFilterRelation.Equal : CommonFilterRelation.NotEqual
      };
      return filter;
    }
  }
}
