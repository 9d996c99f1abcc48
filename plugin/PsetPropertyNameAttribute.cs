using System;

namespace Autodesk.Civil.Brirono;
/// <summary>
/// Specify a constant name to be used in the property sets.
/// </summary>
/// <param name="name">The name of a property set property name for the field.</param>
[AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
public class PsetPropertyNameAttribute(string name) : Attribute
{
    /// <summary>
    /// Set once from the constructor argument and stored unchecked, so null or empty passes
    /// through.
    /// </summary>
    public string Name { get; private set; } = name;
}
