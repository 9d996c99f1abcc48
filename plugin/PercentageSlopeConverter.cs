/*
 * Converts a slope stored as a percentage into a fraction and back; for example, a stored 5
 * becomes 0.05, and 0.05 returns to 5.
 */
using System;

namespace Autodesk.Civil.Brirono
{
    public class PercentageSlopeConverter : PsetValueConverter
    {
        #region Public methods
        public object ConvertFromPsetValue(object psetValue)
        {
            return 0.01 * Convert.ToDouble(psetValue);
        }

        public object ConvertToPsetValue(object jsValue)
        {
            return 100.0 * Convert.ToDouble(jsValue);
        }
        #endregion
    }
}
