using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace Autodesk.Civil.Brirono.Data
{
    /// <summary>
    /// This is a safeguard for locking the document for a particular operation
    /// </summary>
    class SafeDocLock : IDisposable
    {
        // This field stores the document lock obtained in LockDocument
        DocumentLock docLock;
        /// <summary>
        /// Locks the document for writing if it is not already write-locked
        /// </summary>
        /// <param name="doc"></param>
        public static SafeDocLock LockDocument(Document doc)
        {
            // What is the current lockmode of the document
            var lockMode = doc.LockMode();
            // Only takes a write lock when the document lacks one. Under an existing write lock
            // nothing is held and Dispose does nothing, so the outer lock is left alone.
            switch (lockMode)
            {
                case DocumentLockMode.None:
                case DocumentLockMode.NotLocked:
                case DocumentLockMode.Read:
                    return new SafeDocLock() { docLock = doc.LockDocument(DocumentLockMode.Write, "AECCGRADINGOPTMODELESS", Strings.CMD_GRADING_OPT_MODELESS, false) };
                default:
                    break;
            }

            return new SafeDocLock() { docLock = null };
        }

        /// <summary>
        /// Implements IDisposable interface
        /// </summary>
        public void Dispose()
        {
            if (docLock != null)
            {
                docLock.Dispose();
            }
        }
    }
}
