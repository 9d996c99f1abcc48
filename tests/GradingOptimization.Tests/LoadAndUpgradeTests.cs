/*
 * Checks what loading and quitting the plug-in add to and take from the host, and how a drawing's
 * stored grading version is upgraded or flagged. Drawing.Reload quits the host and loads the
 * plug-in again on the same drawing, which is when old grading data is upgraded. The theory
 * instead raises the host's DocumentCreated event by reflection. Message boxes shown along the way
 * are closed and handed back as text.
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.Brirono;
using Autodesk.Civil.Brirono.Data;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GradingOptimization.Tests
{
    /// <summary>Jobs 1 and 2: loading the plug-in, quitting, and upgrading a drawing's grading data.</summary>
    public class LoadAndUpgradeTests
    {
        [Fact]
        public void LoadRegistersMenusOverrulesAndPalettesAndQuitRemovesThem()
        {
            string loaded = HostScript.Run("PLINE 0,0 10,0 10,10 0,10 C", "LINE 0,20 10,20",
                "TOOL BuildingPadTool", "17", "TOOL CurbTool", "18", "MENU 17 ?", "GRIP 18");
            Assert.Contains("Menu: Reveal | Remove Building Pad", loaded);
            Assert.Contains("0: ShadeGripData", loaded);
            Assert.NotNull(ObjectBrowser.Instance());

            string quit = HostScript.RunInDrawing("QUIT", "MENU 17 ?", "GRIP 18");
            // After QUIT the pad's menu is empty and the curb's grips are gone; reloading the
            // plug-in brings the grips back.
            Assert.Contains("Command: MENU 17 ?\r\nMenu: \r\n".Replace("\r\n", System.Environment.NewLine), quit);
            Assert.DoesNotContain("ShadeGripData", quit);
            Drawing.Reload();
            Assert.Contains("0: ShadeGripData", HostScript.RunInDrawing("GRIP 18"));
        }

        [Fact]
        public void OldDrawingIsUpgradedWhenThePluginLoads()
        {
            HostScript.Run("PLINE 0,0 10,0 10,10 0,10 C", "PLINE 20,0 30,0 30,10 20,10 C", "TOOL ZoneTool", "17 18");
            Drawing.Write((db, t) =>
            {
                GfModelData.SetModelVersion(db, t, SemVersion.FromString("1.0.0-1"));
                // Both zones are given the same priority 2, and 17 a name padded with spaces, as
                // data written under version 1.0.0-1.
                foreach (string h in new[] { "17", "18" })
                    GfElementProperties.Set(t, ToolType.Zone, t.GetObject(Drawing.Id(h), OpenMode.ForRead), PropNames.Priority, 2);
                GfElementProperties.Set(t, ToolType.Zone, t.GetObject(Drawing.Id("17"), OpenMode.ForRead), "Name", " Old zone  ");
            });

            string output = Drawing.Reload();

            Assert.DoesNotContain("MessageBox", output);
            Assert.Equal("2.0.1", Drawing.Version());
            // The upgrade makes the duplicate priorities distinct, 1 and 2; the sort leaves open
            // which zone gets which.
            Assert.Equal(new object[] { 1, 2 }, new[] { "17", "18" }.Select(h => Drawing.Prop(h, ToolType.Zone, PropNames.Priority)).OrderBy(p => p));
            Assert.Equal("Old zone", Drawing.Prop("17", ToolType.Zone, "Name"));
        }

        /// <summary>Upgrade statuses: current (silent), newer in the same major (told, still usable),
        /// newer major (told, flagged: gated commands, and menus refuse).</summary>
        [Theory]
        [InlineData("2.0.1", null, false)]
        [InlineData("2.0.2", "COMPATIBLE_NEW_VERSION", false)]
        [InlineData("3.0.0", "INCOMPATIBLE_VERSION", true)]
        public void DrawingVersionDecidesWhatTheUserIsToldAndWhetherCommandsRun(string version, string message, bool refused)
        {
            HostScript.Run("PLINE 0,0 10,0 10,10 0,10 C", "TOOL BuildingPadTool", "17");
            Drawing.Write((db, t) => GfModelData.SetModelVersion(db, t, SemVersion.FromString(version)));

            // The host opens the drawing: DocumentCreated.
            const BindingFlags any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            // The DocumentCreated delegate is read from its field and its args are built through
            // their non-public constructor, so the handler runs as if the host had just opened the
            // drawing.
            var created = (DocumentCollectionEventHandler)typeof(DocumentCollection).GetField("DocumentCreated", any).GetValue(AcApp.DocumentManager);
            var args = (DocumentCollectionEventArgs)Activator.CreateInstance(typeof(DocumentCollectionEventArgs), any, null, new object[] { Drawing.Doc }, null);
            var boxes = Drawing.CloseMessageBoxes(() => created(AcApp.DocumentManager, args));
            string output = HostScript.RunInDrawing("MENU 17 ?", "AeccGradingOptSetType", "BuildingPad", "17", "");

            // The current version shows no box. Each other version shows exactly one, holding the
            // Strings message named in the data, which is looked up by its property name.
            if (message == null)
                Assert.Empty(boxes);
            else
                Assert.Contains(typeof(Strings).GetProperty(message).GetValue(null).ToString(), Assert.Single(boxes));
            // With a newer major version, the commands print INCOMPATIBLE_VERSION and neither
            // classify 17 nor list its menu; the other two versions work as usual.
            Assert.Equal(refused, output.Contains(Strings.INCOMPATIBLE_VERSION));
            Assert.Equal(!refused, output.Contains("1 object set as BuildingPadTool"));
            Assert.Equal(!refused, output.Contains("Menu: Reveal | Remove Building Pad"));
        }
    }
}
