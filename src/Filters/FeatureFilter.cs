/*
 * Matches models by the features of the template they came from. Initialize precomputes the ids of
 * all ModelTemplate objects in the repository whose features meet Relation against FeatureIds.
 * IsMatch then only looks up the candidate's origin template id in that set, and templates created
 * after Initialize are not in it. Models with no feature storage or origin template, or with
 * template id 0, fall back to mTerminalResult.
 */
using System.Collections.Generic;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.Models.General.ModelCustomization;
using Elravo.Models.General.ModelCustomization.Tools;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api.Filters
{
    /// <summary>
    /// This filter checks if the template an element originates from
    /// contains all, any or none of the given features.
    /// </summary>
    public class FeatureFilter : FilterBase
    {
        private HashSet<ulong> mMatchingTemplates;
        private readonly TraitManager mTraitManager;
        private bool mTerminalResult;

        /// <summary>
        /// The match relation.
        /// </summary>
        public CommonFilterRelation Relation
        {
            get;
            set;
        }

        /// <summary>
        /// List of feature ids to check.
        /// </summary>
        public List<ulong> FeatureIds
        {
            get; private set;
        }

        /// <inheritdoc/>
        public FeatureFilter()
        {
            mCostClass = EvaluationCostClass.Simple;
            mReductionLikelihood = ReductionLikelihood.High;
            FeatureIds = new List<ulong>();
            mTraitManager = TraitManager.Instance;
        }

        /// <inheritdoc/>
        public override void Initialize()
        {
            base.Initialize();

            // Duplicate ids collapse here, so ContainsAll compares against the number of distinct
            // ids. An empty list makes ContainsAll and ContainsNonOf accept every template, and
            // ContainsAny none.
            HashSet<ulong> featureIds = new HashSet<ulong>(FeatureIds);
            mMatchingTemplates = new HashSet<ulong>();

            var allTemplates = ModelRepository.Instance.GetModels<ModelTemplate>();
            foreach (var templ in allTemplates)
            {
                // FeatureIds {5, 7} and a template whose features map to {5, 9} give a count of 1,
                // so that template is kept for ContainsAny only. Other relations add no templates.
                switch (Relation)
                {
                    case CommonFilterRelation.ContainsAll:
                        if (CountFeatures(templ, featureIds) == featureIds.Count)
                        {
                            mMatchingTemplates.Add(templ.Id);
                        }
                        break;

                    case CommonFilterRelation.ContainsAny:
                        if (CountFeatures(templ, featureIds) > 0)
                        {
                            mMatchingTemplates.Add(templ.Id);
                        }
                        break;

                    case CommonFilterRelation.ContainsNonOf:
                        if (CountFeatures(templ, featureIds) == 0)
                        {
                            mMatchingTemplates.Add(templ.Id);
                        }
                        break;
                }
            }

            // A candidate without a usable template has none of the features, so it matches only
            // under ContainsNonOf.
            mTerminalResult = (Relation == CommonFilterRelation.ContainsNonOf);
        }

        private int CountFeatures(ModelTemplate aTemplate, HashSet<ulong> aFeatureSet)
        {
            HashSet<ulong> found = new HashSet<ulong>();
            foreach (var fe in aTemplate.Features)
            {
                // Each template feature is mapped to its home feature before comparison, so
                // FeatureIds are matched against home feature ids, each counted once.
                var homeFeature = mTraitManager.GetHomeFeature(fe);
                ulong featureId = homeFeature.Id;
                if (aFeatureSet.Contains(featureId))
                {
                    found.Add(featureId);
                }
            }
            return found.Count;
        }

        /// <inheritdoc/>
        public override bool IsMatch(BaseModel aCandidate)
        {
            IModelWithFeatureStorage castModel = aCandidate as IModelWithFeatureStorage;
            if (castModel == null)
            {
                return mTerminalResult;
            }

            if (castModel.FeatureStorage.OriginTemplate == null)
            {
                return mTerminalResult;
            }

            var templateId = castModel.FeatureStorage.OriginTemplate.Id;
            if (templateId == 0)
            {
                return mTerminalResult;
            }

            // Templates were filtered in Initialize, so the lookup alone decides the match.
            return mMatchingTemplates.Contains(templateId);
        }
    }
}
