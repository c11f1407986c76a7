/*
 * Wraps a property setter so that each written number is clamped into the range given to the
 * constructor.
 */
using Elravo.Utils.StaticUtils;

namespace Elravo.Api
{
    /// <summary>
    /// This class is used to clamp a double value to a range before it is set.
    /// </summary>
    public class CoercedDoubleValueSetter
    {
        private readonly ReflectUtils.ValueSetter mOrgSetter;
        private readonly double mMinValue;
        private readonly double mMaxValue;

        public CoercedDoubleValueSetter(ModelPropertyInfo aInfo, double aMinValue, double aMaxValue)
        {
            mOrgSetter = aInfo.SetValue;
            mMinValue = aMinValue;
            mMaxValue = aMaxValue;
        }

        /// <summary>
        /// Example with the range 0 to 1: 1.5 is stored as 1 and -0.2 as 0. A null object is
        /// skipped. The lower bound is applied first, so if the minimum exceeds the maximum, the
        /// maximum wins.
        /// </summary>
        public void Setter(object aObject, object aNewValue)
        {
            if (aObject == null)
                return;

            double lNewValue = System.Convert.ToDouble(aNewValue);

            if (lNewValue < mMinValue)
                lNewValue = mMinValue;

            if (lNewValue > mMaxValue)
                lNewValue = mMaxValue;

            mOrgSetter(aObject, lNewValue);
        }
    }
}
