/*
 * Turns a tree of criteria into a filter graph inside a Searcher. Every graph starts with an
 * ApiSupportedModelFilter fed from the emitter (a null source); criteria filters are added behind
 * it, and the last filters are connected to the sink (a null target). AND lists chain their terms,
 * so each term is fed by the outputs of the previous one. OR lists feed every term from the same
 * predecessors and return all their outputs. The searcher is kept in a field shared by the
 * recursive helpers, and each path through BuildGraph ends by compiling and validating it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

using Elravo.Api.Criteria;
using Elravo.Api.Filters;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Properties;
using Elravo.ModelFramework.Search;
using Elravo.ModelFramework.Search.Filters;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.General.ModelCustomization.Filters;
using Elravo.Models.General.ModelCustomization.Tools;
using Elravo.Models.Locales;
using Elravo.Models.Scripting;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api
{
    internal class FilterGraphBuilder
    {
        /// <summary>
        /// Shared by all private helpers; it is set at the start of BuildGraph, which must run
        /// before any of them.
        /// </summary>
        private Searcher mSearcher;

        /// <summary>
        /// Builds the search graph in the passed searcher from
        /// the passed criteria expression. If aExpression is null,
        /// all supported models are matched.
        /// </summary>
        /// <param name="aSearcher"></param>
        /// <param name="aExpression"></param>
        public void BuildGraph(Searcher aSearcher, CriteriaNode aExpression)
        {
            mSearcher = aSearcher;
            ApiSupportedModelFilter supportedFilter = new ApiSupportedModelFilter()
            {
                Name = "ApiSupportedModels"
            };
            aSearcher.AddFilter(supportedFilter);
            // The supported-model filter is the first node in every graph, so later filters only
            // see models the type registry knows.
            aSearcher.AddConnection(null, supportedFilter);

            //
            // If the expression is empty, we return all supported models
            //
            if (aExpression == null)
            {
                aSearcher.AddConnection(supportedFilter, null);
                FinalizeSearcher();
                return;
            }

            //
            // If there is only a single filer, special-case this
            //
            if (aExpression.Type == CriteriaType.Filter)
            {
                // A single filter becomes supported -> filter -> sink, without entering the list
                // recursion.
                FilterBase searchFilter = ((FilterCriteria)aExpression).SearchFilter;
                aSearcher.AddFilter(searchFilter);
                aSearcher.AddConnection(supportedFilter, searchFilter);
                aSearcher.AddConnection(searchFilter, null);
                FinalizeSearcher();
                return;
            }

            //
            // If there is more than one filter, call the recursive version
            // that will construct the entire expressio tree.
            //
            List<FilterBase> leafNodes = AddNodes(aExpression, new List<FilterBase>() { supportedFilter });
            // The returned outputs all feed the sink. For A AND (B OR C), the graph gets
            // supported->A, A->B and A->C, and [B, C] are then connected to the sink.
            AddMultiConnection(leafNodes, null);
            FinalizeSearcher();
        }

        private void FinalizeSearcher()
        {
            // Compile runs before Validate, and both run only after all filters and connections
            // are in place.
            mSearcher.Compile();
            mSearcher.Validate();
        }

        private List<FilterBase> AddNodes(CriteriaNode aNode, List<FilterBase> aPreceedingNodes)
        {
            // BuildGraph handles single filters itself, so this dispatcher receives list nodes;
            // anything that is not an AND list is cast to OrCriteriaList.
            switch (aNode.Type)
            {
                case CriteriaType.AndNodeList:
                    return AddAndList((AndCriteriaList)aNode, aPreceedingNodes);

                default:
                    return AddOrList((OrCriteriaList)aNode, aPreceedingNodes);
            }
        }

        private List<FilterBase> AddAndList(AndCriteriaList aList, List<FilterBase> aPreceedingNodes)
        {
            var log = Utils.Manifests.ApplicationManifest.GetLogger();
            log.Debug("Starting to add an 'AND' list with {0} entries, number of preceeding nodes: {1}",
                aList.Terms.Count, aPreceedingNodes.Count);

            // allAffecters holds the outputs of the terms processed so far; each term is fed from
            // them and then replaces them, which chains the terms. Preceders [S] and terms A, B
            // give S->A and A->B and return [B].
            List<FilterBase> allAffecters = aPreceedingNodes;

            foreach (var node in aList.Terms)
            {
                List<FilterBase> currentPreceders = allAffecters;
                allAffecters = new List<FilterBase>();

                switch (node.Type)
                {
                    case CriteriaType.AndNodeList:
                        // AND and OR lists are expected to alternate; a nested AND list throws
                        // InvalidOperationException.
                        throw new InvalidOperationException("It is unexpected to have an AND list within an AND list");

                    case CriteriaType.OrNodeList:
                        // An OR term is fed from all current outputs, and all of its outputs
                        // become the inputs of the next term.
                        allAffecters = AddOrList((OrCriteriaList)node, currentPreceders);
                        break;

                    case CriteriaType.Filter:
                        FilterBase filter = ((FilterCriteria)node).SearchFilter;
                        mSearcher.AddFilter(filter);
                        allAffecters.Add(filter);
                        log.Debug("Add filter with Tag {0}", filter.Name);
                        AddMultiConnection(currentPreceders, filter);
                        break;

                    default:
                        break;
                }
            }

            log.Debug("End of adding an 'AND' list, number of new nodes nodes: {0}",
                allAffecters.Count);

            return allAffecters;
        }

        private List<FilterBase> AddOrList(OrCriteriaList aList, List<FilterBase> aPreceedingNodes)
        {
            var log = Utils.Manifests.ApplicationManifest.GetLogger();
            log.Debug("Starting to add a 'OR' list with {0} entries, number of preceeding nodes: {1}",
                aList.Terms.Count, aPreceedingNodes.Count);

            // Every term is fed from the same aPreceedingNodes, and their outputs are collected.
            // Preceders [S] with terms A and (B AND C) give S->A, S->B and B->C and return [A, C].
            List<FilterBase> allAffecters = new List<FilterBase>();
            foreach (var node in aList.Terms)
            {
                switch (node.Type)
                {
                    case CriteriaType.AndNodeList:
                        {
                            List<FilterBase> affecters = AddAndList((AndCriteriaList)node, aPreceedingNodes);
                            allAffecters.AddRange(affecters);
                        }
                        break;

                    case CriteriaType.OrNodeList:
                        // A nested OR list throws InvalidOperationException, just as a nested AND
                        // list does in AddAndList.
                        throw new InvalidOperationException("It is unexpected to have an OR list within an OR list");

                    case CriteriaType.Filter:
                        FilterBase filter = ((FilterCriteria)node).SearchFilter;
                        mSearcher.AddFilter(filter);
                        allAffecters.Add(filter);
                        log.Debug("Add filter with Tag {0}", filter.Name);
                        AddMultiConnection(aPreceedingNodes, filter);
                        break;

                    default:
                        break;
                }
            }

            log.Debug("End of adding a 'OR' list, number of new nodes nodes: {0}",
                allAffecters.Count);

            return allAffecters;
        }

        private void AddMultiConnection(List<FilterBase> aPreceedingNodes, FilterBase aFilter)
        {
            var log = Utils.Manifests.ApplicationManifest.GetLogger();

            // A null list connects the filter straight from the emitter. Inside the list, a null
            // entry is logged as the emitter and a null aFilter as the sink.
            if (aPreceedingNodes == null)
            {
                mSearcher.AddConnection(null, aFilter);
                return;
            }

            foreach (var node in aPreceedingNodes)
            {
                log.Debug("Connecting node '{0}' with '{1}'",
                    (node != null) ? node.Name : "<Emitter>", (aFilter != null) ? aFilter.Name : "<Sink>");
                mSearcher.AddConnection(node, aFilter);
            }
        }
    }
}
