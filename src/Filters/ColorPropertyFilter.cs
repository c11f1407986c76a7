/*
 * Compares a model's color field, turned into a uint by ColorTools.ToUInt, against Color.
 * Initialize derives the null-case flags from Relation before IsMatch reads the field. A null
 * Color matches only null fields under Equal, and a null field matches a set Color only under
 * NotEqual.
 */
using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.ModelFramework.Types;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api.Filters
{
    /// <summary>
    /// This filter checks if an element passes an input criterion given as a
    /// color value.
    /// </summary>
    public class ColorPropertyFilter : PropertyFilter
    {
        private bool mTerminalResult;
        private bool mNullResult;

        /// <summary>
        /// The value to check against.
        /// </summary>
        public uint? Color
        {
            get;
            set;
        }

        /// <inheritdoc/>
        public ColorPropertyFilter()
        {
            mCostClass = EvaluationCostClass.Simple;
            mReductionLikelihood = ReductionLikelihood.High;
        }

        /// <inheritdoc/>
        public override void Initialize()
        {
            // mTerminalResult is true only for NotEqual and mNullResult only for Equal; base
            // initialization runs after both are set.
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
            if (!Color.HasValue)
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

            // The field is cast to the framework Color type and its NativeColor converted, so both
            // sides compare as uint values. Relations other than Equal and NotEqual report a debug
            // failure and return false.
            uint val = ColorTools.ToUInt(((Elravo.ModelFramework.Types.Color) objVal).NativeColor);

            //
            // Perform the actual test
            //
            switch (Relation)
            {
                case CommonFilterRelation.Equal: return (val == Color);
                case CommonFilterRelation.NotEqual: return (val != Color);
                default:
                    DebugUtils.Fail("Unsupported color filter-relation found: '{0}'",
                                    Relation);
                    return false;
            }
        }
    }
}
