/*
 * Settings for the low point tool: the tool type is LowPoint, and it adds a diamond-shape flag and
 * an orientation angle, each exposed by DispId with a display name taken from resources.
 */
using System;

using Autodesk.AutoCAD.Windows.ToolPalette;
using Autodesk.AutoCAD.DatabaseServices;

using DispId = System.Runtime.InteropServices.DispIdAttribute;
using ComVisibleAttribute = System.Runtime.InteropServices.ComVisibleAttribute;
using System.ComponentModel.DataAnnotations;

namespace Autodesk.Civil.Brirono
{
    [ToolAttribute("LowPointTool", "IDB_TOOL1")]
    [System.Runtime.InteropServices.Guid("27583802-D604-42AE-8807-4DF963481700")]
    [ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class LowPointTool : GradingElementTool, ILowPointTool
    {
        public LowPointTool()
        {
            m_toolType = ToolType.LowPoint;
            DiamondShaped = false;
            OrientationAngle = 0;
        }

        /// <summary>
        /// Neither property has PropertyDataFormat, so display strings, predefined lists and edit
        /// controls for both come from the base tool.
        /// </summary>
        [DispId(1)]
        [Display(ResourceType = typeof(Strings), Name = "LOW_POINT_DIAMOND_SHAPED")]
        public bool DiamondShaped { get; set; }

        [DispId(2)]
        [Display(ResourceType = typeof(Strings), Name = "LOW_POINT_ORIENTATION_ANGLE")]
        public double OrientationAngle { get; set; }
    }
}
