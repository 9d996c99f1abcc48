/*
 * Round-trip checks of the optimizer command. Each test builds a fresh drawing, tags its objects
 * with grading types and runs AeccGradingOpt. It then answers the command's prompts and dialogs
 * with scripted callback lines and reads the result from the written space file or from the Civil
 * database. s_graphicsAnswered is shared by every test of this partial class in the process. Only
 * the first Optimize call of a session therefore includes the graphics-test answer, whichever test
 * runs first.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.Brirono;
using Autodesk.Civil.DatabaseServices;
using Newtonsoft.Json.Linq;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GradingOptimization.Tests
{
    /// <summary>Jobs 16-18: AeccGradingOpt, the result-options dialog, AeccGradingOptExit.</summary>
    public partial class OptimizerRoundTripTests
    {
        /// <summary>
        /// The reply a graphics-test page gives when its check passes.
        /// </summary>
        private const string Graphics = "JS gradingOptCallback {\"channel\":\"graphicsTest\",\"viewName\":\"graphics_test\",\"message\":{\"testPassed\":true}}";
        private static bool s_graphicsAnswered;

        /// <summary>
        /// Same text as Pages.Js, but the arguments come in the order view, then channel.
        /// </summary>
        private static string Js(string view, string channel, string message) =>
            "JS gradingOptCallback {\"channel\":\"" + channel + "\",\"viewName\":\"" + view + "\",\"message\":" + message + "}";

        /// <summary>AeccGradingOpt; the graphics test (once a session) is answered, then the surface prompt.</summary>
        private static string[] Optimize(string surface)
        {
            // The flag flips on the first call, so later calls leave the graphics answer out.
            bool first = !s_graphicsAnswered;
            s_graphicsAnswered = true;
            return first ? new[] { "AeccGradingOpt", Graphics, surface } : new[] { "AeccGradingOpt", surface };
        }

        /// <summary>A new drawing with a TIN surface (when asked), a building pad, a zone, a drain line and a low point; returns the surface's handle.</summary>
        private static string Drawing(bool tin = true)
        {
            // Creates the objects in a fixed order (surface if asked, pad, zone outline, line,
            // point), which the handle list below relies on.
            string output = HostScript.Run((tin ? "TINSURF EG 0,0 6 3 10 0 1 2 3 4 5 0 1 2 3 4 5 0 1 2 3 4 5" : ";"),
                "PLINE 0,0 10,0 10,10 0,10 C", "PLINE 20,0 30,0 30,10 20,10 C", "LINE 0,20 30,20", "POINT 5,5,1");
            // Keeps every transcript line that is only a hex handle, in creation order; with a
            // surface its handle is h[0], so the others shift by one.
            string[] h = Regex.Matches(output, @"^([0-9A-F]+)\r?$", RegexOptions.Multiline).Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            int i = tin ? 1 : 0;
            // Tags h[i] to h[i+3] in creation order: the first polyline as a pad, the second as a
            // zone, the line as a drain line and the point as a low point.
            HostScript.RunInDrawing("AeccGradingOptSetType", "BuildingPad", h[i], "", "AeccGradingOptSetType", "Zone", h[i + 1], "",
                "AeccGradingOptSetType", "DrainLine", h[i + 2], "", "AeccGradingOptSetType", "LowPoint", h[i + 3], "");
            return tin ? h[0] : null;
        }

        /// <summary>
        /// The featureLine and point arguments are spliced into JSON objects, so they must be
        /// complete key/value pairs such as "\"saveTo\":0,\"siteName\":\"Site A\"". The style given
        /// becomes the only, selected item.
        /// </summary>
        private static string Finish(string featureLine, string point, string style = "Standard") => Js("result_options", "finish",
            "{\"surface\":{\"save\":true,\"saveTo\":0},\"featureLine\":{\"save\":true," + featureLine + ",\"featureLineStyles\":{\"items\":[\"" + style + "\"],\"selectedIndex\":0},\"grade\":0.5,\"length\":1}," +
            "\"point\":{\"save\":true,\"saveToPointGroup\":true," + point + ",\"pointStyles\":{\"items\":[\"Standard\"],\"selectedIndex\":0}}}");

        /// <summary>
        /// The transaction is disposed without Commit, so it is rolled back; read must only read.
        /// </summary>
        private static T InDrawing<T>(System.Func<Transaction, CivilDocument, T> read)
        {
            var db = AcApp.DocumentManager.MdiActiveDocument.Database;
            using (Transaction t = db.TransactionManager.StartTransaction())
                return read(t, CivilDocument.GetCivilDocument(db));
        }

        [Fact]
        public void Job16_OptimizeWritesTheSpaceAndStartsTheOptimizer_RefusedWithoutTinSurface()
        {
            Drawing(tin: false);
            // Without a TIN surface the command stops before any prompt, so an empty answer is
            // enough.
            Assert.Contains("There is no TIN surface in the drawing.", HostScript.RunInDrawing(Optimize("")));

            string surface = Drawing();
            // The result dialog is cancelled; the space file is still written and read below.
            string output = HostScript.RunInDrawing(Optimize(surface).Concat(new[] { "WAIT", Js("result_options", "cancel", "null") }).ToArray());
            Assert.Contains("Existing ground surface: EG", output);
            Assert.Contains("Launching the optimizer...", output);
            Assert.Contains("Waiting for the optimization result...", output);
            string uri = BrironoController.GetGfSpaceUri(AcApp.DocumentManager.MdiActiveDocument), ground;
            using (Space space = Space.CreateSpace(uri))
            {
                // The guid of the existing-ground surface picks its record out of the file's
                // surfaces array.
                ground = space.existingGround().guid;
                foreach (ToolType type in new[] { ToolType.BuildingPad, ToolType.Zone, ToolType.DrainLine, ToolType.LowPoint })
                    Assert.NotNull(Assert.Single(space.getGradingElements(type.GetGlobName())).outputs); // written by the optimizer
            }
            // The 6 x 3 grid's 20 triangles went with their neighbours: the one across edge k holds that edge reversed, none on the 14 boundary edges.
            var eg = JObject.Parse(System.IO.File.ReadAllText(new System.Uri(uri).LocalPath))["surfaces"].First(s => (string)s["guid"] == ground);
            // indices holds three corner indices per triangle; nbrs holds one entry per edge,
            // either the triangle across it or a negative value.
            int[] corners = eg["indices"].ToObject<int[]>(), across = eg["nbrs"].ToObject<int[]>();
            // 60 is 20 triangles times 3 edges, and 14 of them lie on the boundary.
            Assert.Equal(new[] { 60, 14 }, new[] { across.Length, across.Count(n => n < 0) });
            // Edge e of triangle e/3 runs from corner e to corner e/3*3+(e+1)%3; for e=5 that is
            // corners 5 and 3. The triangle across must contain both ends.
            for (int e = 0; e < across.Length; e++)
                Assert.True(across[e] < 0 || corners.Skip(across[e] * 3).Take(3).Contains(corners[e]) && corners.Skip(across[e] * 3).Take(3).Contains(corners[e / 3 * 3 + (e + 1) % 3]));
            // The surface is remembered: Enter takes it.
            output = HostScript.RunInDrawing("AeccGradingOpt", "", "WAIT", Js("result_options", "cancel", "null"));
            Assert.Contains("press Enter for EG", output);
            Assert.Contains("Waiting for the optimization result...", output);
        }

        [Fact]
        public void Job17_ResultsSavedIntoASiteThenUpdated_SitelessWithPrefix_ChoicesRemembered()
        {
            string surface = Drawing();
            // The list records a modal window only if a tick falls while it is open.
            var windows = new System.Collections.Generic.List<string>(); // the modal windows up while the lines run, each with its owner
            // A WinForms timer ticks only while the UI thread pumps messages, for example inside a
            // modal dialog. Each entry is "title < owner title", with nothing after the "<" when
            // there is no owner.
            var timer = new System.Windows.Forms.Timer { Interval = 1 };
            timer.Tick += (s, e) => windows.AddRange(System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>()
                .Where(f => f.Modal).Select(f => f.Text + " < " + f.Owner?.Text));
            timer.Start();
            // Walks the result dialog: its options, the overlap query, opening the style selector,
            // that selector picking index 1, and finally finish.
            string output = HostScript.RunInDrawing(Optimize(surface).Concat(new[] { "WAIT",
                Js("result_options", "getResultOptions", "null"),
                Js("result_options", "getFeatureOverlap", "{\"siteName\":\"\"}"),
                Js("result_options", "showStyleSelector", "{\"type\":\"featureline\",\"items\":[\"Standard\",\"Hidden\"],\"selectedIndex\":0}"),
                Js("style_selector", "getStyleList", "null"),
                Js("style_selector", "finish", "{\"type\":\"featureline\",\"items\":[\"Standard\",\"Hidden\"],\"selectedIndex\":1}"),
                Finish("\"saveTo\":0,\"siteName\":\"Site A\"", "\"saveTo\":0,\"newPointGroupName\":\"Optimized Points\"") }).ToArray());
            Assert.Contains("\"count\":3", output);
            Assert.Contains("{\"retCode\":0,\"retValue\":false}", output);
            Assert.Contains("{\"retCode\":0,\"retValue\":{\"type\":\"featureline\",\"items\":[\"Standard\",\"Hidden\"],\"selectedIndex\":0}}", output);
            Assert.Contains("Site Site A added from the optimization results.", output);
            Assert.Contains("Point group Optimized Points added from the optimization results.", output);
            // Stopped before the checks so the list no longer grows.
            timer.Dispose();
            // The result dialog has no owner form, while the style selector is owned by it.
            Assert.Contains("Save Optimization Result < ", windows);
            Assert.Contains("Feature Line Styles < Save Optimization Result", windows);
            // Names of the feature lines in every site, sorted so the two reads can be compared.
            string[] Lines() => InDrawing((t, c) => c.GetSiteIds().Cast<ObjectId>().SelectMany(s => ((Site)t.GetObject(s, OpenMode.ForRead)).GetFeatureLineIds().Cast<ObjectId>())
                .Select(id => ((FeatureLine)t.GetObject(id, OpenMode.ForRead)).Name).OrderBy(n => n).ToArray());
            string[] first = Lines();
            Assert.Equal(3, first.Length);

            // The second save updates what the first made; the dialog offers the remembered site and group.
            output = HostScript.RunInDrawing("AeccGradingOpt", "", "WAIT", Js("result_options", "getResultOptions", "null"),
                Finish("\"saveTo\":1,\"siteName\":\"Site A\"", "\"saveTo\":1,\"pointGroups\":{\"items\":[\"Optimized Points\"],\"selectedIndex\":0}"));
            Assert.Contains("\"siteName\":\"Site A\"", output);
            Assert.Contains("\"pointGroups\":{\"items\":[\"Optimized Points\"],\"selectedIndex\":0", output);
            Assert.Contains("Site Site A updated from the optimization results.", output);
            Assert.Contains("Point group Optimized Points updated from the optimization results.", output);
            // Unchanged names show the lines were updated in place, not added again.
            Assert.Equal(first, Lines());
            Assert.Equal(2, InDrawing((t, c) => c.CogoPoints.Count())); // the input point and one result point

            // Siteless, under a name prefix.
            output = HostScript.RunInDrawing("AeccGradingOpt", "", "WAIT",
                Finish("\"saveTo\":0,\"siteName\":\"\",\"newNamePrefix\":\"GO \"", "\"saveTo\":1,\"pointGroups\":{\"items\":[\"Optimized Points\"],\"selectedIndex\":0}"));
            Assert.Contains("Site <None> added from the optimization results.", output);
            Assert.Equal(3, InDrawing((t, c) => c.GetSitelessFeatureLineIds().Cast<ObjectId>().Count(id => ((FeatureLine)t.GetObject(id, OpenMode.ForRead)).Name.StartsWith("GO "))));
        }

        [Fact]
        public void Job18_ExitEndsTheRunningOptimizer()
        {
            string surface = Drawing();
            // The second AeccGradingOpt runs while the optimizer is still up and is refused. After
            // the exit, Enter takes the remembered surface and a new run launches.
            string output = HostScript.RunInDrawing(Optimize(surface).Concat(new[] { "AeccGradingOpt", "AeccGradingOptExit", "AeccGradingOpt", "", "AeccGradingOptExit" }).ToArray());
            Assert.Contains("The optimizer is running.", output);
            // Everything after the first exit must show a fresh launch and no refusal.
            int exit = output.IndexOf("Command: AeccGradingOptExit");
            Assert.DoesNotContain("The optimizer is running.", output.Substring(exit));
            Assert.Contains("Launching the optimizer...", output.Substring(exit));
        }
    }
}
