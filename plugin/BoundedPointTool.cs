/*
 * Palette tool for bounded points with lower and upper elevation bounds. When GfToolExecutor
 * applies it and finds an elevation, both bounds are replaced by the point's Z or by the existing
 * surface elevation beneath it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows.ToolPalette;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;

namespace Autodesk.Civil.Brirono
{
    [Guid("D1C77704-49CE-4763-8DC7-951CAE8D0655")]
    [Tool("BoundedPointTool", "IDB_TOOL1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class BoundedPointTool : GradingElementTool, IBoundedPointTool, IBriroNoTool
    {
        public BoundedPointTool()
        {
            m_toolType = ToolType.BoundedPoint;
            LowerBound = 0;
            UpperBound = 0;
        }

        /// <summary>
        /// There is no Length format attribute, so these bounds are copied unconverted between
        /// imperial and metric drawings.
        /// </summary>
        [ComVisible(true)]
        [DispId(1)]
        [Display(ResourceType = typeof(Strings), Name = "BOUNDED_POINT_MIN_ELEVATION")]
        public double LowerBound { get; set; }

        [ComVisible(true)]
        [DispId(2)]
        [Display(ResourceType = typeof(Strings), Name = "BOUNDED_POINT_MAX_ELEVATION")]
        public double UpperBound { get; set; }


    }
}
