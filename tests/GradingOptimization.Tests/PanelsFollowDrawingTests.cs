/*
 * Checks that the object browser keeps up with the drawing. Its last elementRefreshed message and
 * the (gf-items) list should follow a rename, an erase and its undo, a new drawing, and a return
 * to the first drawing on close. A second test checks that saving renumbers zone priorities to
 * positive values.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GradingOptimization.Tests
{
    public class PanelsFollowDrawingTests
    {
        /// <summary>
        /// Flattens the ids of every category in one refresh message.
        /// </summary>
        private static string[] Ids(JToken categories) => categories.SelectMany(c => c["items"]).Select(i => (string)i["id"]).ToArray();

        [Fact]
        public void PanelsFollowObjectsAddedChangedErasedUndoneAndTheActiveDrawing()
        {
            Pages.Clear();
            string[] items = Pages.Items(HostScript.Run(Pages.PadsAndZone.Concat(new[] { "AeccGFObjectBrowser" }).ToArray()));
            string pad = Pages.Handle(items[0]);
            HostScript.RunInDrawing("(gf-set-property '(" + items[0] + ") \"name\" \"Renamed\")");
            Assert.Equal("Renamed", (string)Pages.Sent("elementRefreshed").Last().SelectMany(c => c["items"]).First(i => (string)i["id"] == pad)["name"]);

            // Handle 17 is the first pad, so its id leaves the refreshed list and comes back after
            // UNDO.
            HostScript.RunInDrawing("ERASE 17");
            Assert.DoesNotContain(pad, Ids(Pages.Sent("elementRefreshed").Last()));
            string output = HostScript.RunInDrawing("UNDO", "(gf-items)");
            Assert.Contains(pad, Ids(Pages.Sent("elementRefreshed").Last()));
            Assert.Equal(3, Pages.Items(output).Length);

            // A new drawing has no items, yet the browser stays visible.
            output = HostScript.RunInDrawing("NEW Other.dwg", "(gf-items)", "(gf-ui-visible \"object_browser\")");
            Assert.Empty(Ids(Pages.Sent("elementRefreshed").Last()));
            Assert.Empty(Pages.Items(output));
            Assert.EndsWith("T", output.Trim());
            output = HostScript.RunInDrawing("CLOSE", "(gf-items)", "(gf-ui-visible \"object_browser\")");
            Assert.Equal(items.OrderBy(i => i), Pages.Items(output).OrderBy(i => i));
            // Maps each id sent to the page back to its full item by handle, so the page's list
            // can be compared with the transcript ids.
            Assert.Equal(items.OrderBy(i => i), Ids(Pages.Sent("elementRefreshed").Last()).Select(id => items.First(i => i.Contains(id))).OrderBy(i => i));
            Assert.EndsWith("T", output.Trim());
            // The browser is hidden so later tests start without it.
            HostScript.RunInDrawing("AeccGFObjectBrowserOff");
        }

        [Fact]
        public void SavingNormalisesZonePriorities()
        {
            string[] items = Pages.Items(HostScript.Run(
                "PLINE 0,0 10,0 10,10 0,10 C", "PLINE 20,0 30,0 30,10 20,10 C", "PLINE 40,0 50,0 50,10 40,10 C",
                "AeccGradingOptSetType", "Zone", "17 18 19", "", "(gf-items)"));
            // Keeps the result lines of the property reads, dropping blank lines and command
            // echoes.
            string Priorities() => string.Join(" ", HostScript.RunInDrawing(items.Select(i => "(gf-get-property '" + i + " \"priority\")").ToArray())
                .Replace("\r", "").Split('\n').Where(l => l.Length > 0 && !l.StartsWith("Command")));
            Assert.Equal("-1 -2 -3", Priorities());
            HostScript.RunInDrawing("SAVE");
            // Sorted before comparing, since only the set 1, 2, 3 is checked and not which zone
            // gets which.
            Assert.Equal("1 2 3", string.Join(" ", Priorities().Split(' ').OrderBy(p => p)));
        }
    }
}
