/*
 * Palette tool for curbs with a width, a height and a reverse flag. Width and height carry the
 * Length format, so GfToolExecutor converts them when tool and drawing units differ.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Windows.ToolPalette;
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.InteropServices;

namespace Autodesk.Civil.Brirono
{
    [Guid("0C6D26D7-748B-4CD0-AC4E-EA3520293F6D")]
    [Tool("CurbTool", "IDB_TOOL1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class CurbTool : GradingElementTool, ICurbTool, IBriroNoTool
    {
        public CurbTool()
        {
            m_toolType = ToolType.Curb;
            // These values are in the tool's units. Applied from a metric tool to an imperial
            // drawing, 0.2 becomes about 0.656.
            Width = 0.200;
            Height = 0.200;
        }

        [ComVisible(true)]
        [DispId(1)]
        [Display(ResourceType = typeof(Strings), Name = "CURB_WIDTH")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double Width { get; set; }

        [ComVisible(true)]
        [DispId(2)]
        [Display(ResourceType = typeof(Strings), Name = "CURB_HEIGHT")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double Height { get; set; }

        /// <summary>
        /// The constructor never sets Reverse, so it starts false and, lacking a Length format, is
        /// copied as is.
        /// </summary>
        [ComVisible(true)]
        [DispId(3)]
        [Display(ResourceType = typeof(Strings), Name = "CURB_REVERSE")]
        public bool Reverse { get; set; }
    }
}
