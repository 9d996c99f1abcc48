using System;
using Autodesk.Civil.Internal;
using Autodesk.Aec.PropertyData.DatabaseServices;

namespace Autodesk.Civil.Brirono
{
    public static class GfElementPropertyChangeADPLogger
    {
        /// <summary>
        /// Called when a property set on a grading element is about to change; fromCommonUI is true
        /// for edits from the shared editor and false for edits from the property palette.
        /// </summary>
        public static void OnGfElementToBeChanged(PropertySet propertySet, bool fromCommonUI)
        {
            // Property sets with no recognized tool type record nothing.
            if (Autodesk.Civil.Brirono.GfElementPropertySetDef.TryGetPropertySetToolType(propertySet, out ToolType toolType))
            {
                var element = ToolTypeExtension.GetGlobName(toolType);
                var from = fromCommonUI ? "CommonUI" : "OPM";

                AdpWaypoint adpWaypoint = new AdpWaypoint("CIV3D.GFChangeProperty");
                // mark some Brirono usage data into Autodesk Data Capture notification
                adpWaypoint.addAttribute("CIV3D.GFChangeProperty.Element", element, true);
                adpWaypoint.addAttribute("CIV3D.GFChangeProperty.From", from, true);
                // record the S3D GF plugin version to help with analyzing the data
                adpWaypoint.addAttribute("CIV3D.GFPlugin.Version", GfCivilPlugin.GetVersion(), true);
                // Sends the waypoint only after all three attributes are added.
                adpWaypoint.reached();
            }
        }
    }
}
