/*
 * Palette tool that tags picked objects as aligned edges. Its only declared property, Breakline,
 * is what GfToolExecutor.Create copies by reflection into the tool's values.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows.ToolPalette;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;

namespace Autodesk.Civil.Brirono
{
    [Guid("F16475A5-2C1A-4B8C-BE7B-2230F91ED8D6")]
    [Tool("AlignedEdgeTool", "IDB_TOOL1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class AlignedEdgeTool : GradingElementTool, IAlignedEdgeTool, IBriroNoTool
    {
        public AlignedEdgeTool ()
        {
            m_toolType = ToolType.AlignedEdge;
            // Starts on, and because it is a Toggle it is never unit-converted.
            Breakline = true;
        }

        [ComVisible(true)]
        [DispId(1)]
        [Display(ResourceType = typeof(Strings), Name = "BREAKLINE")]
        [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
        public bool Breakline { get; set; }
    }
}
