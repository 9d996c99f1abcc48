/*
 * A COM-visible palette tool of the ridge line kind with a single Breakline flag. The flag is
 * displayed with the Toggle format, so it reads "On" or "Off", and it starts as true.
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
    [Guid("E0CA971C-E599-4816-A1A7-C84EFBBD6A16")]
    [Tool("RidgeLineTool", "IDB_TOOL1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class RidgeLineTool : GradingElementTool, IRidgeLineTool, IBriroNoTool
    {
        public RidgeLineTool() : base()
        {
            // Records the tool kind in the base class field.
            m_toolType = ToolType.RidgeLine;
            Breakline = true;
        }
        [ComVisible(true)]
        [DispId(1)]
        [Display(ResourceType = typeof(Strings), Name = "BREAKLINE")]
        [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
        public bool Breakline { get; set; }
    }
}
