/*
 * Compares a model's date-time field against DateTime using one of six ordering relations.
 * Initialize sets the result for fields without a value, which is true only for NotEqual. IsMatch
 * converts any other field value with Convert.ToDateTime before comparing.
 */
using System;

using Elravo.ModelFramework;
using Elravo.ModelFramework.Search;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api.Filters
{
    /// <summary>
    /// This filter checks if an element passes an input criterion given as a
    /// date time value.
    /// </summary>
    public class DateTimePropertyFilter : PropertyFilter
    {
        private bool mTerminalResult;

        /// <summary>
        /// The DateTime to check against.
        /// </summary>
        public DateTime DateTime
        {
            get;
            set;
        }

        /// <inheritdoc/>
        public DateTimePropertyFilter()
        {
            mCostClass = EvaluationCostClass.Simple;
            mReductionLikelihood = ReductionLikelihood.High;
        }

        /// <inheritdoc/>
        public override void Initialize()
        {
            // A null field counts as different from any date, so it passes NotEqual and fails
            // Less, Greater and every other relation.
            mTerminalResult = (Relation == CommonFilterRelation.NotEqual);
            base.Initialize();
        }

        /// <inheritdoc/>
        public override bool IsMatch(BaseModel aCandidate)
        {
            object objVal = ModelTypeRegistry.GetModelValue(aCandidate, Field);

            //
            // Return terminal result, if we have a null value
            //
            if (objVal == null)
            {
                return mTerminalResult;
            }

            // Convert.ToDateTime also accepts a date string, and DateTime's operators compare
            // ticks without regard to Kind.
            DateTime val = Convert.ToDateTime(objVal);

            //
            // Perform the actual test
            //
            switch (Relation)
            {
                // A field one day after DateTime passes Greater, GreaterOrEqual and NotEqual.
                // Unsupported relations trigger a debug failure and return false.
                case CommonFilterRelation.Equal: return (val == DateTime);
                case CommonFilterRelation.NotEqual: return (val != DateTime);
                case CommonFilterRelation.Less: return (val < DateTime);
                case CommonFilterRelation.LessOrEqual: return (val <= DateTime);
                case CommonFilterRelation.Greater: return (val > DateTime);
                case CommonFilterRelation.GreaterOrEqual: return (val >= DateTime);
                default:
                    DebugUtils.Fail("Unsupported number filter-relation found: '{0}'",
                        Relation);
                    return false;
            }
        }
    }
}
