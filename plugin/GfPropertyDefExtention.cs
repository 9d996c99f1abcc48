/*
 * Lets callers write obj.GetElementPropertySetId(...) or doc.GetMinPriority(...). Each method
 * passes its receiver as the first argument to the GfElementPropertySetDef static of the same name
 * and returns that result, adding no logic of its own.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// The statics of <see cref="GfElementPropertySetDef"/> as extension methods.
    /// </summary>
    public static class GfPropertyDefExtention
    {
        public static ObjectId GetElementPropertySetId(this DBObject dbObject, Transaction t, ToolType toolType)
        {
            return GfElementPropertySetDef.GetElementPropertySetId(dbObject, t, toolType);
        }

        public static int GetMinPriority(this Document doc, Transaction t, ObjectId psDefId, ToolType toolType, bool isGradingLimit)
        {
            return GfElementPropertySetDef.GetMinPriority(doc, t, psDefId, toolType, isGradingLimit);
        }
    }
}
