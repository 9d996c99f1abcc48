/*
 * Attribute that names a property's display format; the base tool's constructor reads Type into
 * its per-DispId format map.
 */
using System;

namespace Autodesk.Civil.Brirono
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyDataFormat : Attribute
    {
        private PropertyFormatType m_type;
        public PropertyDataFormat() { }
        public PropertyFormatType Type { get { return m_type; } set { m_type = value; } }
    }
}
