/*
 * Palette tool that tags picked objects as bend lines. GfToolExecutor.Create reads its one
 * declared property, Breakline, by reflection and writes it into the property set.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows.ToolPalette;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;

namespace Autodesk.Civil.Brirono
{
    [Guid("CBD72E4C-0F8C-4CD5-9DEE-866A1FE8175D")]
    [Tool("BendLineTool", "IDB_TOOL1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class BendLineTool : GradingElementTool, IBendLineTool, IBriroNoTool
    {
        public BendLineTool()
        {
            m_toolType = ToolType.BendLine;
            // Starts on, and its Toggle format means no imperial conversion.
            Breakline = true;
        }

        [ComVisible(true)]
        [DispId(1)]
        [Display(ResourceType = typeof(Strings), Name = "BREAKLINE")]
        [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
        public bool Breakline { get; set; }
    }
}
