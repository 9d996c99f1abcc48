/*
 * Converts directions between degrees in the property set and radians on the other side; for
 * example, 90 becomes π/2 (about 1.5708) and back.
 */
using System;

namespace Autodesk.Civil.Brirono
{
    public class DegreeDirectionConverter : PsetValueConverter
    {

        #region Public methods
        public object ConvertFromPsetValue(object psetValue)
        {
            return Convert.ToDouble(psetValue) * Math.PI / 180.0;
        }

        public object ConvertToPsetValue(object jsValue)
        {
            return Convert.ToDouble(jsValue) / Math.PI * 180.0;

        }
        #endregion

    }
}
