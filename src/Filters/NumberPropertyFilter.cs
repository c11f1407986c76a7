/*
 * Compares a numeric property of the candidate, read through ModelTypeRegistry by Field, with
 * Number. Initialize precomputes the answers for missing values, so it must run before IsMatch.
 */
using System;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api.Filters
{
    public class NumberPropertyFilter : PropertyFilter
    {
        /// <summary>
        /// Result when the candidate's value is null but Number is set: true only for NotEqual.
        /// </summary>
        private bool mTerminalResult;
        /// <summary>
        /// Used with a null candidate value when Number is null: true only for Equal.
        /// </summary>
        private bool mNullResult;

        public Decimal? Number { get; set; }

        public NumberPropertyFilter()
        {
            mCostClass = EvaluationCostClass.LocalJoinCost;
            mReductionLikelihood = ReductionLikelihood.Hopeless;
        }

        public override void Initialize()
        {
            mTerminalResult = Relation == CommonFilterRelation.NotEqual;
            mNullResult = Relation == CommonFilterRelation.Equal;
            base.Initialize();
        }

        public override bool IsMatch(BaseModel aCandidate)
        {
            object cntValue = ModelTypeRegistry.GetModelValue(aCandidate, Field);

            // With no Number, only Equal with a null value matches; e.g. Number null and value 5
            // give false for every relation.
            if (!Number.HasValue) {
                return cntValue == null && mNullResult;
            }

            if (cntValue == null) {
                return mTerminalResult;
            }

            // The value is converted to decimal, so integer and floating values compare alike; a
            // value Convert.ToDecimal cannot handle throws.
            Decimal cntNumber = Convert.ToDecimal(cntValue);

            switch (Relation) {
                case CommonFilterRelation.Equal:
                    return cntNumber == Number.Value;
                case CommonFilterRelation.NotEqual:
                    return cntNumber != Number.Value;
                case CommonFilterRelation.Less:
                    return cntNumber < Number.Value;
                case CommonFilterRelation.LessOrEqual:
                    return cntNumber <= Number.Value;
                case CommonFilterRelation.Greater:
                    return cntNumber > Number.Value;
                case CommonFilterRelation.GreaterOrEqual:
                    return cntNumber >= Number.Value;
                default:
                    DebugUtils.Fail("Unsupported number filter-relation found: '{0}'", Relation);
                    return false;
            }
        }
    }
}
