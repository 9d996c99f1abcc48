/*
 * Pushes a surface mesh, model settings and grading elements into a Space on a background task,
 * then asks BrironoController to open the model at that space's URI. Callers fill the public
 * fields, call Run once, and poll IsEnded and IsFailed; Cancel signals the shared
 * CancellationTokenSource and blocks until the task ends. The worker checks the token between
 * stages, and a failed Space call throws an IOException, so the commit and the open are reached
 * only when every stage succeeds. Dispose releases the task and token source and drops the arrays.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.InteropServices;
using NLog;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.Civil.Brirono
{
    internal class OpenModelTask : IDisposable
    {
        private readonly static Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These inputs are read by the worker thread, so they should be set before Run and left
        /// unchanged while it runs.
        /// </summary>
        public string spaceNameOrUri;
        public string surfaceName;
        public double[] points;
        public int[] indices;
        public int[] nbrs;
        public bool[] visibilities;
        public bool[] edgeLockFlags;
        public Dictionary<string,GradingElementInfo[]> elements;
        public ModelSettings settings;

        private CancellationTokenSource cancelSource;
        private Task launchTask;
        private bool disposedValue;


        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int SetThreadDescription(IntPtr thread, string description);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentThread();

        /// <summary>
        /// Returns false if a task was already launched; launchTask is cleared only by Dispose, so
        /// an instance launches at most once.
        /// </summary>
        public bool Run()
        {
            if(launchTask != null)
            {
                Logger.Error("Try to launch task while it is running");
                return false;
            }
            cancelSource = new CancellationTokenSource();
            var cancelToken = cancelSource.Token;

            try
            {
                // The token is passed to Task.Run so a cancel issued before the task starts keeps
                // RunProc from running at all.
                launchTask = Task.Run(() => { RunProc(this); }, cancelToken);
                return true;
            }catch (Exception ex)
            {
                Logger.Error(ex, "Failed to launch task");
                return false;
            }
        }

        /// <summary>
        /// Blocks the caller until the worker stops; Wait rethrows the task's failure or
        /// cancellation wrapped in an AggregateException, which is logged here rather than
        /// propagated.
        /// </summary>
        public void Cancel()
        {
            if (IsEnded)
            {
                return;
            }
            if (cancelSource != null)
            {
                cancelSource.Cancel();
            }
            if (launchTask != null)
            {
                try
                {
                    launchTask.Wait();
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Failed to wait for launch task.");
                }
            }
        }

        /// <summary>
        /// Always throws after logging, so any call ends RunProc and leaves the task faulted.
        /// </summary>
        private static void HandleError(string message)
        {
            Logger.Error(message);
            throw new IOException(message);
        }
        /// <summary>
        /// The exception carries no token, so TPL does not match it to the task's token and the
        /// task ends faulted, making IsFailed true after a cancellation as well.
        /// </summary>
        private static void CheckCancellation(CancellationToken token)
        {
            if (token.IsCancellationRequested)
            {
                throw new OperationCanceledException();
            }
        }
        private static void RunProc(OpenModelTask task)
        {
            var token = task.cancelSource.Token;
            CheckCancellation(token);

            //this thread is hung on as appdomain thread. We cannot get access to on-fly progress
            SetThreadDescription(GetCurrentThread(), "Prepare Grading Optimization Data");

            string spaceUri = null;

            // An exception inside this block leaves it before commitTransaction, while the using
            // still disposes the space.
            using (Space targetSpace = Space.CreateSpace(task.spaceNameOrUri))
            {
                if(targetSpace == null)
                {
                    HandleError("Failed to create space to store model data");
                }

                targetSpace.startTransaction();

                spaceUri = targetSpace.getUri();

                var currentEG = targetSpace.existingGround();
                CheckCancellation(token);

                // A null guid means the space has no existing ground yet, so the mesh is added as
                // a new surface and registered; otherwise the existing one is updated with the
                // same arrays.
                if (currentEG.guid == null)
                {
                    var newEG = targetSpace.addSurface(task.surfaceName, task.points, task.indices, task.nbrs, task.visibilities, task.edgeLockFlags);
                    if(newEG.guid != null)
                    {
                        targetSpace.setExistingGround(newEG.guid);
                    }
                    else
                    {
                        HandleError("Failed to add EG to space.");
                    }
                }
                else
                {
                    if(false == targetSpace.updateExistingGround(task.points, task.indices, task.nbrs, task.visibilities, task.edgeLockFlags))
                    {
                        HandleError("Failed to update EG in space.");
                    }
                }
                CheckCancellation(token);

                if (false == targetSpace.setModelSettings(task.settings))
                {
                    HandleError("Failed to update model settings in space.");
                }

                // Each dictionary entry is written with one call keyed by its name, with a
                // cancellation check before every entry.
                foreach (var elem in task.elements)
                {
                    CheckCancellation(token);
                    if (false == targetSpace.setGradingElements(elem.Key, elem.Value))
                    {
                        HandleError("Failed to update element:" + elem.Key);
                    }
                }

                targetSpace.commitTransaction();
            }

            CheckCancellation(token);
            // Runs only after the using block has disposed the space, passing the URI captured
            // inside the transaction.
            BrironoController.OpenModel(spaceUri);
        }

        public bool IsFailed
        {
            get
            {
                return launchTask != null && launchTask.IsFaulted;
            }
        }
        /// <summary>
        /// IsCompleted is already true for faulted and canceled tasks, so this is true for any
        /// finished task and false before Run.
        /// </summary>
        public bool IsEnded
        {
            get
            {
                return launchTask != null && (launchTask.IsFaulted || launchTask.IsCompleted);//taskstatus is not used because of delay between
            }
        }

        /// <summary>
        /// The task and token source are disposed only when called from Dispose(); the listed
        /// fields are cleared on either path, and disposedValue makes repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (launchTask != null)
                    {
                        launchTask.Dispose();
                        launchTask = null;
                    }
                    if (cancelSource != null)
                    {
                        cancelSource.Dispose();
                        cancelSource = null;
                    }
                }
                elements = null;
                points = null;
                edgeLockFlags = null;
                nbrs = null;
                visibilities = null;
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
