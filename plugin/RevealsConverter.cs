/*
 * Reveals are stored as JSON text: reading deserializes the stored string into a Reveal array, and
 * writing serializes the value back into a string.
 */
using System;
using Newtonsoft.Json;
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono
{
    public class RevealsConverter : PsetValueConverter
    {
        public object ConvertFromPsetValue(object psetValue)
        {
            return JsonConvert.DeserializeObject<Reveal[]>(psetValue as String);
        }

        public object ConvertToPsetValue(object jsValue)
        {
            return JsonConvert.SerializeObject(jsValue);
        }
    }
}
