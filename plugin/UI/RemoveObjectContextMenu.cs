/*
 * Builds a right-click menu entry that offers to remove classified objects in the current
 * pickfirst selection. On each popup it clears its items and reads every selected object's
 * property sets inside a read-only open/close transaction. For each object it records the handle
 * together with the category that each set resolves to. When at least one object is classified, it
 * adds one RemoveObjectMenuItem that carries the handle-to-category map, and the label names the
 * category only when exactly one object qualifies.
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
using Autodesk.Civil.Internal;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using System;
using System.Collections.Generic;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcTerrainOpt = Autodesk.Civil.Brirono;

namespace Autodesk.Civil.Brirono.UI
{
    class RemoveObjectContextMenu : ContextMenuExtension
    {
        public RemoveObjectContextMenu()
        {
            this.Popup += OnPopup;
        }

        private void OnPopup(object sender, EventArgs e)
        {
            RemoveObjectContextMenu parent = sender as RemoveObjectContextMenu;

            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            // Items are cleared before the version check, so a stale entry from an earlier popup
            // never survives when the document is rejected.
            parent.MenuItems.Clear();

            if (doc.IsIncompatibleGoVersion())
                return;

            // SelectImplied reads the selection made before the right-click; with nothing selected
            // the status is not OK and the menu stays empty.
            PromptSelectionResult result = doc.Editor.SelectImplied();
            if (result.Status == PromptStatus.OK)
            {
                ObjectId[] selectedEntities = result.Value.GetObjectIds();
                // Keyed by handle, so an object with several classified property sets appears
                // once, and a later set overwrites the category stored for it.
                Dictionary<Handle, ElementCategoryTypeUI> workingHandles = new Dictionary<Handle, ElementCategoryTypeUI>();
                // Holds the last classified category seen. It is read only when exactly one object
                // qualified, and then every assignment came from that object, so it equals that
                // object's stored category.
                ElementCategoryTypeUI selectedTool = ElementCategoryTypeUI.Unclassified;

                using (OpenCloseTransaction trans = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (ObjectId id in selectedEntities)
                    {
                        DBObject checkObject = trans.GetObject(id, OpenMode.ForRead);
                        ObjectIdCollection propSets = PropertyDataServices.GetPropertySetDefinitionsUsed(checkObject);

                        foreach (ObjectId propSetId in propSets)
                        {
                            ElementCategoryTypeUI workingTool = ElementCategoryTypeExtensions.GetCategoryType(trans, propSetId, checkObject);
                            if (workingTool != ElementCategoryTypeUI.Unclassified)
                            {
                                workingHandles[checkObject.Handle] = workingTool;
                                selectedTool = workingTool;
                            }
                        }
                    }
                }

                if (workingHandles.Count > 0)
                {
                    string name = "";
                    // For example, two qualifying objects give the plural label, while one gives
                    // the singular format filled with its category's display name.
                    if (workingHandles.Count == 1)
                        name = string.Format(AcTerrainOpt.Strings.REMOVE_GRADING_OBJECT, selectedTool.GetDisplayName());
                    else
                        name = AcTerrainOpt.Strings.REMOVE_GRADING_OBJECTS;
                    parent.MenuItems.Add(new RemoveObjectMenuItem(name, workingHandles));
                }
            }
        }
    }
}
