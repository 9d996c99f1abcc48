/*
 * Joins the database's top active transaction when one exists, or otherwise starts one; with
 * useTransaction false it always starts its own open-close transaction. Commit and Dispose act
 * only on a transaction the wrapper started itself.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Safety wrapper
    /// AcDbTransactionManager::startOpenCloseTransaction()
    /// </summary>
    internal class SafeTransaction:System.IDisposable
    {
        public Transaction Trans { get; private set; }
        private bool ownTransaction;

        public static SafeTransaction GetTransaction(Database db, bool useTransaction = true)
        {
            if (useTransaction)
            {
                bool hasActiveTransactions = db.TransactionManager.NumberOfActiveTransactions > 0;
                Transaction t = hasActiveTransactions ? db.TransactionManager.TopTransaction : db.TransactionManager.StartTransaction();
                // Changes made through a joined transaction take effect only when the outer
                // transaction commits.
                return new SafeTransaction { Trans = t, ownTransaction = !hasActiveTransactions };
            }
            else
            {
                OpenCloseTransaction t = db.TransactionManager.StartOpenCloseTransaction();
                return new SafeTransaction { Trans = t, ownTransaction = true };
            }
        }

        public DBObject GetObject(ObjectId oid, OpenMode mode)
        {
            return Trans.GetObject(oid, mode);
        }

        public void Commit()
        {
            if (ownTransaction)
                Trans.Commit();
        }

        public void Dispose()
        {
            if (ownTransaction)
                Trans.Dispose();
        }
    }
}
