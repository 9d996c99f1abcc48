/*
 * Negates the boolean in both directions, so a stored true reads as false and a false value is
 * written as true.
 */
using System;

namespace Autodesk.Civil.Brirono
{
    public class ReverseBooleanConverter : PsetValueConverter
    {
        public object ConvertFromPsetValue(object psetValue)
        {
            return !Convert.ToBoolean(psetValue);
        }

        public object ConvertToPsetValue(object jsValue)
        {
            return !Convert.ToBoolean(jsValue);
        }
    }
}
