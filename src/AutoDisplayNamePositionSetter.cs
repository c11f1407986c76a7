/*
 * Wraps the setter of the automatic display name position flag. It stores the new value first,
 * then, when the value is true on a shape, moves the pivot to the point LocationHelper computes.
 */
using Elravo.Models.Worlds;
using Elravo.Models.Worlds.Tools;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api
{
    /// <summary>
    /// This class is used to recalculate the display name position when DisplayNameAutoPosition changes.
    /// </summary>
    public class AutoDisplayNamePositionSetter
    {
        private readonly ReflectUtils.ValueSetter mOrgSetter;

        public AutoDisplayNamePositionSetter(ReflectUtils.ValueSetter aOrgSetter)
        {
            mOrgSetter = aOrgSetter;
        }

        public void Setter(object aObject, object aNewValue)
        {
            mOrgSetter(aObject, aNewValue);

            bool lNewValue = System.Convert.ToBoolean(aNewValue);
            ICShape lShape = aObject as ICShape;
            if (lShape != null)
            {
                // Setting false changes only the flag; the current pivot stays where it is.
                if (lNewValue)
                {
                    var lPoint = LocationHelper.CalculateDisplayNamePivot(lShape);

                    lShape.PivotX = lPoint.X;
                    lShape.PivotY = lPoint.Y;
                }
            }
        }
    }
}
