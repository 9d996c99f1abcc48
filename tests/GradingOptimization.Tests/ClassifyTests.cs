/*
 * Drives the plug-in through scripted host lines and checks how objects get a grading type, either
 * by the AeccGradingOptSetType command or by a palette tool, and which names, values and
 * priorities they end up with. Each HostScript.Run opens a fresh drawing, so the first object
 * drawn gets handle 17 and later ones count up in hex (18, 19, 1A). Palette tool values set by
 * lines such as "TOOL BuildingPadTool Elevation=On" outlive that drawing, so tests that change
 * them set them back before they end.
 */
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.Brirono;
using Xunit;

namespace GradingOptimization.Tests
{
    /// <summary>Jobs 3 and 4: classifying objects with the command and the tool palette's tools, and the tools' property grid.</summary>
    public class ClassifyTests
    {
        [Fact]
        public void CommandAndToolClickSetTheToolsValuesNamesAndPriorities()
        {
            string output = HostScript.Run("PLINE 0,0 10,0 10,10 0,10 C", "PLINE 20,0 30,0 30,10 20,10 C", "PLINE 40,0 50,0 50,10", "LINE 0,20 10,20",
                "AeccGradingOptSetType", "BuildingPad", "17", "",
                "TOOL ZoneTool", "17 18 19 1A",
                "TOOL GradingElementTool");

            Assert.Contains("1 object set as BuildingPadTool.", output);
            Assert.Contains("3 found", output); // the line is not offered to a zone tool; the open outline is dropped
            // The removal message must sit on the line just before the count, because
            // re-classifying 17 as a zone first removes its Building Pad. The newline is swapped
            // for the platform's so the check matches the editor's output.
            Assert.Contains("Building Pad removed.\n2 objects set as ZoneTool.".Replace("\n", System.Environment.NewLine), output);
            Assert.Contains(Strings.CANNOT_SET_UNCLASSIFIED, output);
            // Once 17 is a zone its Building Pad properties are gone, so reading them gives null.
            Assert.Null(Drawing.Prop("17", ToolType.BuildingPad, "Name"));
            // Zones are named and prioritised in click order: 17 is "Zone - 1" with priority -1
            // and 18 is "Zone - 2" with -2. SmoothSurface is expected to be on for a new zone.
            Assert.Equal(new object[] { "Zone - 1", -1, true }, new[] { Drawing.Prop("17", ToolType.Zone, "Name"), Drawing.Prop("17", ToolType.Zone, "Priority"), Drawing.Prop("17", ToolType.Zone, "SmoothSurface") });
            Assert.Equal(new object[] { "Zone - 2", -2 }, new[] { Drawing.Prop("18", ToolType.Zone, "Name"), Drawing.Prop("18", ToolType.Zone, "Priority") });
            // The open outline 19 gets no zone properties.
            Assert.Null(Drawing.Prop("19", ToolType.Zone, "Name"));
        }

        [Fact]
        public void PropertyGridShowsHidesAndEntersTheValuesTheToolApplies()
        {
            string output = HostScript.Run("PLINE 0,0 10,0 10,10 0,10 C",
                "TOOL BuildingPadTool ?", "TOOL BuildingPadTool Elevation=On", "TOOL BuildingPadTool DepthOfMaterial=0.75", "TOOL BuildingPadTool ?",
                "TOOL BuildingPadTool", "17", "TOOL BuildingPadTool Elevation=Off", "TOOL BuildingPadTool DepthOfMaterial=0.5",
                "TOOL PathwayTool ?", "TOOL RevealTool SameAsStart=True", "TOOL RevealTool ?", "TOOL RevealTool SameAsStart=False", "TOOL PondTool ?");

            // Splitting on the editor's "Command: " echo puts the output of scripted line n at
            // grids[n + 1], with the "17" answer counted as a line. So grids[2] is the first
            // BuildingPadTool grid, grids[5] the one after Elevation=On and a depth of 0.75,
            // grids[12] the Reveal grid with SameAsStart=True, and grids[14] the Pond grid.
            string[] grids = output.Split(new[] { "Command: " }, System.StringSplitOptions.None);
            // With Elevation off, as it starts, the grid hides the elevation bounds. Once
            // Elevation is turned on, grids[5] shows MinElevation, and the depth is printed with
            // its unit.
            Assert.DoesNotContain("MinElevation", grids[2]);
            Assert.Contains("Elevation \"Elevation\": False [On/Off]", grids[2]);
            Assert.Contains("MinElevation \"Minimum elevation\": 0", grids[5]);
            Assert.Contains("DepthOfMaterial \"Depth of material\": 0.75ft", grids[5]);
            // 17 keeps the values the tool had when it was applied. The later Elevation=Off and
            // depth 0.5 only set the tool back for later tests and do not reach 17.
            Assert.Equal(true, Drawing.Prop("17", ToolType.BuildingPad, "Elevation"));
            Assert.Equal(0.75, Drawing.Prop("17", ToolType.BuildingPad, "DepthOfMaterial"));
            Assert.Contains("MaxSlope \"Maximum slope\": 5.00%", output);
            // SameAsStart=True hides the end offsets, and the next scripted line turns it off
            // again.
            Assert.DoesNotContain("EndElevationOffsetLow", grids[12]);
            Assert.Contains("PondType \"Type\": 1 [Type dry/Type wet]", grids[14]);
        }

        /// <summary>Priorities count down per grading-limit kind and stay on re-classification;
        /// a bounded point takes its COGO point's elevation.</summary>
        [Fact]
        public void PrioritiesAndBoundedPointElevations()
        {
            HostScript.Run("PLINE 0,0 10,0 10,10 0,10 C", "PLINE 20,0 30,0 30,10 20,10 C", "PLINE 40,0 50,0 50,10 40,10 C", "POINT 1,2,5.5",
                "TOOL ZoneTool", "17 18", "TOOL ZoneTool GradingLimit=On", "TOOL ZoneTool", "19", "TOOL ZoneTool GradingLimit=Off",
                "TOOL ZoneTool", "18", "TOOL BoundedPointTool", "1B");

            // Priorities count down per kind. 17 and 18 get -1 and -2; 19, classified with
            // GradingLimit on, starts its own count at -1; applying ZoneTool to 18 again keeps its
            // -2.
            Assert.Equal(new object[] { -1, -2, -1 }, new[] { "17", "18", "19" }.Select(h => Drawing.Prop(h, ToolType.Zone, "Priority")));
            Assert.Equal(true, Drawing.Prop("19", ToolType.Zone, "GradingLimit"));
            // Both bounds of the bounded point 1B take the 5.5 elevation of the point drawn at
            // 1,2,5.5.
            Assert.Equal(new object[] { 5.5, 5.5 }, new[] { "LowerBound", "UpperBound" }.Select(p => Drawing.Prop("1B", ToolType.BoundedPoint, p)));
        }

        /// <summary>Lengths and volumes are converted when the tool's units differ from the drawing's.</summary>
        [Fact]
        public void LengthsAndVolumesAreConvertedBetweenToolAndDrawingUnits()
        {
            HostScript.Run("PLINE 0,0 10,0 10,10 0,10 C", "PLINE 20,0 30,0 30,10 20,10 C",
                "TOOL BuildingPadTool Units=meter", "TOOL BuildingPadTool", "17", "TOOL BuildingPadTool Units=foot",
                "TOOL PondTool Units=meter", "TOOL PondTool", "18", "TOOL PondTool Units=foot");
            // The tool's 0.5 m depth lands in the drawing in feet as 0.5 × 3.28084 ≈ 1.64042. The
            // pond's 1000 cubic metres become 1000 × 35.3147 = 35314.7 cubic feet. Both tools are
            // set back to foot afterwards.
            Assert.Equal(0.5 * 3.28084, (double)Drawing.Prop("17", ToolType.BuildingPad, "DepthOfMaterial"), 9);
            Assert.Equal(1000 * 35.3147, (double)Drawing.Prop("18", ToolType.Pond, "MinStorageVolume"), 6);

            // A fresh drawing starts again at handle 17. Its units are switched to metres before
            // the tool, now in feet, is applied, so the same 0.5 becomes 0.5 / 3.28084 ≈ 0.1524 in
            // the drawing.
            HostScript.Run("PLINE 0,0 10,0 10,10 0,10 C");
            Drawing.Doc.Database.Insunits = UnitsValue.Meters;
            HostScript.RunInDrawing("TOOL BuildingPadTool", "17");
            Assert.Equal(0.5 / 3.28084, (double)Drawing.Prop("17", ToolType.BuildingPad, "DepthOfMaterial"), 9);
        }
    }
}
