/*
 * Named query function that reads a relation followed by a separated list of identifiers,
 * resolving each against the model repository. Bad query input is reported as a ParseException
 * tied to the offending token, with a message key in double braces before the readable text.
 */
using System;
using Elravo.Api.Filters;
using Elravo.Models.General.ModelCustomization;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;

namespace Elravo.Api.Parsing.Functions
{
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
      var templates = ModelRepository.Instance.GetModels<ModelTemplate>();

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
        foreach (var template in templates)
        {
          if (template.TechnicalName == idToken.Identifier)
          {
            templateId = template.Id;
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
}
