/*
 * Compares a model's boolean field against Value, where a null Value asks for fields that have no
 * value. Initialize turns Relation into two flags that decide the null cases, and IsMatch reads
 * the field before comparing. Both flags stay false until Initialize runs.
 */
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api.Filters
{
    /// <summary>
    /// This filter checks if an element passes an input criterion given as a
    /// boolean value.
    /// </summary>
    public class BooleanPropertyFilter : PropertyFilter
    {
        private bool mTerminalResult;
        private bool mNullResult;

        /// <summary>
        /// The boolean value to check against.
        /// </summary>
        public bool? Value
        {
            get;
            set;
        }

        /// <inheritdoc/>
        public BooleanPropertyFilter()
        {
            mCostClass = EvaluationCostClass.Simple;
            mReductionLikelihood = ReductionLikelihood.High;
        }

        /// <inheritdoc/>
        public override void Initialize()
        {
            // Only NotEqual lets a field without a value match a set Value, and only Equal lets it
            // match a null Value. Value true, Relation NotEqual and a null field give true.
            mTerminalResult = (Relation == CommonFilterRelation.NotEqual);
            mNullResult = (Relation == CommonFilterRelation.Equal);
        }

        /// <inheritdoc/>
        public override bool IsMatch(BaseModel aCandidate)
        {
            object objVal = ModelTypeRegistry.GetModelValue(aCandidate, Field);

            //
            // Return immediately if we have a null value and the search
            // does not want a exact match
            //
            if (!Value.HasValue)
            {
                // A null Value matches only null fields, and only under Equal.
                return (objVal == null) && mNullResult;
            }

            //
            // Return terminal result, if we don't have a null value
            //
            if (objVal == null)
            {
                return mTerminalResult;
            }

            // A non-null field value is unboxed as bool, so the field must hold a boolean.
            bool val = (bool)objVal;

            //
            // Perform the actual test
            //
            switch (Relation)
            {
                case CommonFilterRelation.Equal: return (val == Value);
                case CommonFilterRelation.NotEqual: return (val != Value);
                default:
                    DebugUtils.Fail("Unsupported boolean filter-relation found: '{0}'",
                                    Relation);
                    return false;
            }
        }
    }
}
