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
using Elravo.ModelFramework.Types;

namespace Elravo.Api.Parsing.Functions
{
  /// <summary>
  /// Handles == and != on color properties; the operand is a color literal token or a WPF color
  /// name, stored as a uint.
  /// </summary>
  public class RelopCompareColorFunc : QueryFunction, IDefaultRelopFunction
  {
    public RelopCompareColorFunc()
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
      // The name is built from the raw first token before it is validated, so it shows the text as
      // typed.
      filter.Name = String.Format("CompareColor({0}, {1}, {2})", aField, filter.Relation, aTokens.GetToken(0).Value);

      // parse the expression
      var token = aTokens.GetToken(0);

      var colorToken = token as ColorToken;
      if (colorToken != null)
      {
        filter.Color = colorToken.Color;
      }
      else
      {
        var identifierToken = token as IdentifierToken;
        if (identifierToken != null)
        {
          try
          {
            // we try to turn it into a known color
            var col = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(identifierToken.Identifier);
            filter.Color = ColorTools.ToUInt(col);
          }
          catch
          {
            throw new ParseException(identifierToken, "{{Color.UnknownColorName}}'{0}' is not a known color.", identifierToken.Identifier);
          }
        }
        else
        {
          throw new ParseException(token, "{{Color.UnexpectedToken}}Expected color value or known color name, but found: '{0}'.", token.Value);
        }
      }

      return filter;
    }

    public FilterBase CreateSelfRelopSearchFilter(FieldDescriptor aField, OperatorToken aRelOp, object aValue)
    {
      var filter = SetupFilter(aField, aRelOp);

      if (aValue == null)
      {
        filter.Color = null;
      }
      else
      {
        // The unboxing cast throws InvalidCastException if aValue is not a WPF Color.
        var col = (System.Windows.Media.Color) aValue;
        // Packs the channels as ARGB, with alpha in the top byte: A=255, R=1, G=2, B=3 gives
        // 0xFF010203. Shift binds tighter than |, so the last << 8 happens before B is ORed in.
        filter.Color = ((((((uint) col.A) << 8) | col.R) << 8) | col.G) << 8 | col.B;
      }
      return filter;
    }

    public PropertyDataType[] DefaultDataTypes
    {
      get
      {
        return new[]
               {
                PropertyDataType.Color
               };
      }
    }

    private ColorPropertyFilter SetupFilter(FieldDescriptor aField, OperatorToken aRelOp)
    {
      if (aRelOp.Kind != OperatorToken.OperatorKind.Equality && aRelOp.Kind != OperatorToken.OperatorKind.Inequality)
      {
        throw new ParseException(aRelOp, "{{Color.UnsupportedRelation}}The supplied operator '{0}' is not supported for color properties.", aRelOp.Value);
      }

      var filter = new ColorPropertyFilter
      {
        Field = aField,
        Relation = (aRelOp.Kind == OperatorToken.OperatorKind.Equality) ? CommonFilterRelation.Equal : CommonFilterRelation.NotEqual
      };
      return filter;
    }
  }
}
