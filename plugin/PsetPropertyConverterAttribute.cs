/*
 * Placed at most once on a field, it records in ConverterType which converter type handles that
 * field's property-set value.
 */
using System;

namespace Autodesk.Civil.Brirono
{
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class PsetPropertyConverterAttribute : Attribute
    {
        public PsetPropertyConverterAttribute(Type type)
        {
            ConverterType = type;
        }

        public Type ConverterType { get; private set; }
    }
}
