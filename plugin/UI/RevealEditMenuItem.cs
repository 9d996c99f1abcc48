/*
 * Menu entry that selects a reveal for editing from the context menu. On click, with an active
 * document and a valid stored property set id, it asks CommonUI to select the building pad at the
 * stored reveal index. It then opens the object that the property set is attached to for write and
 * marks its graphics modified so it redraws. Graphics are flushed before the transaction commits.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Civil.Brirono.Command;
using Autodesk.Civil.Brirono.Data;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using System;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.Civil.Brirono.UI
{
    class RevealEditMenuItem : MenuItem
    {
        /// <summary>
        /// psetId is the building-pad property set, not the entity; childIndex is the reveal's
        /// Index.
        /// </summary>
        public RevealEditMenuItem(string text, ObjectId psetId, int childIndex) :
            base(text)
        {
            Id = psetId;
            ChildIndex = childIndex;
            this.Click += HandleClick;
        }

        public ObjectId Id { get; set; }
        public int ChildIndex { get; set; }

        public void HandleClick(object sender, EventArgs args)
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                if (Id.IsValid)
                {
                    // Selection happens before the lock and transaction, so the UI changes even if
                    // the redraw step finds no entity.
                    CommonUI.SelectInUI(new SelectionId { type = ElementCategoryTypeUI.BuildingPad, itemId = Id.Handle.ToString(), childIndex = ChildIndex });

                    using (SafeDocLock.LockDocument(doc))
                    {
                        using (SafeTransaction trans = SafeTransaction.GetTransaction(Id.Database, true))
                        {
                            PropertySet pset = trans.GetObject(Id, OpenMode.ForRead) as PropertySet;
                            // Write access is needed for RecordGraphicsModified; nothing else on
                            // the entity is changed.
                            Entity objectAttachedTo = trans.GetObject(pset.ObjectAttachedTo, OpenMode.ForWrite) as Entity;

                            if (objectAttachedTo != null)
                            {
                                objectAttachedTo.RecordGraphicsModified(true);
                                doc.TransactionManager.EnableGraphicsFlush(true);
                                doc.TransactionManager.QueueForGraphicsFlush();
                            }

                            trans.Commit();
                        }
                    }
                }
            }
        }
    }
}
