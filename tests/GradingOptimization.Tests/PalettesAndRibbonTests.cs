/*
 * Checks that the palette commands, Lisp docking calls and ribbon status flags stay in step as
 * palettes are shown, docked and hidden. It also checks that the plug-in's ribbon panel appears on
 * its tab and that a button there runs its command. The browser's palette set lives in a private
 * field, read by reflection to check its dock side.
 */
using Autodesk.Civil.AeccUiMgd;
using Autodesk.Civil.Brirono;
using System.Linq;
using System.Reflection;
using Xunit;

namespace GradingOptimization.Tests
{
    public class PalettesAndRibbonTests
    {
        /// <summary>
        /// The shared status object whose flags drive the ribbon buttons.
        /// </summary>
        private static GradingOptimizationRibbonStatus Ribbon => GradingOptimizationRibbonStatus.CurrentData;

        [Fact]
        public void PalettesShowAndHideWithTheRibbonButtonsFollowing()
        {
            string output = HostScript.Run("AeccGFShowPalettes", "(gf-ui-visible \"object_browser\")", "(gf-dock-ui \"object_browser\" nil)",
                "(gf-dock-ui \"property_panel\" nil)", "(gf-dock-ui \"help_center\" T)");
            // Keeps only the T and nil result lines of the transcript, in the order the four calls
            // answered.
            Assert.Equal("T T T nil", string.Join(" ", output.Replace("\r", "").Split('\n').Where(l => l == "T" || l == "nil")));
            var browser = (Autodesk.AutoCAD.Windows.PaletteSet)typeof(PaletteSetUI).GetField("pset", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ObjectBrowser.Instance());
            Assert.Equal(Autodesk.AutoCAD.Windows.DockSides.Right, browser.Dock); // docked first to the left, then to the right
            Assert.True(OptToolPalette.Visible);
            Assert.True(Ribbon.IsGOObjectBrowserActive && Ribbon.IsGOToolPaletteActive && Ribbon.IsGOPalettesVisible);

            // Only the tool palette's flag drops; the palettes-visible flag stays set.
            HostScript.RunInDrawing("AeccGradingOptPaletteOff");
            Assert.False(Ribbon.IsGOToolPaletteActive);
            Assert.True(Ribbon.IsGOPalettesVisible);
            HostScript.RunInDrawing("AeccGFHidePalettes");
            Assert.False(ObjectBrowser.Instance().Visible);
            Assert.False(Ribbon.IsGOObjectBrowserActive || Ribbon.IsGOPalettesVisible);

            HostScript.RunInDrawing("AeccGradingOptPalette");
            Assert.True(OptToolPalette.Visible && Ribbon.IsGOToolPaletteActive && Ribbon.IsGOPalettesVisible);
            Ribbon.RequestStatusChange("IsGOObjectBrowserActive", true); // the ribbon button clicked
            Assert.True(ObjectBrowser.Instance().Visible && Ribbon.IsGOObjectBrowserActive);
            HostScript.RunInDrawing("AeccGFHidePalettes");
            Assert.False(OptToolPalette.Visible || ObjectBrowser.Instance().Visible || Ribbon.IsGOPalettesVisible);
        }
    
        [Fact]
        public void RibbonPanelComesWithItsTabAndItsButtonRunsTheCommand()
        {
            // The browser is hidden first, so the button press is what shows it again.
            HostScript.Run("AeccGFObjectBrowserOff");
            var tabs = Autodesk.AutoCAD.Ribbon.RibbonServices.RibbonPaletteSet.RibbonControl.Tabs;
            var analyze = tabs.First(t => t.Id == "ID_Civil3DAnalyze");
            analyze.IsActive = true;
            var buttons = analyze.FindPanel("ID_Addins_BrironoPanel").Source.Items.OfType<Autodesk.Windows.RibbonButton>().ToList();
            // The panel holds five buttons, and index 2 is used as the Object Browser button.
            Assert.Equal(5, buttons.Count);
            buttons[2].CommandHandler.Execute(buttons[2]); // the Object Browser button
            HostScript.RunInDrawing("");
            Assert.True(ObjectBrowser.Instance().Visible);
            // The Manage tab is made active again at the end.
            tabs.First(t => t.Id == "ID_Civil3DManage").IsActive = true;
        }
    }
}
