/*
 * A palette tool for reveals that holds low and high elevation offsets at the start and end.
 * Execute places the tool in the static ExecutingTool and then runs the reveal grading command.
 * UseReavelTool instead points ExecutingTool at a cached preset for imperial or metric units.
 * Setting SameAsStart to true copies the start offsets to the end, and ShowProperty hides the end
 * offsets while it stays true.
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
using Autodesk.Civil.Brirono.Command;
using NLog;
using Autodesk.AutoCAD;

namespace Autodesk.Civil.Brirono
{
    [Guid("7531530D-1032-4BAC-ABB4-357D46D6B92B")]
    [Tool("RevealTool", "IDB_TOOL1")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class RevealTool : BriroNoTool, IRevealTool, IBriroNoTool
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        public RevealTool() : base()
        {
            StartElevationOffsetLow = 0;
            StartElevationOffsetHigh = 0;
            EndElevationOffsetLow = 0;
            EndElevationOffsetHigh = 0;
        }
        [ComVisible(true)]
        [DispId(1)]
        [Display(ResourceType = typeof(Strings), Name = "REVEAL_START_ELEVATION_OFFSET_LOW")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double StartElevationOffsetLow { get; set; }

        [ComVisible(true)]
        [DispId(2)]
        [Display(ResourceType = typeof(Strings), Name = "REVEAL_START_ELEVATION_OFFSET_HIGH")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double StartElevationOffsetHigh { get; set; }

        private bool m_sameAsStart;

        [ComVisible(true)]
        [DispId(3)]
        [Display(ResourceType = typeof(Strings), Name = "REVEAL_SAME_AS_START")]
        public bool SameAsStart
        {
            get => m_sameAsStart;
            // The copy happens only when true is assigned, so later changes to the start offsets
            // are not mirrored. Assigning false leaves the end values as they are.
            set
            {
                m_sameAsStart = value;
                if (m_sameAsStart)
                {   
                    EndElevationOffsetLow = StartElevationOffsetLow;
                    EndElevationOffsetHigh = StartElevationOffsetHigh;
                }
            }
        }

        [ComVisible(true)]
        [DispId(4)]
        [Display(ResourceType = typeof(Strings), Name = "REVEAL_END_ELEVATION_OFFSET_LOW")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double EndElevationOffsetLow { get; set; }

        [ComVisible(true)]
        [DispId(5)]
        [Display(ResourceType = typeof(Strings), Name = "REVEAL_END_ELEVATION_OFFSET_HIGH")]
        [PropertyDataFormat(Type = PropertyFormatType.Length)]
        public double EndElevationOffsetHigh { get; set; }    

        /// <summary>
        /// Exceptions are logged, not rethrown, and ExecutingTool stays set to this tool even when
        /// the command fails.
        /// </summary>
        public override void Execute(int flag, uint window, uint point, uint keyState)
        {
            try
            {
                ExecutingTool = this;
                Autodesk.Civil.Brirono.Command.ToolPaletteCommand.ExecuteCommand("_AeccGradingOptReveal");
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        protected override String GetName()
        {
            return "Reveal";
        }

        /// <summary>
        /// Dispatch ids 4 and 5 are the end offsets; they are hidden (0) while SameAsStart is true
        /// and shown (1) otherwise, and every other id is left to the base class.
        /// </summary>
        public override void ShowProperty(int dispatchId, out int show)
        {
            if ((dispatchId == 4) || (dispatchId == 5))
            {
                show = SameAsStart ? 0 : 1;
            }
            else
            {
                base.ShowProperty(dispatchId, out show);
            }
        }

        /// <summary>
        /// A single static slot shared by all instances, so the most recent Execute or
        /// UseReavelTool call decides which tool it holds.
        /// </summary>
        public static RevealTool ExecutingTool { get; set; }

        private static RevealTool m_imperialRevealTool;
        private static RevealTool m_metricRevealTool;
        /// <summary>
        /// Each preset is built once on first use and reused afterwards. For example, imperial
        /// gives units "foot" with offsets 3.5 and 4, and metric gives "meter" with 1.1 and 1.2.
        /// </summary>
        public static void UseReavelTool(bool imperial)
        {
            if (imperial)
            {
                if (m_imperialRevealTool == null)
                {
                    m_imperialRevealTool = CreateRevealTool("foot", 3.5, 4);
                }
                ExecutingTool = m_imperialRevealTool;
            }
            else
            {
                if (m_metricRevealTool == null)
                {
                    m_metricRevealTool = CreateRevealTool("meter", 1.1, 1.2);
                }
                ExecutingTool = m_metricRevealTool;
            }
        }

        /// <summary>
        /// The initializer sets the start offsets before SameAsStart, so the setter copies them to
        /// the end; the end offsets are then assigned the same values explicitly.
        /// </summary>
        private static RevealTool CreateRevealTool(String units, double minDifference, double maxDifference)
        {
            return new RevealTool()
            {
                Units = units,
                StartElevationOffsetLow = minDifference,
                StartElevationOffsetHigh = maxDifference,
                SameAsStart = true,
                EndElevationOffsetLow = minDifference,
                EndElevationOffsetHigh = maxDifference,
            };
        }
    }
}
