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
  /// Handles == and != on reference slot properties; the operand is read as an object reference and
  /// stored as object Ids.
  /// </summary>
  public class RelopCompareSlotFunc : QueryFunction, IDefaultRelopFunction
  {
    public RelopCompareSlotFunc()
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
      filter.Name = String.Format("CompareRefSlot({0}, {1}, {2})", aField, filter.Relation, aTokens.GetToken(0).Value);

      // parse the expression
      var localReadPos = ParsingHelper.ParseAndAddObject(aTokens, 0, aSelfObject, filter.ObjectIds);

      ParsingHelper.EnsureEndOfList(aTokens, localReadPos);
      // done.
      return filter;
    }

    public FilterBase CreateSelfRelopSearchFilter(FieldDescriptor aField, OperatorToken aRelOp, object aValue)
    {
      var filter = SetupFilter(aField, aRelOp);
      filter.Name = String.Format("CompareRefSlot({0}, {1}, {2})", aField, filter.Relation, aValue);

      // Cleared first, so the filter holds at most one Id afterwards; a null value leaves the list
      // empty.
      filter.ObjectIds.Clear();
      if (aValue != null)
      {
        // An ObjectProxy contributes its Id and a boxed UInt64 is taken as the Id itself; any
        // other type throws NotImplementedException.
        var proxy = aValue as ObjectProxy;
        if (proxy != null)
        {
          filter.ObjectIds.Add(proxy.Id);
        }
        else if (aValue is UInt64)
        {
          filter.ObjectIds.Add((UInt64)aValue);
        }
        else
        {
          throw new NotImplementedException(String.Format("Self reference with type '{0}' not implemented.", aValue.GetType()));
        }
      }
      
      return filter;
    }

    public PropertyDataType[] DefaultDataTypes
    {
      get
      {
        return new[]
               {
                PropertyDataType.Reference
               };
      }
    }

    /// <summary>
    /// Only Equality and Inequality are valid here, mapped to Equal and NotEqual.
    /// </summary>
    private RefSlotPropertyFilter SetupFilter(FieldDescriptor aField, OperatorToken aRelOp)
    {
      if (aRelOp.Kind != OperatorToken.OperatorKind.Equality && aRelOp.Kind != OperatorToken.OperatorKind.Inequality)
      {
        throw new ParseException(aRelOp, "{{Slot.UnsupportedRelation}}The supplied operator '{0}' is not supported for reference slot properties.", aRelOp.Value);
      }

      return new RefSlotPropertyFilter
      {
        Field = aField,
        Relation = (aRelOp.Kind == OperatorToken.OperatorKind.Equality) ? CommonFilterRelation.Equal : CommonFilterRelation.NotEqual
      };
    }
  }
}
