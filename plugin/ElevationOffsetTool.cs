/*
 * Palette tool for elevation offsets holding a minimum and a maximum offset, both starting at 1.0.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows.ToolPalette;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;

namespace Autodesk.Civil.Brirono
{
    [Guid("C0530EE0-3BAA-4D02-8262-B60D02849401")]
    [Tool("ElevationOffsetTool", "IDB_TOOL1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ElevationOffsetTool : GradingElementTool, IElevationOffsetTool, IBriroNoTool
    {
        public ElevationOffsetTool()
        {
            m_toolType = ToolType.ElevationOffset;
            MinOffset = 1.0;
            MaxOffset = 1.0;
        }

        /// <summary>
        /// Without a Length format attribute, GfToolExecutor copies these values unchanged even
        /// between metric and imperial drawings, so a 1.0 offset stays 1.0.
        /// </summary>
        [ComVisible(true)]
        [DispId(1)]
        [Display(ResourceType = typeof(Strings), Name = "ELEVATION_OFFSET_MIN")]
        public double MinOffset { get; set; }

        [ComVisible(true)]
        [DispId(2)]
        [Display(ResourceType = typeof(Strings), Name = "ELEVATION_OFFSET_MAX")]
        public double MaxOffset { get; set; }
    }
}
