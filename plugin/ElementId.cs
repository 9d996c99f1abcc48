/*
 * Identifies an element by a category value and an item string, and SelectionId adds a child
 * index; both compare by value, so equal identifiers match as dictionary keys and set members.
 * Each hash code is built from the same fields its equality compares.
 */
using System;
using System.ComponentModel;

namespace Autodesk.Civil.Brirono
{
    public class ElementId : IEquatable<ElementId>
    {
        public ElementCategoryTypeUI type;
        public string itemId;

        public override bool Equals(object obj)
        {
            return Equals(obj as ElementId);
        }

        public bool Equals(ElementId id)
        {
            if (id is null)
            {
                return false;
            }

            if (ReferenceEquals(this, id))
            {
                return true;
            }

            // Objects of different runtime types never match here, so an ElementId and a
            // SelectionId with the same type and itemId are unequal.
            if (GetType() != id.GetType())
            {
                return false;
            }

            return type == id.type && itemId == id.itemId;
        }

        public override int GetHashCode()
        {
            return (type, itemId).GetHashCode();
        }

        public static bool operator ==(ElementId lhs, ElementId rhs)
        {
            // Two nulls are equal, a null never equals an instance, and Equals is never called on
            // null.
            if (lhs is null)
            {
                return rhs is null;
            }

            return lhs.Equals(rhs);
        }

        public static bool operator !=(ElementId lhs, ElementId rhs)
        {
            return !(lhs == rhs);
        }
    }

    public sealed class SelectionId : ElementId, IEquatable<SelectionId>
    {
        /// <summary>
        /// Json.NET leaves out childIndex when it is -1 and sets -1 when the JSON lacks it, though
        /// an instance made with new starts at 0.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.IgnoreAndPopulate)]
        [DefaultValue(-1)]
        public int childIndex;

        public override bool Equals(object obj)
        {
            return Equals(obj as SelectionId);
        }

        public bool Equals(SelectionId id)
        {
            if (id is null)
            {
                return false;
            }

            if (ReferenceEquals(this, id))
            {
                return true;
            }

            // The base check adds the type and itemId comparison.
            return childIndex == id.childIndex && base.Equals(id);
        }

        public override int GetHashCode()
        {
            return (type, itemId, childIndex).GetHashCode();
        }

        public static bool operator ==(SelectionId lhs, SelectionId rhs)
        {
            if (lhs is null)
            {
                return rhs is null;
            }

            return lhs.Equals(rhs);
        }

        public static bool operator !=(SelectionId lhs, SelectionId rhs)
        {
            return !(lhs == rhs);
        }
    }
}
