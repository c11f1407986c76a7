/*
 * Matches candidates by the id of the template their feature storage says they came from.
 * Initialize must run before IsMatch: it copies a single requested id into mPrimaryObjectId, which
 * Equal and NotEqual compare against, while ContainsAny and ContainsNonOf look the id up in
 * TemplateIds. A candidate without feature storage, without an origin template or with template id
 * 0 counts as having no template.
 */
using System.Collections.Generic;
using System.Linq;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.Models.General.ModelCustomization;

namespace Elravo.Api.Filters
{
    public class TemplateFilter: FilterBase
    {
        /// <summary>
        /// Set by Initialize only when TemplateIds holds exactly one id; otherwise it keeps its
        /// earlier value.
        /// </summary>
        private ulong mPrimaryObjectId;

        public CommonFilterRelation Relation { get; set; }
        public HashSet<ulong> TemplateIds { get; private set; }

        public TemplateFilter()
        {
            mCostClass = EvaluationCostClass.LocalJoinCost;
            mReductionLikelihood = ReductionLikelihood.Hopeless;
            TemplateIds = new HashSet<ulong>();
        }

        public override void Initialize()
        {
            base.Initialize();
            if (TemplateIds.Count == 1) {
                mPrimaryObjectId = TemplateIds.First();
            }
        }

        /// <summary>
        /// Accepts any relation and any number of ids.
        /// </summary>
        public override bool ValidateParams()
        {
            return true;
        }

        /// <summary>
        /// Each case is paired with its inverse: a candidate with no template fails IsSet, Equal
        /// and ContainsAny and passes IsNotSet, NotEqual and ContainsNonOf, and relations not
        /// listed never match.
        /// </summary>
        public override bool IsMatch(BaseModel aCandidate)
        {
            IModelWithFeatureStorage strg = aCandidate as IModelWithFeatureStorage;

            switch (Relation) {
                case CommonFilterRelation.IsSet:
                    return strg != null && strg.FeatureStorage.OriginTemplate != null && strg.FeatureStorage.OriginTemplate.Id != 0;
                case CommonFilterRelation.IsNotSet:
                    return strg == null || strg.FeatureStorage.OriginTemplate == null || strg.FeatureStorage.OriginTemplate.Id == 0;
                case CommonFilterRelation.NotEqual:
                    return strg == null || strg.FeatureStorage.OriginTemplate == null || strg.FeatureStorage.OriginTemplate.Id == 0 || strg.FeatureStorage.OriginTemplate.Id != mPrimaryObjectId;
                case CommonFilterRelation.Equal:
                    return strg != null && strg.FeatureStorage.OriginTemplate != null && strg.FeatureStorage.OriginTemplate.Id != 0 && strg.FeatureStorage.OriginTemplate.Id == mPrimaryObjectId;
                case CommonFilterRelation.ContainsAny:
                    if (strg == null || strg.FeatureStorage.OriginTemplate == null || strg.FeatureStorage.OriginTemplate.Id == 0) {
                        return false;
                    }
                    return TemplateIds.Contains(strg.FeatureStorage.OriginTemplate.Id);
                case CommonFilterRelation.ContainsNonOf:
                    if (strg == null || strg.FeatureStorage.OriginTemplate == null || strg.FeatureStorage.OriginTemplate.Id == 0) {
                        return true;
                    }
                    return !TemplateIds.Contains(strg.FeatureStorage.OriginTemplate.Id);
                default:
                    return false;
            }
        }
    }
}
