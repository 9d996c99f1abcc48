/*
 * Palette tool for building pads, holding an optional elevation range, a material depth, grading
 * and drainage toggles and a reveals string. ShowProperty hides the minimum and maximum elevation
 * entries unless the Elevation toggle is on. GfToolExecutor.Create copies every declared property,
 * including the COM-hidden Reveals, into the values written to each picked object.
 */
using System;
using System.Runtime.InteropServices;
using ACAD = Autodesk.AutoCAD;
using AEC = Autodesk.Aec;
using aAPP = Autodesk.AutoCAD.ApplicationServices.Application;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using AED = Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using System.Windows.Forms;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using PDDB = Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Aec.PropertyData.DatabaseServices;
using SysSerializationInfo = System.Runtime.Serialization.SerializationInfo;
using SysSerializationException = System.Runtime.Serialization.SerializationException;
using Autodesk.AutoCAD.Windows.ToolPalette;
using System.ComponentModel.DataAnnotations;

namespace Autodesk.Civil.Brirono
{
    [Guid("2D7F386C-DBB1-42B5-90D8-77ECEFF6D8E3")]
    [Tool("BuildingPadTool", "IDB_TOOL1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class BuildingPadTool : GradingElementTool, IBuildingPadTool, IBriroNoTool    
    {
        public BuildingPadTool()
        {
            m_toolType = ToolType.BuildingPad;
            Elevation = false;
            MinElevation = 0;
            // The range defaults to 0 to 999, but stays hidden while Elevation is false.
            MaxElevation = 999;
            LevelGradingWithPad = true;
            // This is a Length property, so GfToolExecutor converts it when drawing and tool units
            // differ. For example, 0.5 from a metric tool becomes about 1.64 in an imperial
            // drawing.
            DepthOfMaterial = 0.500;
            DrainAway = false;
            // Reveals starts as the text "[]" and has a private setter, so only this class can
            // assign it.
            Reveals = "[]";
        }

        [ComVisible(true)]
        [DispId(1)]
        [Display(ResourceType = typeof(Strings), Name = "BUILDING_PAD_ELEVATION")]
        [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
        public bool Elevation { get; set; }

        [ComVisible(true)]
        [DispId(2)]
        [Display(ResourceType = typeof(Strings), Name = "BUILDING_PAD_MIN_ELEVATION")]
        public double MinElevation { get; set; }

        [ComVisible(true)]
        [DispId(3)]
        [Display(ResourceType = typeof(Strings), Name = "BUILDING_PAD_MAX_ELEVATION")]
        public double MaxElevation { get; set; }

        [ComVisible(true)]
        [DispId(4)]
        [Display(ResourceType = typeof(Strings), Name = "BUILDING_PAD_LEVEL_GRADING_WITH_PAD")]
        [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
        public bool LevelGradingWithPad { get; set; }

        [ComVisible(true)]
        [DispId(5)]
        [Display(ResourceType = typeof(Strings), Name = "BUILDING_PAD_DEPTH_OF_MATERIAL")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double DepthOfMaterial { get; set; }

        /// <summary>
        /// It is hidden from COM but is still a declared property, so GfToolExecutor.Create still
        /// reads it.
        /// </summary>
        [ComVisible(false)]
        [DispId(6)]
        [Display(ResourceType = typeof(Strings), Name = "BUILDING_PAD_REVEALS")]
        public string Reveals { get; private set; }

        /// <summary>
        /// Dispatch ids 2 and 3 are MinElevation and MaxElevation. They are shown only while
        /// Elevation is true (Convert gives 1) and hidden when it is false (0), and every other id
        /// falls through to the base class.
        /// </summary>
        public override void ShowProperty(int dispatchId, out int show)
        {
            if(dispatchId == 2 || dispatchId == 3)
            {
                show = Convert.ToInt32(Elevation);
                return;
            }

            base.ShowProperty(dispatchId, out show);
        }

        [ComVisible(true)]
        [DispId(7)]
        [Display(ResourceType = typeof(Strings), Name = "BUILDING_PAD_DRAIN_AWAY")]
        [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
        public bool DrainAway { get; set; }
    }
}
