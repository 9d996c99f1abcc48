/*
 * Translates grading tool types into the category values shown in the UI, and back again. Both
 * GetCategoryType overloads first find the element's ToolType: one reads it from a GradingObject,
 * the other from a property set definition inside a transaction. A Zone is split by its boolean
 * GradingLimit property in ZoneCatetoryType. Every other tool type maps one-to-one in
 * ToNonZoneCategoryType. ToToolType reverses the mapping.
 */
using Autodesk.Civil.Brirono.Data;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.Brirono
{
    public static class ElementCategoryTypeExtensions
    {
        // Get an element/ directive's element category type based on property values
        public static ElementCategoryTypeUI GetCategoryType(this GradingObject obj)
        {
            var toolType = obj.ToolType;
            if (toolType == ToolType.Zone)
            {
                // The GradingLimit value stored on the element decides which of the two zone
                // categories is returned.
                return ZoneCatetoryType(obj.ElementInfo.properties[PropNames.GradingLimit]);
            }
            return ToNonZoneCategoryType(toolType);
        }

        // Get an element/ directive's element category type based on property values
        public static ElementCategoryTypeUI GetCategoryType(Transaction t, ObjectId psetDefId, DBObject obj)
        {
            var toolType = ToolType.Unclassified;
            // If the definition's tool type cannot be read, the result is Unclassified, and obj is
            // never examined.
            if (GfElementPropertySetDef.TryGetPropertySetDefToolType(psetDefId, t, out toolType))
            {
                if (toolType == ToolType.Zone)
                {
                    // Here GradingLimit is read from obj's property set data through t, not from a
                    // cached GradingObject.
                    return ZoneCatetoryType(GfElementProperties.Get(t, psetDefId, obj, PropNames.GradingLimit));
                }
                return ToNonZoneCategoryType(toolType);
            }
            return ElementCategoryTypeUI.Unclassified;
        }

        public static ToolType ToToolType(this ElementCategoryTypeUI categoryType)
        {
            switch (categoryType)
            {
                case ElementCategoryTypeUI.AlignedEdge:
                    return ToolType.AlignedEdge;
                case ElementCategoryTypeUI.BendLine:
                    return ToolType.BendLine;
                case ElementCategoryTypeUI.BoundedPoint:
                    return ToolType.BoundedPoint;
                case ElementCategoryTypeUI.BuildingPad:
                    return ToolType.BuildingPad;
                case ElementCategoryTypeUI.Curb:
                    return ToolType.Curb;
                case ElementCategoryTypeUI.DrainLine:
                    return ToolType.DrainLine;
                case ElementCategoryTypeUI.Offset:
                    return ToolType.ElevationOffset;
                case ElementCategoryTypeUI.LowPoint:
                    return ToolType.LowPoint;
                case ElementCategoryTypeUI.Pond:
                    return ToolType.Pond;
                // SurfaceZone and GradingLimit both map to Zone, so this mapping loses the
                // difference between them. Rebuilding the category later needs the GradingLimit
                // property as well.
                case ElementCategoryTypeUI.SurfaceZone:
                    return ToolType.Zone;
                case ElementCategoryTypeUI.ExclusionZone:
                    return ToolType.ExclusionZone;
                case ElementCategoryTypeUI.GradingLimit:
                    return ToolType.Zone;
                case ElementCategoryTypeUI.RetainingWall:
                    return ToolType.RetainingWall;
                case ElementCategoryTypeUI.RidgeLine:
                    return ToolType.RidgeLine;
                case ElementCategoryTypeUI.Pathway:
                    return ToolType.Pathway;
                // Any other value, including Unclassified itself, yields ToolType.Unclassified.
                default:
                    return ToolType.Unclassified;
            }
        }

        /// <summary>
        /// Zone has no case here and would fall through to Unclassified, so callers must send Zone
        /// to ZoneCatetoryType first. ExclusionZone is a separate tool type and maps directly.
        /// </summary>
        private static ElementCategoryTypeUI ToNonZoneCategoryType(ToolType toolType)
        {
            switch (toolType)
            {
                case ToolType.AlignedEdge:
                    return ElementCategoryTypeUI.AlignedEdge;
                case ToolType.BendLine:
                    return ElementCategoryTypeUI.BendLine;
                case ToolType.BoundedPoint:
                    return ElementCategoryTypeUI.BoundedPoint;
                case ToolType.BuildingPad:
                    return ElementCategoryTypeUI.BuildingPad;
                case ToolType.Curb:
                    return ElementCategoryTypeUI.Curb;
                case ToolType.DrainLine:
                    return ElementCategoryTypeUI.DrainLine;
                case ToolType.ElevationOffset:
                    return ElementCategoryTypeUI.Offset;
                case ToolType.LowPoint:
                    return ElementCategoryTypeUI.LowPoint;
                case ToolType.Pond:
                    return ElementCategoryTypeUI.Pond;
                case ToolType.ExclusionZone:
                    return ElementCategoryTypeUI.ExclusionZone;
                case ToolType.RetainingWall:
                    return ElementCategoryTypeUI.RetainingWall;
                case ToolType.RidgeLine:
                    return ElementCategoryTypeUI.RidgeLine;
                case ToolType.Pathway:
                    return ElementCategoryTypeUI.Pathway;
                default:
                    return ElementCategoryTypeUI.Unclassified;
            }
        }

        /// <summary>
        /// A non-null gradingLimit must be a boxed bool, or the cast throws InvalidCastException.
        /// For example, true gives GradingLimit, false gives SurfaceZone, and null (property not
        /// set) gives Unclassified.
        /// </summary>
        private static ElementCategoryTypeUI ZoneCatetoryType(object gradingLimit)
        {
            if (gradingLimit != null)
            {
                if ((bool)gradingLimit)
                {
                    return ElementCategoryTypeUI.GradingLimit;
                }
                return ElementCategoryTypeUI.SurfaceZone;
            }
            return ElementCategoryTypeUI.Unclassified;
        }
    }
}
