/*
 * Compares a model's enum field, read as an int, against EnumValue; a null EnumValue matches only
 * fields without a value, and only under Equal. Initialize must run before IsMatch to set the two
 * flags that decide the null cases.
 */
using System;
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api.Filters
{
    /// <summary>
    /// This filter checks if an element passes an input criterion given as a
    /// enum value.
    /// </summary>
    public class EnumPropertyFilter : PropertyFilter
    {
        private bool mTerminalResult;
        private bool mNullResult;

        /// <summary>
        /// The value to check against.
        /// </summary>
        public int? EnumValue
        {
            get;
            set;
        }

        /// <inheritdoc/>
        public EnumPropertyFilter()
        {
            mCostClass = EvaluationCostClass.Simple;
            mReductionLikelihood = ReductionLikelihood.High;
        }

        /// <inheritdoc/>
        public override void Initialize()
        {
            // NotEqual lets a null field match a set EnumValue, and Equal lets a null field match
            // a null EnumValue.
            mTerminalResult = (Relation == CommonFilterRelation.NotEqual);
            mNullResult = (Relation == CommonFilterRelation.Equal);
            base.Initialize();
        }

        /// <inheritdoc/>
        public override bool IsMatch(BaseModel aCandidate)
        {
            object objVal = ModelTypeRegistry.GetModelValue(aCandidate, Field);

            //
            // Return immediately if we have a null value and the search
            // does not want a exact match
            //
            if (!EnumValue.HasValue)
            {
                return (objVal == null) && mNullResult;
            }

            //
            // Return terminal result, if we don't have a null value
            //
            if (objVal == null)
            {
                return mTerminalResult;
            }

            // Convert.ToInt32 accepts a boxed enum or another integer type, so the field is
            // compared by its numeric value. An EnumValue of 2 and a field holding an enum member
            // whose value is 2 match under Equal.
            int val = Convert.ToInt32(objVal);

            //
            // Perform the actual test
            //
            switch (Relation)
            {
                case CommonFilterRelation.Equal: return (val == EnumValue);
                case CommonFilterRelation.NotEqual: return (val != EnumValue);
                default:
                    DebugUtils.Fail("Unsupported enum filter-relation found: '{0}'",
                        Relation);
                    return false;
            }
        }
    }
}
