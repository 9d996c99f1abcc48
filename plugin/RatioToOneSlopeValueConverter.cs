/*
 * Both directions take the reciprocal, so 4 becomes 0.25 and back; a zero input gives infinity
 * rather than throwing.
 */
using System;

namespace Autodesk.Civil.Brirono
{
    public class RatioToOneSlopeValueConverter : PsetValueConverter 
    {

        #region Public methods
        public object ConvertFromPsetValue(object psetValue)
        {
            return 1.0 / Convert.ToDouble(psetValue);
        }

        public object ConvertToPsetValue(object jsValue)
        {
            return 1.0 / Convert.ToDouble(jsValue);
        }
        #endregion
    }
}
