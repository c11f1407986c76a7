/*
 * Matches candidates by their exact runtime type against the Types list, under one of four
 * relations. ValidateParams decides which relation and list size are usable, and IsMatch relies on
 * that check for Equal and NotEqual.
 */
using System;
using System.Collections.Generic;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api.Filters
{
    public class ObjectTypeFilter : ObjectFilter
    {
        public List<Type> Types { get; private set; }

        public ObjectTypeFilter()
        {
            mCostClass = EvaluationCostClass.LocalJoinCost;
            mReductionLikelihood = ReductionLikelihood.Hopeless;
            Types = new List<Type>();
        }

        /// <summary>
        /// Equal and NotEqual need exactly one type because IsMatch reads only Types[0];
        /// ContainsAny and ContainsNonOf take any count, and every other relation is rejected.
        /// </summary>
        public override bool ValidateParams()
        {
            if (Relation == CommonFilterRelation.Equal || Relation == CommonFilterRelation.NotEqual) {
                return Types.Count == 1;
            }
            if (Relation == CommonFilterRelation.ContainsAny || Relation == CommonFilterRelation.ContainsNonOf) {
                return true;
            }
            return false;
        }

        public override bool IsMatch(BaseModel aCandidate)
        {
            // Types are compared with ==, so a subclass of a listed type does not match it.
            Type cntType = aCandidate.GetType();

            switch (this.Relation) {
                case CommonFilterRelation.Equal:
                    return this.Types[0] == cntType;
                case CommonFilterRelation.NotEqual:
                    return this.Types[0] != cntType;
                // With an empty Types list ContainsAny matches nothing and ContainsNonOf matches
                // everything.
                case CommonFilterRelation.ContainsAny:
                    foreach (Type type in Types) {
                        if (type == cntType) {
                            return true;
                        }
                    }
                    return false;
                case CommonFilterRelation.ContainsNonOf:
                    foreach (Type type in Types) {
                        if (type == cntType) {
                            return false;
                        }
                    }
                    return true;
                default:
                    DebugUtils.Fail("Unsupported model type filter-relation found: '{0}'", Relation);
                    return false;
            }
        }
    }
}
