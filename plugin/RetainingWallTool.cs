/*
 * A COM-visible palette tool of the retaining wall kind, with minimum and maximum heights and a
 * reverse flag. Both heights are displayed with the Length format. Each DispId identifies its
 * property to COM callers.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;
using AcGe = Autodesk.AutoCAD.Geometry;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AeccDb = Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Windows.ToolPalette;

using Autodesk.Aec.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Aec.PropertyData;

namespace Autodesk.Civil.Brirono
{
    [Guid("A4EEDA88-EACF-4109-81F4-5FEB205BD0D9")]
    [Tool("RetainingWallTool", "IDB_TOOL1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class RetainingWallTool : GradingElementTool, IRetainingWallTool, IBriroNoTool
    {
        /// <summary>
        /// Both heights start at 0.2, and Reverse keeps its default of false.
        /// </summary>
        public RetainingWallTool() : base()
        {
            m_toolType = ToolType.RetainingWall;
            MaxHeight = 0.2;
            MinHeight = 0.2;
        }
  
        [ComVisible(true)]
        [DispId(1)]
        [Display(ResourceType = typeof(Strings), Name = "RETAINING_WALL_MIN")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double MinHeight { get; set; }
  
        [ComVisible(true)]
        [DispId(2)]
        [Display(ResourceType = typeof(Strings), Name = "RETAINING_WALL_MAX")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double MaxHeight { get; set; }

        /// <summary>
        /// Carries no format attribute, unlike the two heights.
        /// </summary>
        [ComVisible(true)]
        [DispId(3)]
        [Display(ResourceType = typeof(Strings), Name = "RETAINING_WALL_REVERSE")]
        public bool Reverse { get; set; }
    }
}
