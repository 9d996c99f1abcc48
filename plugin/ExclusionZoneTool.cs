/*
 * Palette tool for exclusion zones. It declares no properties of its own, so GfToolExecutor.Create
 * collects no tool-specific values from it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows.ToolPalette;
using System;
using System.Runtime.InteropServices;

namespace Autodesk.Civil.Brirono
{
    [Guid("7953AEA9-1B3B-4941-BB42-4D545DEB583A")]
    [Tool("ExclusionZoneTool", "IDB_TOOL1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class ExclusionZoneTool : GradingElementTool
    {
        public ExclusionZoneTool()
        {
            m_toolType = ToolType.ExclusionZone;
        }
    }
}
