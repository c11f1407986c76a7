/*
 * Named query function that reads a relation followed by a separated list of identifiers,
 * resolving each against the type registry. Bad query input is reported as a ParseException tied
 * to the offending token, with a message key in double braces before the readable text.
 */
using System;
using Elravo.Api.Filters;
using Elravo.ModelFramework.Search;

namespace Elravo.Api.Parsing.Functions
{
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
}
