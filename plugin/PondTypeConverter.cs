/*
 * Reads the pond type as true only for the text "Dry" in any letter case, so null or non-string
 * values read as false; writing back gives lowercase "dry" or "wet".
 */
using System;

namespace Autodesk.Civil.Brirono
{
    public class PondTypeConverter : PsetValueConverter
    {

        #region Public methods
        public object ConvertFromPsetValue(object psetValue)
        {
            return string.Equals(psetValue as string, "Dry", StringComparison.OrdinalIgnoreCase);
        }

        public object ConvertToPsetValue(object jsValue)
        {
            return Convert.ToBoolean(jsValue) ?  "dry" : "wet";
        }
        #endregion
    }
}
