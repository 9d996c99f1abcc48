/*
 * Drives the host through scripted command lines and checks two things: what the object browser
 * pages were sent, and what ends up selected in the drawing. Pages points ACJS_LOG at a temporary
 * file. Sent reads that file back: each line holds a JSON record after its first tab, and Sent
 * keeps the messages of one channel. Items and Handle pull the "(type "handle" child)" ids out of
 * a transcript. Clear has to run before the host script, so that Sent reads only messages produced
 * after the call.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json.Linq;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GradingOptimization.Tests
{
    /// <summary>What the pages receive (the page bridge's log, ACJS_LOG) and the ids the plug-in lists.</summary>
    internal static class Pages
    {
        /// <summary>
        /// A GUID in the name gives each test process its own log file in the temp folder.
        /// </summary>
        private static readonly string s_log = Path.Combine(Path.GetTempPath(), "acjs-" + Guid.NewGuid().ToString("N") + ".log");

        /// <summary>Two closed polylines (17, 18) set as building pads and one (19) as a zone, then (gf-items).</summary>
        internal static readonly string[] PadsAndZone =
        {
            "PLINE 0,0 10,0 10,10 0,10 C", "PLINE 20,0 30,0 30,10 20,10 C", "PLINE 40,0 50,0 50,10 40,10 C",
            "AeccGradingOptSetType", "BuildingPad", "17 18", "", "AeccGradingOptSetType", "Zone", "19", "", "(gf-items)"
        };

        internal static void Clear()
        {
            // The variable is set and the file emptied on every call, so messages from an earlier
            // test never reach Sent.
            Environment.SetEnvironmentVariable("ACJS_LOG", s_log);
            File.WriteAllText(s_log, "");
        }

        /// <summary>The messages of the channel the pages were sent, oldest first.</summary>
        internal static JToken[] Sent(string channel) => File.ReadAllLines(s_log)
            .Select(l => JObject.Parse(l.Substring(l.IndexOf('\t') + 1))).Where(e => (string)e["channel"] == channel)
            .Select(e => e["message"]).ToArray();

        /// <summary>The ids "(type "handle" child)" the last (gf-items) of the transcript listed.</summary>
        internal static string[] Items(string output)
        {
            // Cuts the transcript at the last echo of "(gf-items)"; element [1] is the line after
            // the echo, holding the result. With no such echo, LastIndexOf gives -1 and Substring
            // throws.
            string line = output.Substring(output.LastIndexOf("Command: (gf-items)", StringComparison.Ordinal)).Split('\n')[1];
            // Matches ids such as (101 "1A" 0): a possibly negative type, a quoted uppercase hex
            // handle and a possibly negative child number.
            return Regex.Matches(line, "\\(-?\\d+ \"[0-9A-F]+\" -?\\d+\\)").Cast<Match>().Select(m => m.Value).ToArray();
        }

        /// <summary>
        /// The handle is the text between the first two quotes, so (101 "1A" 0) gives 1A.
        /// </summary>
        internal static string Handle(string item) => item.Split('"')[1];

        /// <summary>
        /// The message is spliced in as raw JSON, so callers pass "null" or a whole object, with
        /// strings carrying their own quotes.
        /// </summary>
        internal static string Js(string channel, string view, string message) =>
            "JS gradingOptCallback {\"channel\":\"" + channel + "\",\"viewName\":\"" + view + "\",\"message\":" + message + "}";

        internal static string[] DrawingSelection()
        {
            // Reads the implied (pickfirst) selection; any status but OK counts as nothing
            // selected, and handles are sorted so order of picking does not matter.
            PromptSelectionResult res = AcApp.DocumentManager.MdiActiveDocument.Editor.SelectImplied();
            return res.Status == PromptStatus.OK ? res.Value.GetObjectIds().Select(id => id.Handle.ToString()).OrderBy(h => h).ToArray() : new string[0];
        }
    }

    public class ObjectBrowserTests
    {
        [Fact]
        public void ObjectBrowserListsObjectsByCategoryAndAPickSelectsThemInTheDrawing()
        {
            Pages.Clear();
            // With the shared script the three polylines get handles 17, 18 and 19, so items come
            // out as pad, pad, zone.
            string[] items = Pages.Items(HostScript.Run(Pages.PadsAndZone.Concat(new[] { "AeccGFObjectBrowser" }).ToArray()));
            string pad1 = Pages.Handle(items[0]), pad2 = Pages.Handle(items[1]), zone = Pages.Handle(items[2]);
            // The last elementRefreshed message is the full category list; type 101 holds the pads
            // and type 5 the zones.
            var categories = (JArray)Pages.Sent("elementRefreshed").Last();
            Assert.Equal(new[] { pad1, pad2 }, categories.First(c => (int)c["type"] == 101)["items"].Select(i => (string)i["id"]));
            Assert.Equal(zone, (string)categories.First(c => (int)c["type"] == 5)["items"].Single()["id"]);

            // A select message from the page naming both pads by handle, as the browser would send
            // on a pick.
            string output = HostScript.RunInDrawing(
                "(gf-ui-visible \"object_browser\")",
                Pages.Js("select", "object_browser", "{\"selectedIds\":[{\"type\":101,\"itemId\":\"" + pad1 + "\"},{\"type\":101,\"itemId\":\"" + pad2 + "\"}]}"));
            // The "T" from gf-ui-visible shows the browser is up; carriage returns are stripped so
            // the check holds on either line ending.
            Assert.Contains("T\n", output.Replace("\r", ""));
            Assert.Equal(new[] { "17", "18" }, Pages.DrawingSelection());
            // The page is told back of the two ids now selected.
            Assert.Equal(2, Pages.Sent("selectedIdsChanged").Last().Count());

            // Selects the zone from Lisp, reads it back, then hides the browser, so the last
            // gf-ui-visible answers nil.
            output = HostScript.RunInDrawing("(gf-select-in-ob '" + items[2] + ")", "(gf-selected-items)", "AeccGFObjectBrowserOff", "(gf-ui-visible \"object_browser\")");
            Assert.Contains("(gf-selected-items)\n(" + items[2] + ")\n", output.Replace("\r", ""));
            Assert.Equal(new[] { "19" }, Pages.DrawingSelection());
            Assert.EndsWith("nil", output.Trim());
        }
    }
}
