/*
 * Settings for the pathway tool: the constructor sets defaults for maximum slope and, for each
 * side, an on/off toggle, width, cross slope and color, plus fixed profile values. The base tool's
 * reflection maps these DispIds to names and formats, and ShowProperty here hides a side's width
 * and cross slope when that side is off. The K values and the minimum PVI distance switch between
 * imperial and metric numbers through IsImperial.
 */
using System;
using System.Runtime.InteropServices;

using Autodesk.AutoCAD.Windows.ToolPalette;

using ComVisibleAttribute = System.Runtime.InteropServices.ComVisibleAttribute;
using System.ComponentModel.DataAnnotations;

namespace Autodesk.Civil.Brirono
{
    [ToolAttribute("PathwayTool", "IDB_TOOL1")]
    [Guid("F2B176C1-C15A-49A5-A7D2-F9851D3D9E5A")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class PathwayTool : GradingElementTool, IPathwayTool
    {
        public PathwayTool()
        {
            m_toolType = ToolType.Pathway;

            MaxSlope = 5;
            LeftSide = true;
            LeftWidth = 3;
            LeftCrossSlope = 2;
            // Colors are stored as encoded ints and have no PropertyDataFormat, so they get no
            // custom display.
            LeftColor = Color.encodeColor(153, 0, 255);
            RightSide = true;
            RightWidth = 3;
            RightCrossSlope = 2;
            RightColor = Color.encodeColor( 0, 255, 204 );
            // ProfileOptimization, PVIFrequency and Curbs have private setters, so these
            // constructor values are the only ones ever assigned.
            ProfileOptimization = false;
            PVIFrequency = 0.5;
            Curbs = "[]";
        }

        /// <summary>
        /// Under an English culture, GetDisplayString shows the default 5 as "5.00" followed by the
        /// percentage text.
        /// </summary>
        [DispId(1)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "PATHWAY_MAX_SLOPE")]
        [PropertyDataFormat(Type = PropertyFormatType.Percentage)]
        public double MaxSlope { get; set; }

        [DispId(2)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "PATHWAY_LEFT_SIDE")]
        [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
        public bool LeftSide { get; set; }

        /// <summary>
        /// Length format, so the unit suffix follows the Units setting.
        /// </summary>
        [DispId(3)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "PATHWAY_LEFT_WIDTH")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double LeftWidth { get; set; }

        [DispId(4)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "PATHWAY_LEFT_CROSS_SLOPE")]
        [PropertyDataFormat(Type = PropertyFormatType.Percentage)]
        public double LeftCrossSlope { get; set; }

        [DispId(5)]
        [ComVisible(false)]
        [Display(ResourceType = typeof(Strings), Name = "PATHWAY_LEFT_COLOR")]
        public int LeftColor { get; set; }

        [DispId(6)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "PATHWAY_RIGHT_SIDE")]
        [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
        public bool RightSide { get; set; }

        [DispId(7)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "PATHWAY_RIGHT_WIDTH")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double RightWidth { get; set; }

        [DispId(8)]
        [ComVisible(true)]
        [Display(ResourceType = typeof(Strings), Name = "PATHWAY_RIGHT_CROSS_SLOPE")]
        [PropertyDataFormat(Type = PropertyFormatType.Percentage)]
        public double RightCrossSlope { get; set; }

        [DispId(9)]
        [ComVisible(false)]
        [Display(ResourceType = typeof(Strings), Name = "PATHWAY_RIGHT_COLOR")]
        public int RightColor { get; set; }

        // This property is not assigned
        [DispId(10)]
        [ComVisible(false)]
        [Display(ResourceType = typeof(Strings), Name = "PATHWAY_SYMMETRIC_CHANGE")]
        [PropertyDataFormat(Type = PropertyFormatType.Toggle)]
        public bool SymmetricChange
        {
            // True only when both widths and both cross slopes agree within
            // GfGeTolerance.ElevationPoint; the defaults (3 and 3, 2 and 2) give true.
            get
            {
                return IsEqual(LeftWidth, RightWidth) && IsEqual(LeftCrossSlope, RightCrossSlope);
            }
        }

        [DispId(12)]
        [ComVisible(false)]
        public bool ProfileOptimization { get; private set; }

        // K value
        [DispId(13)]
        [ComVisible(false)]
        public double KValueForCrestCurves
        {
            get
            {
                // This getter and the next two return their first number when Units is imperial
                // and their second number otherwise; none has a format attribute, so no unit text
                // is shown.
                return IsImperial() ? 7 : 2;
            }
        }

        [DispId(14)]
        [ComVisible(false)]
        public double KValueForSagCurves
        {
            get
            {
                return IsImperial() ? 17 : 6;
            }
        }

        [DispId(15)]
        [ComVisible(false)]
        public double MinPVIDistance
        {
            get
            {
                return IsImperial() ? 20 : 6;
            }
        }

        [DispId(16)]
        [ComVisible(false)]
        public double PVIFrequency { get; private set; }

        [DispId(11)]
        [ComVisible(false)]
        [Display(ResourceType = typeof(Strings), Name = "PATHWAY_CURBS")]
        public string Curbs { get; private set; }

        public override void ShowProperty(int dispatchId, out int show)
        {
            // Ids 3 and 4 are LeftWidth and LeftCrossSlope, and ids 7 and 8 are RightWidth and
            // RightCrossSlope; Convert.ToInt32 turns the side toggle into 1 (shown) or 0 (hidden).
            if (dispatchId == 3 || dispatchId == 4)
            {
                // left depends on LeftSide
                show = Convert.ToInt32(this.LeftSide);
            }
            else if (dispatchId == 7 || dispatchId == 8)
            {
                // right depends on RightSide
                show = Convert.ToInt32(this.RightSide);
            }
            else
            {
                // Every other id, including the colors and the side toggles, uses the base rule,
                // which hides only id 100.
                base.ShowProperty(dispatchId, out show);
            }
        }

        private bool IsEqual( double l, double r) {
            // Compares by absolute difference, so the order of the two arguments does not change
            // the result.
            return Math.Abs(l - r) <= GfGeTolerance.ElevationPoint;
        }
    }
}
