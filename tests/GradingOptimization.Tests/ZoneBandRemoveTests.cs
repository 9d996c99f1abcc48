using System;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.Brirono;
using Xunit;

namespace GradingOptimization.Tests
{
    /// <summary>Jobs 7, 8 and 9: a zone's inclination direction, the side bands of curbs, retaining walls and
    /// pathways, and removing the classification.</summary>
    public class ZoneBandRemoveTests
    {
        [Fact]
        public void InclinationDirectionIsSetOnZonesWithMinimumInclinationOnly()
        {
            string output = HostScript.Run("PLINE 0,0 10,0 10,10 0,10 C", "PLINE 20,0 30,0 30,10 20,10 C", "PLINE 40,0 50,0 50,10 40,10 C",
                "TOOL ZoneTool MinimumZoneInclination=On", "TOOL ZoneTool", "17 18", "TOOL ZoneTool MinimumZoneInclination=Off", "TOOL ZoneTool", "19",
                "AeccGradingOptInclinationDirection", "17", "5,5", "10,10",
                "AeccGradingOptInclinationDirection", "18", "0,0", "-1,0",
                "AeccGradingOptInclinationDirection", "19", "(gf-items)");

            Assert.Equal(45.0, Drawing.Prop("17", ToolType.Zone, "InclinationDirection"));
            Assert.Equal(180.0, Drawing.Prop("18", ToolType.Zone, "InclinationDirection"));
            Assert.Equal(2.0, Drawing.Prop("19", ToolType.Zone, "InclinationDirection"));
            Assert.Contains("Select a zone to set its inclination direction: 19" + Environment.NewLine + "1 found" + Environment.NewLine + "Command: (gf-items)", output);
        }

        [Fact]
        public void CurbRetainingWallAndPathwayDrawTheirSideBands()
        {
            string output = HostScript.Run("LINE 0,20 10,20", "LINE 0,30 10,30", "PLINE 0,40 10,40 10,50",
                "TOOL PathwayTool", "17", "TOOL CurbTool", "18", "TOOL RetainingWallTool", "19", "GRIP 17", "GRIP 18", "GRIP 19");

            // Pathway: the shade's grip at its centre, the left band (left colour) left of the line, the right band right of it, each beside the shade.
            Assert.Contains("0: ShadeGripData (5.0 20.0 0.0)", output);
            Assert.Contains("   band (0.0 21.6 0.0)..(10.0 21.6 0.0) color 153,0,255 Alpha 255" + Environment.NewLine
                + "   band (0.0 18.4 0.0)..(10.0 18.4 0.0) color 0,255,204 Alpha 255", output);
            // Curb and retaining wall: one half-transparent band on one side, in the object's colour.
            Assert.Contains("   band (0.0 30.45 0.0)..(10.0 30.45 0.0) color 255,255,255 Alpha 128", output);
            Assert.Contains("   band (0.0 40.45 0.0)..(9.55 50.0 0.0) color 255,255,255 Alpha 128", output);
        }

        /// <summary>Reverse puts a curb's band on the other side; a pathway side that is off draws no band,
        /// and a side's width sets how far its band reaches.</summary>
        [Fact]
        public void BandsFollowReverseSidesAndWidths()
        {
            string output = HostScript.Run("LINE 0,20 10,20", "LINE 0,30 10,30",
                "TOOL CurbTool Reverse=True", "TOOL CurbTool", "17", "TOOL CurbTool Reverse=False",
                "TOOL PathwayTool LeftSide=Off", "TOOL PathwayTool RightWidth=5", "TOOL PathwayTool", "18",
                "TOOL PathwayTool LeftSide=On", "TOOL PathwayTool RightWidth=3", "GRIP 17", "GRIP 18");

            Assert.Contains("   band (0.0 19.55 0.0)..(10.0 19.55 0.0) color 255,255,255 Alpha 128", output);
            Assert.Contains("   band (0.0 27.4 0.0)..(10.0 27.4 0.0) color 0,255,204 Alpha 255" + Environment.NewLine + "1: EntityGripData", output);
        }

        [Fact]
        public void ClassificationIsRemovedWithTheContextMenuAndLisp()
        {
            HostScript.Run("PLINE 0,0 10,0 10,10 0,10 C", "PLINE 20,0 30,0 30,10 20,10 C", "PLINE 40,0 50,0 50,10 40,10 C", "PLINE 60,0 70,0 70,10 60,10 C",
                "TOOL ZoneTool", "17 18 19 1A");
            string zone19 = Drawing.PsetHandle("19", ToolType.Zone), zone1A = Drawing.PsetHandle("1A", ToolType.Zone);
            // A second grading set attached by hand: the menu still offers to remove one.
            Drawing.Write((db, t) => PropertyDataServices.AddPropertySet(t.GetObject(Drawing.Id("18"), OpenMode.ForWrite),
                GfElementPropertySetDef.GetOrCreatePropertySetDefinition(db, t, ToolType.BuildingPad)));

            string output = HostScript.RunInDrawing("MENU 18 ?", "MENU 17 Remove Zone", "MENU 18 Remove Building Pad", "MENU 18 Remove Zone",
                $"(gf-remove-item '((5 \"{zone19}\" -1) (5 \"{zone1A}\" -1)))", "MENU 17 ?");

            foreach (string h in new[] { "17", "18", "19", "1A" })
                Assert.Null(Drawing.Prop(h, ToolType.Zone, "Name"));
            Assert.Contains("Command: MENU 18 ?" + Environment.NewLine + "Menu: Reveal | Remove Building Pad" + Environment.NewLine, output);
            Assert.Contains("Command: MENU 17 ?" + Environment.NewLine + "Menu: " + Environment.NewLine, output);
        }
    }
}
