/*
 * Palette tool that tags picked objects as drain lines. Its one declared property, Breakline, is
 * read by GfToolExecutor.Create and written into the property set.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows.ToolPalette;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;

namespace Autodesk.Civil.Brirono
{
    [Guid("FF3B308E-EC66-46C2-8099-F9FB801CEC04")]
    [Tool("DrainLineTool", "IDB_TOOL1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class DrainLineTool : GradingElementTool, IDrainLineTool, IBriroNoTool
    {
        public DrainLineTool ()
        {
            m_toolType = ToolType.DrainLine;
            // Starts on, and as a Toggle it is never unit-converted.
            Breakline = true;
        }

        [ComVisible(true)]
        [DispId(1)]
        [Display(ResourceType = typeof(Strings), Name = "BREAKLINE")]
        [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
        public bool Breakline { get; set; }
    }
}
