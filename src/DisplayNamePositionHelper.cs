/*
 * Wraps a display name coordinate property so that callers read and write absolute positions,
 * while the property itself keeps an offset from the diagram item's position.
 */
using System;
using Elravo.ModelFramework;
using Elravo.Models.Worlds;
using Elravo.Utils.StaticUtils;

namespace Elravo.Api
{
    /// <summary>
    /// Converts the display name position between absolute coordinates
    /// and offsets relative to the position of the diagram item.
    /// </summary>
    public class DisplayNamePositionHelper
    {
        private readonly ReflectUtils.ValueSetter mOrgSetter;
        private readonly ReflectUtils.ValueGetter mOrgGetter;
        private readonly bool mIsX;

        /// <summary>
        /// The axis is picked once from the property name: a name ending in x, in either case, uses
        /// Position.X, and any other name uses Position.Y.
        /// </summary>
        public DisplayNamePositionHelper(ModelPropertyInfo aInfo)
        {
            mOrgSetter = aInfo.SetValue;
            mOrgGetter = aInfo.GetValue;
            mIsX = aInfo.Name.EndsWith("x", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Example: with the item at X = 100, a new value of 130 is stored as 30. Writing also
        /// turns AutoPivot off. Objects that are not both a shape and a diagram item are left
        /// unchanged.
        /// </summary>
        public void Setter(object aObject, object aNewValue)
        {
            ICShape lShape = aObject as ICShape;
            DiagramItem lDiag = aObject as DiagramItem;

            if (lShape != null && lDiag != null)
            {
                lShape.AutoPivot = false;

                double lNewValue = Convert.ToDouble(aNewValue);
                lNewValue -= (mIsX ? lDiag.Position.X : lDiag.Position.Y);

                mOrgSetter(aObject, lNewValue);
            }
        }

        /// <summary>
        /// Adds the stored offset back, so 30 with the item at 100 reads as 130. A null stored
        /// value, or an object of another kind, gives null.
        /// </summary>
        public object Getter(object aObject)
        {
            ICShape lShape = aObject as ICShape;
            DiagramItem lDiag = aObject as DiagramItem;

            if (lShape != null && lDiag != null)
            {
                object lResult = mOrgGetter(aObject);
                if (lResult == null)
                    return null;

                double lOffset = Convert.ToDouble(lResult);
                return (mIsX ? lDiag.Position.X : lDiag.Position.Y) + lOffset;
            }

            return null;
        }
    }
}
