using System;
using System.Collections.Generic;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Asks the host to draw again what the plug-in changed: grips, entities, the display.
    /// </summary>
    internal static class RegenUtils
    {
        // Entities (by their old id pointer) to draw again with the next display update.
        private static readonly HashSet<IntPtr> queued = new HashSet<IntPtr>();

        public static void RedrawGrips()
        {
            FlushGraphics();
        }

        public static void UpdateDisplay()
        {
            queued.Clear();
            FlushGraphics();
        }

        public static void QueueForRegen(IntPtr objectIdPtr)
        {
            queued.Add(objectIdPtr);
        }

        private static void FlushGraphics()
        {
            Application.DocumentManager.MdiActiveDocument?.TransactionManager.QueueForGraphicsFlush();
        }
    }
}
