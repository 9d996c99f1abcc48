/*
 * Enum helpers that return a member's name and its localized singular or plural display text. The
 * display methods find the enum field by name, read its Display or DisplayPluralName attribute,
 * and fetch the public static property named by that attribute from the attribute's resource type.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace Autodesk.Civil.Brirono
{
    [AttributeUsage(AttributeTargets.All, Inherited = true)]
    public class DisplayPluralName : System.Attribute
    {
        /// <summary>
        /// Always Strings, so plural names are looked up only in that resource class.
        /// </summary>
        public System.Type ResourceType
        {
            get
            {
                return typeof(Strings);
            }
        }
        private String m_pluralName = "";
        public String PluralName
        {
            get => m_pluralName;
            set => m_pluralName = value;
        }
    }

    public static class ToolTypeExtension
    {
        /// <summary>
        /// Enum.GetName returns null for a value that is not a named member.
        /// </summary>
        public static String GetGlobName<T>(this T type) =>
            Enum.GetName(typeof(T), type);
        public static String GetDisplayName<T>(this T type)
        {
            System.Reflection.FieldInfo fi = typeof(T).GetField(type.ToString());
            // Every member passed in must carry a Display attribute, because the first match is
            // taken without a check and a member without one throws.
            DisplayAttribute attribute = (DisplayAttribute)fi.GetCustomAttributes(typeof(DisplayAttribute), false)[0];
            return attribute.ResourceType.GetProperty(attribute.Name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).GetValue(attribute.ResourceType) as String;
        }

        public static String GetDisplayPluralName<T>(this T type)
        {
            System.Reflection.FieldInfo fi = typeof(T).GetField(type.ToString());
            DisplayPluralName attribute = (DisplayPluralName)fi.GetCustomAttributes(typeof(DisplayPluralName), false)[0];
            // PluralName must name a public static property on Strings, and its value is returned
            // as a string.
            return attribute.ResourceType.GetProperty(attribute.PluralName, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).GetValue(attribute.ResourceType) as String;
        }
    }
}
