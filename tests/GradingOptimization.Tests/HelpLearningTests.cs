/*
 * Follows the help centre's sample links. Opening a sample shows the help centre, sets the
 * ribbon's help-centre flag and opens that drawing under samples in the working directory. Opening
 * a sample that is already open makes it active again, and an unknown file leaves the active
 * drawing unchanged. AeccGFHelpLearningOff hides the centre and clears the flag.
 */
using System.IO;
using Autodesk.Civil.AeccUiMgd;
using Autodesk.Civil.Brirono.UI;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GradingOptimization.Tests
{
    public class HelpLearningTests
    {
        [Fact]
        public void HelpLearningOpensOrActivatesTheSampleDrawings()
        {
            string Open(string file) => Pages.Js("openSampleFile", "help_center", "\"" + file + "\"");
            HostScript.Run("AeccGFHelpLearning", Open("GradingOptimization_Imperial.dwg"));
            Assert.True(HelpCenterUI.Instance().Visible);
            Assert.True(GradingOptimizationRibbonStatus.CurrentData.IsGOHelpCenterActive);
            var imperial = AcApp.DocumentManager.MdiActiveDocument;
            // Cutting off the working directory's full path plus one separator leaves the
            // drawing's path relative to that directory.
            Assert.Equal(Path.Combine("samples", "Imperial", "GradingOptimization_Imperial.dwg"),
                Path.GetFullPath(imperial.Database.Filename).Substring(Path.GetFullPath(".").Length + 1));

            HostScript.RunInDrawing(Open("GradingOptimization_Metric.dwg"));
            Assert.EndsWith("GradingOptimization_Metric.dwg", AcApp.DocumentManager.MdiActiveDocument.Database.Filename);
            HostScript.RunInDrawing(Open("GradingOptimization_Imperial.dwg"), Open("NoSuchSample.dwg"), "AeccGFHelpLearningOff");
            Assert.Same(imperial, AcApp.DocumentManager.MdiActiveDocument);
            Assert.False(HelpCenterUI.Instance().Visible);
            Assert.False(GradingOptimizationRibbonStatus.CurrentData.IsGOHelpCenterActive);
        }
    }
}
