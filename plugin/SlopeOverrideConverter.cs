/*
 * Reads a slope constraint as true only when it equals Customize's global name; writing stores
 * Customize or NoSlope, so a stored UseGlobal reads false and comes back as NoSlope.
 */
using System;

namespace Autodesk.Civil.Brirono
{
    public class SlopeOverrideConverter : PsetValueConverter
    {
        #region Public methods
        public object ConvertFromPsetValue(object psetValue)
        {
            return psetValue.Equals(SlopeConstraintType.Customize.GetGlobName());
        }

        public object ConvertToPsetValue(object jsValue)
        {
             return Convert.ToBoolean(jsValue) ? SlopeConstraintType.Customize.GetGlobName() : SlopeConstraintType.NoSlope.GetGlobName();
        }
        #endregion
    }
}
