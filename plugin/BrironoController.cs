/*
 * Runs the external optimizer for the active drawing and brings its results back.
 * LaunchGroundfroce checks the drawing, gathers its grading objects, the chosen existing-ground
 * TIN surface and the saved model settings into an OpenModelTask, runs the task, and blocks until
 * it ends; OpenModel, the only place optimizerProcess is set, starts the program on the space URI.
 * A WinForms timer then polls the process, and a zero exit code leads to ShowResults, whose finish
 * callback writes feature lines and COGO points into the drawing. The running task, the process
 * and the exit flag are shared with Exit and read or written under one lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.Brirono.Data;
using Autodesk.Civil.Brirono.UI;
using Autodesk.Civil.DatabaseServices;
using NLog;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Sends a drawing's existing ground and grading elements to the optimizer program through the
    /// drawing's space, and brings the program's results back into the drawing.
    /// </summary>
    public static class BrironoController
    {
        /// <summary>
        /// One NLog logger for the class; launch, start and end of the optimizer and every failure
        /// caught here are written to it.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The optimizer program, looked for in the install location, else beside the plug-in.
        /// </summary>
        public const string OPTIMIZER_FILE_NAME = "GradingOptimizer.exe";

        /// <summary>
        /// Guards runningTask, optimizerProcess and exitRequested, which the UI thread, Exit and
        /// OpenModel all read or set.
        /// </summary>
        private static readonly object sync = new object();
        /// <summary>
        /// Set at each launch and cleared by EndTask only while it still holds that same task, so a
        /// newer launch's task is never cleared by an older one ending.
        /// </summary>
        private static OpenModelTask runningTask;
        /// <summary>
        /// Cleared at each launch and set only by OpenModel; IsRunning also counts a process that
        /// is still alive after its task has ended.
        /// </summary>
        private static Process optimizerProcess;
        /// <summary>
        /// Set by Exit and cleared at each launch; while set, OpenModel throws
        /// OperationCanceledException instead of starting, and the end of the run reports nothing.
        /// </summary>
        private static bool exitRequested;
        /// <summary>
        /// Set by OpenModel when the program is missing or Process.Start throws; WaitForResult uses
        /// it to pick the start-failure message over the update-failure one.
        /// </summary>
        private static bool startFailed;
        /// <summary>
        /// Null until the first launch that gets this far; after the dialog has run once its answer
        /// is reused for the rest of the session.
        /// </summary>
        private static bool? graphicsTestPassed;
        /// <summary>
        /// The latest result timer, kept so Exit can dispose it and stop the polling.
        /// </summary>
        private static System.Windows.Forms.Timer resultTimer;

        public static void LaunchGroundfroce()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;
            // The checks run from cheapest to costliest, and each failure writes a message and
            // returns before anything is locked or shared state is touched.
            if (IsRunning())
            {
                ed.WriteMessage(Strings.BRIRONO_IS_RUNNING);
                return;
            }
            if (doc.IsReadOnly)
            {
                ed.WriteMessage(Strings.CANNOT_LAUNCH_GF_DRAWING_READONLY + "\n");
                ShowReadOnlyDialog();
                return;
            }
            // An unsaved drawing has no Filename, and GetGfSpaceUri builds the space's name from
            // that path.
            if (string.IsNullOrEmpty(doc.Database.Filename))
            {
                ed.WriteMessage(Strings.PLEASE_SAVE_THE_DRAWING);
                return;
            }
            // Checked here so a missing program is reported before the drawing is read; OpenModel
            // looks again when it starts the process.
            string optimizerPath = FindOptimizer();
            if (optimizerPath == null)
            {
                ed.WriteMessage(Strings.BRIRONO_NOT_INSTALLED);
                return;
            }
            // Comes after the cheaper checks, so the graphics test dialog only appears for a
            // launch that could otherwise go ahead.
            if (!RunGraphicsTest())
            {
                ed.WriteMessage(Strings.FAILED_TO_START_BRIRONO + "\n");
                return;
            }

            // The task carries the drawing's space URI, and the same URI is later used to read the
            // results back.
            OpenModelTask task = new OpenModelTask { spaceNameOrUri = GetGfSpaceUri(doc) };
            // The document lock and one transaction cover every read below, and also the write of
            // the remembered surface in SelectExistingGround; Commit is reached only when
            // everything has been gathered.
            using (SafeDocLock.LockDocument(doc))
            using (SafeTransaction t = SafeTransaction.GetTransaction(doc.Database, true))
            {
                // When no tool type has any object, the user decides whether to optimize anyway;
                // declining ends the launch.
                Dictionary<ToolType, GradingObject[]> objects = GradingObject.GetAllObjectsWithResetPriorityForZone(doc, t.Trans);
                if (!objects.Values.Any(gos => gos.Length > 0) && !ShowNoGradingObjectDialog())
                {
                    return;
                }
                // Elements are keyed by ToolType.GetGlobName, each holding the ElementInfo of that
                // type's objects.
                task.elements = objects.ToDictionary(pair => pair.Key.GetGlobName(), pair => pair.Value.Select(go => go.ElementInfo).ToArray());

                ObjectId surfaceId = SelectExistingGround(doc, t.Trans);
                // A null id means SelectExistingGround has already written its message or the user
                // cancelled, so the no-valid-surface message is written only when a surface was
                // chosen but FillSurface found no triangles in it.
                if (surfaceId.IsNull || !FillSurface(task, t.Trans.GetObject(surfaceId, OpenMode.ForRead) as TinSurface))
                {
                    if (!surfaceId.IsNull)
                        ed.WriteMessage(Strings.NO_VALID_SURFACE_IN_DRAWING);
                    return;
                }
                try
                {
                    // A failure reading the settings, including bad slope-range JSON, is logged
                    // and ends the launch with a message.
                    task.settings = ReadModelSettings(doc.Database, t.Trans);
                }
                catch (System.Exception e)
                {
                    Logger.Error(e, "Failed to read the model settings");
                    ed.WriteMessage(Strings.FAILED_TO_UPDATE_GRADING_PARAMETERS + "\n");
                    return;
                }
                t.Commit();
            }

            ed.WriteMessage(Strings.LAUNCHING_BRIRONO);
            // Resets the shared state from any earlier run under the lock, so an old exit request,
            // start failure or process cannot affect this one.
            lock (sync)
            {
                exitRequested = false;
                startFailed = false;
                optimizerProcess = null;
                runningTask = task;
            }
            // When the task does not start, EndTask clears runningTask so IsRunning stops blocking
            // later launches.
            if (!task.Run())
            {
                EndTask(task);
                ed.WriteMessage(Strings.FAILED_TO_START_BRIRONO + "\n");
                return;
            }
            // Blocks the calling thread until the task has ended, then leaves the optimizer to a
            // timer.
            WaitForResult(doc, task);
        }

        /// <summary>
        /// Ends the optimizer program and any task still writing its space.
        /// </summary>
        public static void Exit()
        {
            OpenModelTask task;
            Process process;
            // The state is copied under the lock and acted on outside it, so Cancel, Kill and
            // WaitForExit never run while the lock is held.
            lock (sync)
            {
                exitRequested = true;
                task = runningTask;
                process = optimizerProcess;
            }
            task?.Cancel();
            resultTimer?.Dispose();
            // Kill and wait only for a process that is still alive; any error is logged and not
            // thrown, so Exit always returns.
            try
            {
                if (process != null && !process.HasExited)
                {
                    Logger.Info("Ending the optimizer");
                    process.Kill();
                    process.WaitForExit();
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e, "Failed to end the optimizer");
            }
        }

        /// <summary>
        /// Starts the optimizer program on the space; called on the task's thread, so a failure is
        /// thrown to end the task as failed.
        /// </summary>
        public static void OpenModel(string spaceUri)
        {
            // A missing program marks the start as failed, then throws to end the task as failed.
            string optimizerPath = FindOptimizer();
            if (optimizerPath == null)
            {
                startFailed = true;
                throw new FileNotFoundException("The optimizer is not installed.", OPTIMIZER_FILE_NAME);
            }
            // The space URI is the only argument, quoted; no shell and no window, and the program
            // runs in its own folder.
            var startInfo = new ProcessStartInfo
            {
                FileName = optimizerPath,
                Arguments = Quote(spaceUri),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(optimizerPath),
            };
            // Checking exitRequested and starting the process under the same lock that Exit takes
            // means either Exit sees the new process and kills it, or this method sees the exit
            // request and starts nothing.
            lock (sync)
            {
                if (exitRequested)
                    throw new OperationCanceledException();
                Logger.Info("Starting the optimizer {0} on {1}", optimizerPath, spaceUri);
                try
                {
                    optimizerProcess = Process.Start(startInfo);
                }
                catch (System.Exception)
                {
                    // Marks the start as failed before rethrowing, so WaitForResult shows the
                    // start-failure message instead of the update-failure one.
                    startFailed = true;
                    throw;
                }
            }
        }

        /// <summary>
        /// The URI of the drawing's space: a file named by the drawing's path under the user's
        /// local application data (GradingOptimization/Spaces).
        /// </summary>
        public static string GetGfSpaceUri(Document doc)
        {
            // The folder is under the user's local application data, so each user has separate
            // spaces.
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GradingOptimization", "Spaces");
            string fileName = doc.Database.Filename;
            // GetFullPath makes the hashed text absolute, so a relative Filename and its absolute
            // form name the same space.
            string drawing = string.IsNullOrEmpty(fileName) ? string.Empty : Path.GetFullPath(fileName);
            // The file name is the 40-digit SHA-1 of the drawing path plus .gfspace, returned as a
            // file URI, so one drawing path always maps to one space.
            return new Uri(Path.Combine(folder, GenerateSHA1(drawing) + ".gfspace")).AbsoluteUri;
        }

        /// <summary>
        /// The remembered existing-ground TIN surface; ObjectId.Null when there is none or it is
        /// gone.
        /// </summary>
        public static ObjectId GetExistingSurfaceId(Document doc)
        {
            using (SafeTransaction t = SafeTransaction.GetTransaction(doc.Database, true))
            {
                // Returns the id only when the property exists and the object is valid, not erased
                // and still a TinSurface; any other case falls through to ObjectId.Null.
                if (GfModelData.GetModelProperty(doc.Database, t.Trans, GfModelData.EXISTING_GROUND_ID, out ObjectId id)
                    && id.IsValid && !id.IsErased && t.GetObject(id, OpenMode.ForRead) is TinSurface)
                {
                    return id;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// The SHA-1 of the text's UTF-8 bytes, as 40 lowercase hex digits.
        /// </summary>
        public static string GenerateSHA1(string text)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                // Null text is hashed as empty text, so it never throws.
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                // Each of the 20 hash bytes becomes two lowercase hex digits, for example 10 gives
                // "0a", making 40 characters.
                return string.Concat(hash.Select(b => b.ToString("x2")));
            }
        }

        private static bool IsRunning()
        {
            lock (sync)
            {
                // Counts as running while the task has not ended or while the process is still
                // alive, so a second launch is refused in both phases.
                return (runningTask != null && !runningTask.IsEnded) || (optimizerProcess != null && !optimizerProcess.HasExited);
            }
        }

        private static string FindOptimizer()
        {
            // The install location is searched before the plug-in's own folder; a null or empty
            // location is skipped.
            foreach (string folder in new[] { GfRegistry.GetInstallLocation(), Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) })
            {
                if (!string.IsNullOrEmpty(folder) && File.Exists(Path.Combine(folder, OPTIMIZER_FILE_NAME)))
                    return Path.Combine(folder, OPTIMIZER_FILE_NAME);
            }
            return null;
        }

        private static string Quote(string argument)
        {
            // Wraps the argument in double quotes and escapes any quote inside it with a
            // backslash, so a"b becomes "a\"b"; backslashes are kept as they are.
            return "\"" + argument.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// The graphics test of the result pages runs once a session.
        /// </summary>
        private static bool RunGraphicsTest()
        {
            // Only the first call shows the dialog; after that, graphicsTestPassed is no longer
            // null and its value is returned.
            if (graphicsTestPassed == null)
            {
                using (var dialog = new GraphicsTestDialog())
                {
                    dialog.ShowUi();
                    graphicsTestPassed = dialog.TestPassed;
                }
                Logger.Info("Graphics test passed: {0}", graphicsTestPassed);
            }
            return graphicsTestPassed.Value;
        }

        private static void ShowReadOnlyDialog()
        {
            ReadOnlyDialog.ShowReadOnlyDialog();
        }

        /// <summary>
        /// Whether to optimize a drawing without grading objects: yes when the user chose not to be
        /// asked again, else the dialog's answer.
        /// </summary>
        private static bool ShowNoGradingObjectDialog()
        {
            // Short-circuits: when the user chose not to be asked again, the dialog is never shown
            // and the answer is yes.
            return NoGradingObjectDialog.DontShowDialog() || NoGradingObjectDialog.ShowNoGradingObjectDialog();
        }

        /// <summary>
        /// Asks for the existing-ground TIN surface, the remembered one by default, and remembers
        /// the choice; ObjectId.Null when there is none or the user cancels.
        /// </summary>
        private static ObjectId SelectExistingGround(Document doc, Transaction t)
        {
            Editor ed = doc.Editor;
            CivilDocument civilDoc = CivilDocument.GetCivilDocument(doc.Database);
            // The prompt is skipped when none of the drawing's surfaces is a TIN surface.
            if (!civilDoc.GetSurfaceIds().Cast<ObjectId>().Any(id => t.GetObject(id, OpenMode.ForRead) is TinSurface))
            {
                ed.WriteMessage(Strings.NO_TIN_SURFACE_IN_DRAWING);
                return ObjectId.Null;
            }

            ObjectId defaultId = GetExistingSurfaceId(doc);
            var options = new PromptSelectionOptions
            {
                MessageForAdding = defaultId.IsNull ? Strings.PROMPT_SELECT_SURFACE
                    : string.Format(Strings.PROMPT_SELECT_SURFACE_WITH_DEFAULT, GfModelData.GetCivilObjectName(t, defaultId)),
                SingleOnly = true,
            };
            // The filter keeps only objects whose DXF name is the TinSurface class's, and
            // SingleOnly ends the prompt after one pick.
            var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, RXObject.GetClass(typeof(TinSurface)).DxfName) });
            PromptSelectionResult result = ed.GetSelection(options, filter);
            ObjectId surfaceId;
            // A pick wins; any status other than OK or Cancel falls back to the remembered surface
            // when there is one; Cancel, or no default, returns ObjectId.Null.
            if (result.Status == PromptStatus.OK)
            {
                surfaceId = result.Value.GetObjectIds()[0];
            }
            else if (result.Status != PromptStatus.Cancel && !defaultId.IsNull)
            {
                surfaceId = defaultId;
            }
            else
            {
                return ObjectId.Null;
            }

            // The choice is stored even when it equals the default, and it persists only if the
            // caller commits the transaction.
            GfModelData.SetModelProperty(doc.Database, t, GfModelData.EXISTING_GROUND_ID, surfaceId);
            ed.WriteMessage(Strings.SELECTED_EG_SURFACE, GfModelData.GetCivilObjectName(t, surfaceId));
            return surfaceId;
        }

        /// <summary>
        /// Puts the surface's points, its triangles with their visibility, and for each triangle's
        /// edge k (vertex k to vertex k+1) the triangle across it (-1 on the boundary) and its lock
        /// flag into the task; false when it has no triangles.
        /// </summary>
        private static bool FillSurface(OpenModelTask task, TinSurface surface)
        {
            // A null surface, for example an id that is not a TinSurface, is treated like one with
            // no triangles.
            TinSurfaceTriangle[] triangles = surface == null ? new TinSurfaceTriangle[0] : surface.GetTriangles(true).Cast<TinSurfaceTriangle>().ToArray();
            if (triangles.Length == 0)
                return false;
            // Maps each triangle to its position, so the neighbour across an edge can be turned
            // into an index.
            var triangleIndices = new Dictionary<TinSurfaceTriangle, int>();
            for (int t = 0; t < triangles.Length; t++)
                triangleIndices[triangles[t]] = t;
            var vertexIndices = new Dictionary<TinSurfaceVertex, int>();
            var points = new List<double>();
            task.surfaceName = surface.Name;
            task.indices = new int[triangles.Length * 3];
            task.nbrs = new int[triangles.Length * 3];
            task.visibilities = new bool[triangles.Length];
            task.edgeLockFlags = new bool[triangles.Length * 3];
            for (int t = 0; t < triangles.Length; t++)
            {
                TinSurfaceTriangle triangle = triangles[t];
                TinSurfaceVertex[] vertices = { triangle.Vertex1, triangle.Vertex2, triangle.Vertex3 };
                TinSurfaceEdge[] edges = { triangle.Edge1, triangle.Edge2, triangle.Edge3 };
                task.visibilities[t] = triangle.IsVisible;
                for (int k = 0; k < 3; k++)
                {
                    // Vertices are numbered in the order they are first seen, and their x, y, z go
                    // into points in that order, so vertex i is at points[3i] to points[3i+2].
                    if (!vertexIndices.TryGetValue(vertices[k], out int vertex))
                    {
                        vertexIndices[vertices[k]] = vertex = vertexIndices.Count;
                        points.AddRange(new[] { vertices[k].Location.X, vertices[k].Location.Y, vertices[k].Location.Z });
                    }
                    // The three entries for triangle t are at 3t to 3t+2, and nbrs and
                    // edgeLockFlags use the same slots; for example, triangle 2's second edge is
                    // slot 7.
                    task.indices[t * 3 + k] = vertex;
                    // The triangle across is whichever of the edge's two triangles is not this
                    // one; a null, or one missing from the array, gives -1.
                    TinSurfaceTriangle across = triangle.Equals(edges[k].Triangle1) ? edges[k].Triangle2 : edges[k].Triangle1;
                    task.nbrs[t * 3 + k] = across != null && triangleIndices.TryGetValue(across, out int neighbour) ? neighbour : -1;
                    task.edgeLockFlags[t * 3 + k] = edges[k].IsLocked;
                }
            }
            task.points = points.ToArray();
            return true;
        }

        private static ModelSettings ReadModelSettings(Database db, Transaction t)
        {
            var settings = new ModelSettings();
            GfModelData.GetModelProperty(db, t, GfModelData.FIX_BORDER, out settings.fixBorder);
            GfModelData.GetModelProperty(db, t, GfModelData.GRADING_ZONE_ONLY, out settings.gradingZoneOnly);
            // Both slopes are copied only when both are stored, so one limit on its own leaves the
            // defaults of ModelSettings in place.
            if (GfModelData.GetModelProperty(db, t, GfModelData.MIN_SLOPE, out double minSlope)
                && GfModelData.GetModelProperty(db, t, GfModelData.MAX_SLOPE, out double maxSlope))
            {
                settings.minSlope = minSlope;
                settings.maxSlope = maxSlope;
            }
            GfModelData.GetModelProperty(db, t, GfModelData.VOLUME_CONSTRAINT, out settings.volumeConstraint);
            GfModelData.GetModelProperty(db, t, GfModelData.TOLERANCE, out settings.tolerance);
            GfModelData.GetModelProperty(db, t, GfModelData.REFINE_SURFACE, out settings.refineSurface);
            GfModelData.GetModelProperty(db, t, GfModelData.MESH_QUALITY, out settings.meshQuality);
            GfModelData.GetModelProperty(db, t, GfModelData.MAX_MESH_SIZE, out settings.maxMeshSize);
            GfModelData.GetModelProperty(db, t, GfModelData.OBJECTIVES, out settings.objectives);
            GfModelData.GetModelProperty(db, t, GfModelData.GRADE_CHANGE, out settings.gradeChange);
            GfModelData.GetModelProperty(db, t, GfModelData.MINIMIZE_EARTHWORK, out settings.minimizeEarthwork);
            GfModelData.GetModelProperty(db, t, GfModelData.CUT_FILL_BALANCE, out settings.cutFillBalance);
            GfModelData.GetModelProperty(db, t, GfModelData.MAX_ITERATION_COUNT, out settings.maxIterationCount);
            GfModelData.GetModelProperty(db, t, GfModelData.CONTOUR_INTERVAL, out settings.contourInterval);
            GfModelData.GetModelProperty(db, t, GfModelData.CONTOUR_BASE_ELEVATION, out settings.contourBaseElevation);
            GfModelData.GetModelProperty(db, t, GfModelData.ADVANCED_SETTINGS, out settings.advancedSettings);
            // The slope ranges are stored as JSON text and parsed into a RangeSettings array only
            // when the property exists.
            if (GfModelData.GetModelProperty(db, t, GfModelData.SLOPE_RANGE_SETTINGS, out string ranges))
            {
                settings.slopeRangeSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<RangeSettings[]>(ranges);
            }
            return settings;
        }

        /// <summary>
        /// Waits for the space to be written, then leaves the optimizer running and offers its
        /// results from the host's message loop once it has ended.
        /// </summary>
        private static void WaitForResult(Document doc, OpenModelTask task)
        {
            Editor ed = doc.Editor;
            // Sleeps in 20 ms steps on the calling thread until the task has ended, whether it
            // succeeded, failed or was cancelled.
            while (!task.IsEnded)
            {
                Thread.Sleep(20);
            }
            Process process;
            lock (sync)
            {
                process = optimizerProcess;
            }
            // A failed task, or one that ended without a process, ends the run here; no message is
            // written after an exit request.
            if (task.IsFailed || process == null)
            {
                EndTask(task);
                if (!exitRequested)
                    ed.WriteMessage((startFailed ? Strings.FAILED_TO_START_BRIRONO : Strings.FAILED_TO_UPDATE_GRADING_ELEMENTS) + "\n");
                return;
            }

            ed.WriteMessage(Strings.WAITING_FOR_OPTIMIZATION_RESULT);
            // The WinForms timer ticks on the UI thread every 100 ms and is stored so Exit can
            // dispose it.
            var timer = resultTimer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                // The timer is disposed before EndOptimizer, so the results are handled once even
                // if further ticks were pending.
                if (process.HasExited)
                {
                    timer.Dispose();
                    EndOptimizer(doc, task, process);
                }
            };
            timer.Start();
        }

        private static void EndOptimizer(Document doc, OpenModelTask task, Process process)
        {
            Editor ed = doc.Editor;
            // The exit code is read before EndTask disposes the task.
            int exitCode = process.ExitCode;
            EndTask(task);
            // After Exit, the run ends silently.
            if (exitRequested)
            {
                return;
            }
            // A nonzero exit code is logged and reported as a failure; only a zero exit code leads
            // to the results being shown.
            if (exitCode != 0)
            {
                Logger.Error("The optimizer ended with {0}", exitCode);
                ed.WriteMessage(Strings.FAILED_TO_START_BRIRONO + "\n");
                return;
            }
            ShowResults(doc, task.spaceNameOrUri);
        }

        private static void EndTask(OpenModelTask task)
        {
            lock (sync)
            {
                if (runningTask == task)
                    runningTask = null;
            }
            // The task is disposed even when runningTask already belongs to a newer launch.
            task.Dispose();
        }

        /// <summary>
        /// Reads the optimizer's outputs from the space and lets the user save them.
        /// </summary>
        private static void ShowResults(Document doc, string spaceUri)
        {
            FeatureLineDataSource featureLines;
            PointDataSource points;
            // The space is opened from the URI, and both data sources are built before it is
            // disposed; a space that cannot be opened reports the update failure.
            using (Space space = Space.CreateSpace(spaceUri))
            {
                if (space == null)
                {
                    doc.Editor.WriteMessage(Strings.FAILED_TO_UPDATE_GRADING_ELEMENTS + "\n");
                    return;
                }
                featureLines = new FeatureLineDataSource(space);
                points = new PointDataSource(space);
            }

            ResultOptionsUI.Create();
            // The UI is disposed in finally, so it is released even when ShowUi or LogADP throws.
            ResultOptionsUI ui = ResultOptionsUI.Instance();
            try
            {
                ui.FeatureLineCount = featureLines.FeatureLineCount;
                ui.PointCount = points.PointCount;
                ui.OutputPrechecker = new GfFeatureLineOverlapChecker(featureLines, doc);
                // Saving happens only through the finish callback, using the options the user
                // chose in the UI.
                ui.FinishCallback = () => SaveResults(doc, ui.UserResultOptions, featureLines, points);
                ui.ShowUi();
                ui.LogADP();
            }
            finally
            {
                ui.Dispose();
            }
        }

        /// <summary>
        /// Writes the results the user chose: feature lines in a site, or siteless under a name
        /// prefix when no site is named, and COGO points, in a point group or on their own.
        /// </summary>
        private static void SaveResults(Document doc, ResultOptions options, FeatureLineDataSource featureLines, PointDataSource points)
        {
            // No options means nothing is saved.
            if (options == null)
                return;
            Editor ed = doc.Editor;
            using (SafeDocLock.LockDocument(doc))
            using (SafeTransaction t = SafeTransaction.GetTransaction(doc.Database, true))
            {
                var updater = new GfOutputUpdater(featureLines, points, doc, t.Trans);
                FeatureLineOptions fl = options.featureLine;
                // Feature lines are written only when saving is enabled and the optimizer produced
                // at least one.
                if (fl != null && fl.save && featureLines.FeatureLineCount > 0)
                {
                    bool addNew = fl.saveTo == SaveTo.New;
                    // A new save uses the typed prefix; otherwise it uses the prefix selected in
                    // the list, or empty when none is selected.
                    string prefix = addNew ? fl.newNamePrefix : fl.namePrefixes?.SelectedItem ?? string.Empty;
                    string site = fl.siteName ?? string.Empty, style = fl.featureLineStyles?.SelectedItem ?? string.Empty;
                    // A named site sends the lines to UpdateToSite; without one they are saved
                    // siteless under the prefix. Both use weeding data built from the chosen grade
                    // and length.
                    bool saved = site.Length > 0 ? updater.UpdateToSite(site, style, addNew, new FeatureWeedData(fl.grade, fl.length))
                        : updater.UpdateToFeaturelines(style, prefix, addNew, new FeatureWeedData(fl.grade, fl.length));
                    // The site name, or the none-site name when no site was given, fills the
                    // message's placeholder.
                    ed.WriteMessage(saved ? (addNew ? Strings.SITE_ADDED_FROM_BRIRONO : Strings.SITE_UPDATED_FROM_BRIRONO) : Strings.FAILED_TO_UPDATE_SITE + "\n", site.Length > 0 ? site : Strings.NONE_SITE_NAME);
                }
                PointOptions pt = options.point;
                if (pt != null && pt.save && points.PointCount > 0)
                {
                    // Adding a new group requires saving into a point group; when not saving to a
                    // group, the group name is empty.
                    bool addNew = pt.saveToPointGroup && pt.saveTo == SaveTo.New;
                    string group = !pt.saveToPointGroup ? string.Empty : addNew ? pt.newPointGroupName : pt.pointGroups?.SelectedItem ?? string.Empty;
                    bool saved = updater.UpdateToPointGroup(group, pt.pointStyles?.SelectedItem ?? string.Empty, addNew);
                    ed.WriteMessage(saved ? (addNew ? Strings.POINT_GROUP_ADDED_FROM_BRIRONO : Strings.POINT_GROUP_UPDATED_FROM_BRIRONO) : Strings.FAILED_TO_UPDATE_POINT_GROUP + "\n",
                        group.Length > 0 ? group : Strings.NONE_SITE_NAME);
                }
                // One commit covers both feature lines and points, so nothing is kept when this
                // line is not reached.
                t.Commit();
            }
        }
    }
}
