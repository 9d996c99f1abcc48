/*
 * Menu entry that removes one reveal from an entity, plus the shared RemoveReveal routine that the
 * delete grip also calls. RemoveReveal acts only when the entity belongs to the active document's
 * database. Under a document lock and a write transaction it reads the object's RevealData,
 * removes the chosen reveal and writes the data back. It then moves or clears the UI selection so
 * it points at the same remaining reveal or at none, and finally flushes graphics and commits.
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
    class RevealDeleteMenuItem: MenuItem
    {
        /// <summary>
        /// entityId is the object carrying the reveals; childIndex is the reveal index that
        /// RemoveReveal receives.
        /// </summary>
        public RevealDeleteMenuItem(string text, ObjectId entityId, int childIndex):
            base(text)
        {
            Id = entityId;
            ChildIndex = childIndex;
            this.Click += HandleClick;
        }

        public ObjectId Id { get; set; }
        public int ChildIndex { get; set; }

        public void HandleClick(object sender, EventArgs args)
        {
            RemoveReveal(Id, ChildIndex);
        }

        #region Static Methods
        internal static void RemoveReveal(ObjectId entityId, int childIndex)
        {
            if (entityId.IsValid)
            {
                Document doc = AcAp.DocumentManager.MdiActiveDocument;
                // Ids from another open drawing are ignored, because the lock and transaction are
                // taken on the active document.
                if (doc != null && doc.Database == entityId.Database)
                {
                    using (SafeDocLock.LockDocument(doc))
                    using (SafeTransaction trans = SafeTransaction.GetTransaction(entityId.Database, true))
                    {
                        Autodesk.AutoCAD.ApplicationServices.TransactionManager mgr = doc.TransactionManager;

                        Entity entity = trans.GetObject(entityId, OpenMode.ForRead) as Entity;

                        RevealData masterData = RevealData.GetRevealData(entity, trans.Trans);
                        // childIndex is used as a position in the Reveals array.
                        Reveal reveal = masterData.Reveals[childIndex];
                        if (reveal != null)
                        {
                            masterData.RemoveReveal(reveal);
                            if (RevealData.SetRevealData(entity, masterData, trans.Trans))
                            {
                                SelectionId[] sids = DocumentDrawingStateExtention.GetDrawingState(doc).gfState.selectedItems;
                                // Only a single selected item on the same pad at or after the
                                // removed reveal is adjusted. For example, removing reveal 2 while
                                // 4 is selected selects 3, selecting 2 itself becomes -1, and a
                                // selected 1 is left alone.
                                if (sids != null && sids.Length == 1 && sids[0].type == ElementCategoryTypeUI.BuildingPad && sids[0].itemId == masterData.ParentItemId && sids[0].childIndex >= reveal.Index)
                                {
                                    CommonUI.SelectInUI(new SelectionId { type = ElementCategoryTypeUI.BuildingPad, itemId = masterData.ParentItemId, childIndex = (sids[0].childIndex == reveal.Index) ? -1 : sids[0].childIndex - 1 });
                                }
                            }
                        }

                        // Runs whether or not a reveal was removed, queuing a graphics flush
                        // before the commit.
                        mgr.EnableGraphicsFlush(true);
                        mgr.QueueForGraphicsFlush();
                        trans.Commit();
                    }
                }
            }
        }
        #endregion
    }
}
