using System;
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Asks the host to draw again what the plug-in changed: grips, entities, the display.
    /// </summary>
    internal static class RegenUtils
    {
        public static void RedrawGrips()
        {
            FlushGraphics();
        }

        public static void UpdateDisplay()
        {
            FlushGraphics();
        }

        /// <summary>
        /// The entity behind the id is drawn again with the next display update.
        /// </summary>
        public static void QueueForRegen(IntPtr objectIdPtr)
        {
            ObjectId id = new ObjectId(objectIdPtr);
            using (Transaction t = id.Database.TransactionManager.StartOpenCloseTransaction())
            {
                ((Entity)t.GetObject(id, OpenMode.ForWrite)).RecordGraphicsModified(true);
                t.Commit();
            }
            FlushGraphics();
        }

        private static void FlushGraphics()
        {
            Application.DocumentManager.MdiActiveDocument?.TransactionManager.QueueForGraphicsFlush();
        }
    }
}
