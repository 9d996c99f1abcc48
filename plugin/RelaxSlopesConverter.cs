/*
 * Reads a slope constraint as true only when it equals NoSlope's global name; writing true stores
 * NoSlope and writing false stores UseGlobal.
 */
using System;

namespace Autodesk.Civil.Brirono
{
    public class RelaxSlopesConverter : PsetValueConverter
    {
        #region Public methods
        public object ConvertFromPsetValue(object psetValue)
        {
            return psetValue.Equals(SlopeConstraintType.NoSlope.GetGlobName());
        }

        public object ConvertToPsetValue(object jsValue)
        {
            return  Convert.ToBoolean(jsValue) ?  SlopeConstraintType.NoSlope.GetGlobName() : SlopeConstraintType.UseGlobal.GetGlobName();
        }
        #endregion
    }
}
