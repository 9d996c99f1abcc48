/*
 * Checks reveals on building pads: adding them by menu, tool and command, refusals and clipping,
 * grip moves and deletion. Positions are stations along the 10 by 10 outline from (0,0): (10,0) is
 * 10, (10,10) is 20, (0,10) is 30, and the outline closes at 40. Stations reads a pad's Reveals
 * property and writes each reveal as "name:start>end", with "<" when stations run down.
 */
using System;
using System.Linq;
using Autodesk.Civil.Brirono;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GradingOptimization.Tests
{
    /// <summary>Jobs 5 and 6: adding reveals to building pads, and moving, selecting and deleting them.</summary>
    public class RevealTests
    {
        private const string Pads = "PLINE 0,0 10,0 10,10 0,10 C";

        private static string Stations(string handle) => string.Join(" ", JArray.Parse((string)Drawing.Prop(handle, ToolType.BuildingPad, "Reveals"))
            .Select(r => r["name"] + ":" + r["startStation"] + (r.Value<bool>("stationIncrease") ? ">" : "<") + r["endStation"]));

        [Fact]
        public void RevealsAreAddedByCommandToolAndContextMenu()
        {
            // Pad 17 gets 2,0 to 8,0 (stations 2 to 8) from the menu. Pad 18 gets 25,0 to 30,5
            // (stations 5 to 15) from the tool with offset 0.25. The command then adds 0,5 to 0,8
            // on pad 17, running down from 35 to 32. The last line sets the tool's offset back to
            // 0.
            HostScript.Run(Pads, "PLINE 20,0 30,0 30,10 20,10 C", "TOOL BuildingPadTool", "17 18",
                "MENU 17 Reveal/Add", "17", "2,0", "8,0",
                "TOOL RevealTool StartElevationOffsetLow=0.25", "TOOL RevealTool", "18", "25,0", "30,5",
                "AeccGradingOptReveal", "17", "0,5", "0,8", "TOOL RevealTool StartElevationOffsetLow=0");

            Assert.Equal("Reveal 1:2>8 Reveal 2:35<32", Stations("17"));
            Assert.Equal("Reveal 1:5>15", Stations("18"));
            JToken added = JArray.Parse((string)Drawing.Prop("17", ToolType.BuildingPad, "Reveals"))[0];
            Assert.Equal(new[] { 3.5, 4, 3.5, 4 }, new[] { "startElevationOffsetLow", "startElevationOffsetHigh", "endElevationOffsetLow", "endElevationOffsetHigh" }.Select(k => added.Value<double>(k)));
            Assert.Equal(0.25, JArray.Parse((string)Drawing.Prop("18", ToolType.BuildingPad, "Reveals"))[0].Value<double>("startElevationOffsetLow"));
        }

        /// <summary>A start inside a reveal and an end shorter than the minimum are refused and asked again;
        /// the other way round the outline (Reverse) is clipped at the reveal it meets.</summary>
        [Fact]
        public void OverlappingStartsAndShortRevealsAreRefusedAndEndsClipped()
        {
            // 10,5.5 is only half a unit past 10,5 and is refused, so 10,9 gives 15 to 19. The
            // start 5,0 lies inside reveal 1 and is refused, so 0,5 (station 35) is taken. R makes
            // stations run down, and the end at 5,0 is clipped at 19 where reveal 2 ends.
            string output = HostScript.Run(Pads, "TOOL BuildingPadTool", "17", "MENU 17 Reveal/Add", "17", "2,0", "8,0",
                "MENU 17 Reveal/Add", "17", "10,5", "10,5.5", "10,9",
                "MENU 17 Reveal/Add", "17", "5,0", "0,5", "R", "5,0");

            Assert.Contains(Strings.CANNOT_ADD_OVERLAPING_REVEALS, output);
            Assert.Contains(Strings.REVEAL_IS_TOO_SHORT, output);
            Assert.Equal("Reveal 1:2>8 Reveal 2:15>19 Reveal 3:35<19", Stations("17"));
            // The end jig highlights the pad's reveals where they lie: the first from (2,0) to (8,0).
            var highlight = Autodesk.AutoCAD.GraphicsInterface.CommonDraw.Last.Drawn.First(d => d.Kind == "Polyline").Points;
            Assert.Equal(new[] { 2.0, 0, 8, 0 }, new[] { highlight.First().X, highlight.First().Y, highlight.Last().X, highlight.Last().Y }.Select(v => Math.Round(v, 6)));
        }

        [Fact]
        public void RevealsAreMovedSelectedAndDeletedWithGripsMenusAndLisp()
        {
            // Pad 17 gets reveals at stations 2 to 8 and 12 to 18; pad 18 gets the same stations
            // along its own outline.
            HostScript.Run(Pads, "PLINE 20,0 30,0 30,10 20,10 C", "TOOL BuildingPadTool", "17 18",
                "MENU 17 Reveal/Add", "17", "2,0", "8,0", "MENU 17 Reveal/Add", "17", "10,2", "10,8",
                "MENU 18 Reveal/Add", "18", "22,0", "28,0", "MENU 18 Reveal/Add", "18", "30,2", "30,8");
            // The pads' own handles, which Lisp item ids of type 101 use in place of the polyline
            // handles.
            string pad17 = Drawing.PsetHandle("17", ToolType.BuildingPad), pad18 = Drawing.PsetHandle("18", ToolType.BuildingPad);

            // After the menu deletes Reveal 1 of pad 18, its remaining reveal is child 0, which
            // gf-remove-item then removes.
            string output = HostScript.RunInDrawing("GRIP 17 3 1,0", "GRIP 17 1", "(gf-selected-items)",
                "MENU 17 Reveal/Edit/Reveal 2", "(gf-selected-items)", "GRIP 17 4",
                "MENU 18 Reveal/Delete/Reveal 1", $"(gf-remove-item '(101 \"{pad18}\" 0))");

            // The two selection reads report child 0 and then child 1 of pad 17.
            Assert.Contains($"((101 \"{pad17}\" 0))", output);
            Assert.Contains($"((101 \"{pad17}\" 1))", output);
            Assert.Equal("Reveal 1:2>9", Stations("17"));
            Assert.Equal("", Stations("18"));
        }

        /// <summary>A dragged end stops at the next reveal; a drag that leaves the reveal too short is not kept.</summary>
        [Fact]
        public void GripMovesAreClippedAndTooShortMovesAreNotKept()
        {
            // The first drag stops at station 12 where reveal 2 begins; the second would leave a
            // reveal too short and is dropped, leaving 12 to 18.
            HostScript.Run(Pads, "TOOL BuildingPadTool", "17", "MENU 17 Reveal/Add", "17", "2,0", "8,0", "MENU 17 Reveal/Add", "17", "10,2", "10,8",
                "GRIP 17 3 2,5", "GRIP 17 2 9.95,1.95");
            Assert.Equal("Reveal 1:2>12 Reveal 2:12>18", Stations("17"));
        }
    }
}
