/*
 * Turns a stored integer into a Color with decodeColor, and turns a Color back into an integer by
 * encoding its r, g and b cast to bytes.
 */
using System;

namespace Autodesk.Civil.Brirono
{
    public class ColorConverter : PsetValueConverter
    {
        public object ConvertFromPsetValue(object psetValue)
        {
            return Color.decodeColor(Convert.ToInt32(psetValue));
        }

        public object ConvertToPsetValue(object jsValue)
        {
            Color color = (Color)jsValue;
            return Color.encodeColor((byte)color.r, (byte)color.g, (byte)color.b);
        }
    }
}
