/*
 * Shared base for grading palette tools: each subclass sets m_toolType in its constructor, and
 * Execute uses that type to record a waypoint, create a GfToolExecutor from this tool and start
 * the grading command. The executor is held in one static field shared by all instances; Executor
 * reads it and ResetExecutor clears it. GetAppliedClasses maps a tool type to the drawing object
 * classes it accepts, and GetPropertyValue reads a setting by reflection so that subclasses can
 * override it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;

using NLog;

using Autodesk.AutoCAD.Windows.ToolPalette;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;

using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Internal;
using Autodesk.Civil.Brirono.Command;


namespace Autodesk.Civil.Brirono
{
    [ToolAttribute("GradingElementTool", "IDB_TOOL1")]
    [Guid("48082DBF-6939-42C8-96BC-744C20F741D6")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class GradingElementTool : BriroNoTool
    {
        /// <summary>
        /// Set by each subclass constructor; Execute refuses ToolType.Unclassified.
        /// </summary>
        protected ToolType m_toolType;
        
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public GradingElementTool()
        {}
               
        public ToolType ToolType { get { return m_toolType; } }

        protected override string GetName()
        {
            return m_toolType.GetGlobName();
        }

        public override void Execute(int flag, uint window, uint point, uint keyState)
        {
            try
            {
                // An unclassified tool only prints a message on the active document's command
                // line, and only when a document is open.
                if (m_toolType != ToolType.Unclassified)
                {
                    AdpWaypoint waypoint = new AdpWaypoint("CIV3D.GFToolPalette");
                    waypoint.addAttribute("Civil.GFToolPalette.Tool", m_toolType.GetGlobName(), true);
                    IAcadToolProperties toolProperties = GetToolProperties() as IAcadToolProperties;
                    waypoint.addAttribute("CIV3D.GFToolPalette.ToolName", toolProperties.Name, true);
                    waypoint.addAttribute("CIV3D.GFPlugin.Version", GfCivilPlugin.GetVersion(), true);
                    waypoint.reached();

                    // The executor is stored in the static field before the command is issued, and
                    // each Execute replaces any earlier executor, no matter which tool instance
                    // created it.
                    m_executor = GfToolExecutor.Create(this);
                    ToolPaletteCommand.ExecuteCommand("_AECCGRADINGOPTSETTYPE");
                }
                else
                {
                    Document document = Application.DocumentManager.MdiActiveDocument;
                    if (document != null)
                    {
                        document.Editor.WriteMessage(Strings.CANNOT_SET_UNCLASSIFIED + "\n");
                    }
                }
            }
            catch (System.Exception e)
            {
                // Every exception is logged and not rethrown, so Execute never throws back to the
                // palette.
                Logger.Error(e);
            }
        }

        public static IList<RXClass> GetAppliedClasses(ToolType toolType)
        {
            IList<RXClass> appliedClasses = new List<RXClass>();

            // Point tools accept only DBPoint and CogoPoint objects.
            if (toolType == ToolType.LowPoint || toolType == ToolType.BoundedPoint)
            {
                appliedClasses.Add(RXObject.GetClass(typeof(DBPoint)));
                appliedClasses.Add(RXObject.GetClass(typeof(CogoPoint)));
            }
            else
            {
                // Zone, BuildingPad, Pond and ExclusionZone skip Line and take only the
                // polyline-like classes below, plus Hatch and Parcel.
                switch (toolType)
                {
                    case ToolType.Zone:
                    case ToolType.BuildingPad:
                    case ToolType.Pond:
                    case ToolType.ExclusionZone:
                        {
                            break;
                        }
                    default:
                        {
                            appliedClasses.Add(RXObject.GetClass(typeof(Line)));
                            break;
                        }
                }

                appliedClasses.Add(RXObject.GetClass(typeof(Polyline)));
                appliedClasses.Add(RXObject.GetClass(typeof(Polyline2d)));
                appliedClasses.Add(RXObject.GetClass(typeof(Polyline3d)));
                appliedClasses.Add(RXObject.GetClass(typeof(FeatureLine)));

                // Example: Pond yields Polyline, Polyline2d, Polyline3d, FeatureLine, Hatch and
                // Parcel; Curb yields those six plus Line; Pathway yields Line and the four
                // polyline-like classes.
                if (toolType == ToolType.Zone || toolType == ToolType.Curb || toolType == ToolType.BuildingPad || toolType == ToolType.Pond
                    || toolType == ToolType.ExclusionZone || toolType == ToolType.RetainingWall)
                {
                    appliedClasses.Add(RXObject.GetClass(typeof(Hatch)));
                    appliedClasses.Add(RXObject.GetClass(typeof(Parcel)));
                }
            }

            return appliedClasses;
        }

        public static GfToolExecutor Executor()
        {
            return m_executor;
        }

        public static void ResetExecutor()
        {
            m_executor = null;
        }

        /// <summary>
        /// Returns the raw value; PondTool overrides this to return its pond type's name instead of
        /// the int.
        /// </summary>
        public virtual object GetPropertyValue(PropertyInfo info)
        {
            return info.GetValue(this);
        }

        /// <summary>
        /// Static, so all tool instances share one executor; it is null until Execute runs and
        /// again after ResetExecutor.
        /// </summary>
        protected static GfToolExecutor m_executor = null;
    }
}
