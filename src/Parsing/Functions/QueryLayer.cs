/*
 * Builds search filters from parsed query tokens, with one class per kind of comparison. Each
 * Relop class takes a field, a relational operator token and the tokens to its right. It reads the
 * operand from the first token and returns a typed property filter; its
 * CreateSelfRelopSearchFilter variant takes a value that is already known instead of tokens.
 * TemplateFunc and ObjectTypeFunc are named query functions that read a relation followed by a
 * separated list of identifiers, resolving each against the model repository or the type registry.
 * Bad query input is reported as a ParseException tied to the offending token, with a message key
 * in double braces before the readable text.
 */
using System;
using System.Globalization;
using System.Linq;
using Elravo.Api.Filters;
using Elravo.Api.Parsing.Tokens;
using Elravo.Models.General.ModelCustomization;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.ModelFramework.Types;
using Elravo.Utils.Data;
using Elravo.Utils.Exceptions;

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
        filter.DateTime = new DateTime(Convert.ToInt64(numberToken.NumberValue), DateTimeKind.Utc);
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

  /// <summary>
  /// Named query function Template, short form tmpl. It filters by object template, given either a
  /// set/not-set test or a list of template technical names.
  /// </summary>
  public class TemplateFunc : QueryFunction
  {
    private static readonly CommonFilterRelation[] AllowedRelations =
                                              new[]
                                              {
                                                CommonFilterRelation.Equal,
                                                CommonFilterRelation.NotEqual,
                                                CommonFilterRelation.IsSet,
                                                CommonFilterRelation.IsNotSet,
                                                CommonFilterRelation.ContainsAny,
                                                CommonFilterRelation.ContainsNonOf,
                                              };

    public TemplateFunc()
    {
      FunctionName = "Template";
      ShortFunctionName = "tmpl";
      AllowedPropertyTypes = null;
    }

    public override FilterBase CreateSearchFilter(FieldDescriptor aField, TokenList aTokens, ObjectProxy aSelfObject)
    {
      CommonFilterRelation relation;
      // ParseRelation reads the relation starting at token 0, limited to AllowedRelations, and
      // returns the position of the first token after it.
      var readPos = ParsingHelper.ParseRelation(aTokens, 0, AllowedRelations, out relation);

      // template(=|==|!=|!==) -> Constant
      var filter = new TemplateFilter { Relation = relation };
      // IsSet and IsNotSet take no operand, so the list must end right after the relation and
      // TemplateIds stays empty.
      if (relation == CommonFilterRelation.IsSet || relation == CommonFilterRelation.IsNotSet)
      {
        ParsingHelper.EnsureEndOfList(aTokens, readPos);
        filter.Name = String.Format("Template( {0} )", filter.Relation);
        return filter;
      }

      // Templates are fetched once per call and then searched for every name in the list.
      var templateTypes = ModelRepository.Instance.GetModels<ModelTemplate>();

      // template(=|==|!=|!==) -> IdentifierToken [,IdentifierToken]
      do
      {
        // read next name
        var token = aTokens.GetToken(readPos);
        var idToken = token as IdentifierToken;
        if (idToken == null)
        {
          throw new ParseException(token, "{{InvalidTypeIdentifier}}A type identifier was expected, but '{0}' was found.", token.Value);
        }

        // look it up and add it
        ulong templateId = 0UL;
        // Linear search with case-sensitive ordinal string equality; the first template whose
        // TechnicalName matches supplies the Id.
        foreach (var templateType in templateTypes)
        {
          if (templateType.TechnicalName == idToken.Identifier)
          {
            templateId = templateType.Id;
            break;
          }
        }

        // 0 serves as the not-found marker for the search above.
        if (templateId == 0UL)
        {
          throw new ParseException(token, "{{Template.UnknownName}}No template named '{0}' can be found", idToken.Identifier);
        }

        filter.TemplateIds.Add(templateId);

        // Steps past the identifier. The loop goes on while ParseSeparatorOrEndOfList returns
        // false and stops once it returns true; readPos is passed by ref so the helper can move
        // it.
        readPos++;
      }
      while (!ParsingHelper.ParseSeparatorOrEndOfList(aTokens, ref readPos));

      if (filter.TemplateIds.Count < 1)
      {
        throw new ParseException(aTokens.GetToken(0), "{{Template.MissingNames}}At least one object template's technical name is expected.");
      }

      // The name carries only the relation and the count; for example, two names with Equal give
      // "Template( Equal, [2 names])".
      filter.Name = String.Format("Template( {0}, [{1} names])", filter.Relation, filter.TemplateIds.Count);
      return filter;
    }
  }

  /// <summary>
  /// Named query function IsObjectType that filters by model type. Unlike TemplateFunc it has no
  /// set/not-set form, so every call needs at least one type name after the relation.
  /// </summary>
  public class ObjectTypeFunc : QueryFunction
  {
    private static readonly CommonFilterRelation[] AllowedRelations =
      new[]
        {
          CommonFilterRelation.Equal,
          CommonFilterRelation.NotEqual,
          CommonFilterRelation.ContainsAny,
          CommonFilterRelation.ContainsNonOf
        };

    public ObjectTypeFunc()
    {
      FunctionName = "IsObjectType";
      AllowedPropertyTypes = null;
    }

    public override FilterBase CreateSearchFilter(FieldDescriptor aField, TokenList aTokens, ObjectProxy aSelfObject)
    {
      CommonFilterRelation relation;
      var readPos = ParsingHelper.ParseRelation(aTokens, 0, AllowedRelations, out relation);
      // Records where the name list begins. This position is passed, with the relation and the
      // name count, to EnsureSingleElementForEquality after the loop.
      int minReadPos = readPos;

      // objecttype(=|==|!=|!==) -> IdentifierToken [,IdentifierToken]
      var filter = new ObjectTypeFilter
      {
        Relation = relation
      };
      do
      {
        // read next name
        var token = aTokens.GetToken(readPos);
        var idToken = token as IdentifierToken;
        if (idToken == null)
        {
          throw new ParseException(token, "{{ObjectType.NameExpected}}A type name was expected, but '{0}' was found.", token.Value);
        }

        // look it up and add it
        var type = ModelTypeRegistry.GetInternalType(idToken.Identifier);
        if (type == null)
        {
          throw new ParseException(token, "{{ObjectType.UnknownName}}The identifier '{0}' is no known object type.\r\nValid values:\r\n{1}", idToken.Identifier, ModelTypeRegistry.AllTypeNames);
        }

        filter.Types.Add(type);

        readPos++;
      }
      while (!ParsingHelper.ParseSeparatorOrEndOfList(aTokens, ref readPos));

      if (filter.Types.Count < 1)
      {
        throw new ParseException(aTokens.GetToken(0), "{{ObjectType.MissingNames}}At least one type name is expected.");
      }

      // Runs after the loop so that it sees the final count of resolved types.
      ParsingHelper.EnsureSingleElementForEquality(aTokens, minReadPos, filter.Relation, filter.Types.Count);

      filter.Name = String.Format("ModelType( {0}, [{1} type names])", filter.Relation, filter.Types.Count);
      return filter;
    }
  }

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
