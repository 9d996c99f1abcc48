/*
 * Keeps a per-document, in-memory model of grading elements, grouped into ElementCategory arrays,
 * in step with the AutoCAD drawing, and publishes it to UI listeners through events. ConnectToApp
 * hooks the document manager, and each activated document has its command, selection and database
 * events attached once, tracked by DrawingState.documentEventsConnected. Database handlers only
 * record ids or handles in the DrawingState added, modified and removed sets. HandleStateChanges
 * runs when a command ends, is cancelled or fails, or when the document unlocks; it turns those
 * records into element removals, updates and additions, resorts zones, and raises
 * ElementRefreshed, SelectedIdsChanged and ModelDataChanged. The notifying flag stops new
 * recording while that work runs, and ChangeColor, ChangeProperty and SelectInDwg carry UI edits
 * back into the drawing.
 */
using Autodesk.Civil.Brirono.Data;
using NLog;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using acApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Linq;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using Autodesk.AutoCAD.DatabaseServices;
using DBObject = Autodesk.AutoCAD.DatabaseServices.DBObject;
using Autodesk.Aec.PropertyData.DatabaseServices;
using static Autodesk.Civil.Brirono.GfPropertyDefExtention;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System.Diagnostics;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using System.ComponentModel;
using System.Reflection;
using static Autodesk.Civil.Brirono.GradingObject;
using AeccApplicationServices.ApplicationServices.Core;
using Autodesk.Aec.DatabaseServices;
using Autodesk.AutoCAD.Windows;
using Newtonsoft.Json;


namespace Autodesk.Civil.Brirono
{
    class DwgConnector
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Signature for SelectedIdsChanged, which HandleSelectionChanged and SelectInUI raise with
        /// the current State.selectedItems array.
        /// </summary>
        public delegate void SelectedIdsChangedHandler(SelectionId[] selectedIds);
        public event SelectedIdsChangedHandler SelectedIdsChanged;
        /// <summary>
        /// Signature for ElementRefreshed, which carries the whole category array, not only what
        /// changed; it is raised on activation, after element changes and after a colour resync.
        /// </summary>
        public delegate void ElementRefreshedHandler(ElementCategory[] categories);
        public event ElementRefreshedHandler ElementRefreshed;
        /// <summary>
        /// Signature for GfElementToBeChanged; fromCommonUI is true only while ChangeProperty is
        /// writing the property set itself.
        /// </summary>
        public delegate void GfElementChangedHandler(PropertySet propertySet, bool fromCommonUI);
        public event GfElementChangedHandler GfElementToBeChanged;
        /// <summary>
        /// Signature for ModelDataChanged, raised by HandleModelDataChanged after the slope limits
        /// and unit flag have been reread from the drawing.
        /// </summary>
        public delegate void ModelDataChangedHandler(ModelData data);
        public event ModelDataChangedHandler ModelDataChanged;

        public static readonly uint WM_PROCESS_STATE_CHANGE = Win32API.WM_USER + 3246;

        /// <summary>
        /// True while HandleStateChanges runs and while GfElementToBeChanged is being raised; the
        /// append, unappend, erase and modify handlers do nothing while it is set, so objects
        /// touched during that work are not queued again.
        /// </summary>
        private bool notifying = false;

        /// <summary>
        /// Set only around UpdateDrawingObject in ChangeProperty and passed on as fromCommonUI, so
        /// listeners can tell edits made through this class from edits made by drawing commands.
        /// </summary>
        private bool commonUIUpdating = false;
        /// <summary>
        /// While true, HandleSelectionChanged leaves State.selectedItems as it is instead of
        /// rebuilding it from the AutoCAD pickfirst set; SelectInDwg turns it on around
        /// SetImpliedSelection so the selection event it triggers does not overwrite the ids the UI
        /// chose.
        /// </summary>
        public bool KeepSelectedItems { get ; set; }
        /// <summary>
        /// Set when a selection change arrives while the document is locked;
        /// DocumentLockModeChanged and HandleStateChanges pick it up later and it is cleared once
        /// the change is handled.
        /// </summary>
        private bool selectionChangePending = false;
        //This is important to guarantee the sequence of the category for serialization
        private static readonly ElementCategoryTypeUI[] SequenceOfCategory =
        {
            ElementCategoryTypeUI.BuildingPad,
            ElementCategoryTypeUI.Pathway,
            ElementCategoryTypeUI.Pond,
            ElementCategoryTypeUI.RetainingWall,
            ElementCategoryTypeUI.Curb,
            ElementCategoryTypeUI.SurfaceZone,
            ElementCategoryTypeUI.ExclusionZone,
            ElementCategoryTypeUI.GradingLimit,
            ElementCategoryTypeUI.AlignedEdge,
            ElementCategoryTypeUI.BendLine,
            ElementCategoryTypeUI.DrainLine,
            ElementCategoryTypeUI.RidgeLine,
            ElementCategoryTypeUI.LowPoint,
            ElementCategoryTypeUI.BoundedPoint,
            ElementCategoryTypeUI.Offset
        };

        /// <summary>
        /// Looked up again on every access, so it always belongs to whichever document is active at
        /// that moment, not to the document whose event is being handled.
        /// </summary>
        private DrawingState DwgState => acApp.DocumentManager.MdiActiveDocument.GetDrawingState();

        /// <summary>
        /// The active document's model: its categories, selectedItems, modelData and colour picker
        /// options.
        /// </summary>
        public GfState State => DwgState.gfState;

        /// <summary>
        /// Attach these application-level handlers before any document is used; DisconnectFromApp
        /// removes the same set.
        /// </summary>
        public void ConnectToApp()
        {
            acApp.DocumentManager.DocumentActivated += DocumentActivated;
            acApp.DocumentManager.DocumentToBeDeactivated += DocumentToBeDestroyedOrDeactivated;
            acApp.DocumentManager.DocumentToBeDestroyed += DocumentToBeDestroyedOrDeactivated;
            acApp.DocumentManager.DocumentLockModeChanged += DocumentLockModeChanged;
            acApp.SystemVariableChanged += SystemVariableChanged; ;
            // Routes every GfElementToBeChanged notification to the property-change logger as well
            // as to outside subscribers.
            GfElementToBeChanged += GfElementPropertyChangeADPLogger.OnGfElementToBeChanged;
            // A document that is already active when the plug-in connects raises no
            // DocumentActivated event, so it is set up here directly.
            if (acApp.DocumentManager.MdiActiveDocument != null)
            {
                OnDocumentActivated(acApp.DocumentManager.MdiActiveDocument);
            }
        }

        /// <summary>
        /// Per-document and per-database handlers are not detached here;
        /// DocumentToBeDestroyedOrDeactivated removes those.
        /// </summary>
        public void DisconnectFromApp()
        {
            acApp.SystemVariableChanged -= SystemVariableChanged;
            acApp.DocumentManager.DocumentLockModeChanged -= DocumentLockModeChanged;
            acApp.DocumentManager.DocumentActivated -= DocumentActivated;
            acApp.DocumentManager.DocumentToBeDeactivated -= DocumentToBeDestroyedOrDeactivated;
            acApp.DocumentManager.DocumentToBeDestroyed -= DocumentToBeDestroyedOrDeactivated;
            GfElementToBeChanged -= GfElementPropertyChangeADPLogger.OnGfElementToBeChanged;
        }

        /// <summary>
        /// Called only from OnDocumentActivated, behind the documentEventsConnected flag, so each
        /// handler is attached at most once per document.
        /// </summary>
        public void ConnectToDoc(Document doc)
        {
            doc.ImpliedSelectionChanged += SelectionChanged;
            doc.CommandWillStart += CommandWillStart;
            doc.CommandEnded += CommandEnded;
            doc.CommandCancelled += CommandCancelled;
            doc.CommandFailed += CommandFailed;
        }

        public void DisconnectFromDoc(Document doc)
        {
            doc.CommandFailed -= CommandFailed;
            doc.CommandCancelled -= CommandCancelled;
            doc.CommandEnded -= CommandEnded;
            doc.CommandWillStart -= CommandWillStart;
            doc.ImpliedSelectionChanged -= SelectionChanged;
        }

        /// <summary>
        /// The object events fill the pending-change sets that HandleStateChanges drains; BeginSave
        /// writes reset zone priorities just before the drawing is saved.
        /// </summary>
        public void ConnectToDb(Database db)
        {
            db.ObjectAppended += ObjectAppended;
            db.ObjectUnappended += ObjectUnappended;

            db.ObjectErased += ObjectErased;
            db.ObjectModified += ObjectModified;
            db.ObjectOpenedForModify += PropertySet_OpenedForModify;
            db.BeginSave += OnBeginSaveDatabase;
        }

        public void DisconnectFromDb(Database db)
        {
            db.BeginSave -= OnBeginSaveDatabase;
            db.ObjectOpenedForModify -= PropertySet_OpenedForModify;
            db.ObjectAppended -= ObjectAppended;
            db.ObjectUnappended -= ObjectUnappended;

            db.ObjectErased -= ObjectErased;
            db.ObjectModified -= ObjectModified;
        }

        /// <summary>
        /// Only the LIGHTGLYPHDISPLAY variable triggers a colour resync, and the name match is
        /// exact and case-sensitive.
        /// </summary>
        private void SystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            if (e.Name.Equals("LIGHTGLYPHDISPLAY"))
            {
                SyncEntityColor();
                Logger.Info("Sync color for active document successfully.");
            }
        }

        private void DocumentLockModeChanged(object sender, DocumentLockModeChangedEventArgs e)
        {
            // Changes recorded while the active document was locked are flushed here once it
            // unlocks, and so is a selection change that HandleSelectionChanged put off.
            if(e.CurrentMode == DocumentLockMode.NotLocked && e.Document == acApp.DocumentManager.MdiActiveDocument)
            {
                // DWG is opened in new instance. Or current DWG is re-opened.
                DrawingState dwgState = DwgState;
                // The flush only runs when at least one set holds something or a model-data or
                // selection update is waiting, so a bare unlock costs nothing.
                if (dwgState.objectsAdded.Count > 0
                 || dwgState.objectsModified.Count > 0
                 || dwgState.entitiesAdded.Count > 0
                 || dwgState.entitiesModified.Count > 0
                 || dwgState.objectsRemoved.Count > 0
                 || dwgState.entitiesRemoved.Count > 0
                 || dwgState.modelDataChanged
                 || selectionChangePending)
                {
                    // Data is loaded!
                    HandleStateChanges();
                }
            }
        }

        private void DocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            OnDocumentActivated(e.Document);
        }

        /// <summary>
        /// Each activation rebuilds the category array from the whole database and marks model data
        /// as changed, so the next HandleStateChanges also publishes the slope limits and unit
        /// flag; documents flagged as incompatible are skipped completely.
        /// </summary>
        private void OnDocumentActivated(Document doc)
        {
            if (doc != null && doc.Database != null && !doc.IsIncompatibleGoVersion())
            {
                DrawingState state = doc.GetDrawingState();

                // This replaces the earlier array instead of merging with it, so changes made
                // while the document was not active still show up.
                state.gfState.categories = CollectObjectsInDb(doc);

                state.modelDataChanged = true;

                // Handlers stay attached until deactivation clears the flag, so activating the
                // document again attaches them again without doubling them.
                if (!state.documentEventsConnected)
                {
                    ConnectToDoc(doc);
                    ConnectToDb(doc.Database);
                    state.documentEventsConnected = true;
                }
                // Raised even when the drawing holds no grading objects, so listeners receive an
                // empty array and clear their lists.
                ElementRefreshed?.Invoke(state.gfState.categories);
            }
        }
        /// <summary>
        /// Because database handlers are detached on deactivation, nothing is recorded for an
        /// inactive document; OnDocumentActivated rebuilds its model from the database when it
        /// becomes active again.
        /// </summary>
        private void DocumentToBeDestroyedOrDeactivated(object sender, DocumentCollectionEventArgs e)
        {
            var doc = e.Document;
            if (doc != null && doc.Database != null && !doc.IsIncompatibleGoVersion())
            {
                DrawingState state = doc.GetDrawingState();
                if (state.documentEventsConnected)
                {
                    var db = doc.Database;
                    DisconnectFromDb(db);
                    DisconnectFromDoc(e.Document);
                    state.documentEventsConnected = false;
                }
            }
        }

        /// <summary>
        /// Only the three named commands lock the property palette: it is made read-only when one
        /// starts and editable when it ends. A hidden palette that is still editable is left alone,
        /// but a read-only palette is always made editable again at the end, even when hidden.
        /// </summary>
        void HandlePropertyPanelStatus(string commandName, bool toEnableEditable)
        {
            if ((commandName == "AECCGRADINGOPTREVEAL" || commandName == "AECCGRADINGOPTINCLINATIONDIRECTION" || commandName == "GRIP_STRETCH"))
            {
                if (PropertyPalette.Instance().Visible || !PropertyPalette.Instance().Editable)
                {
                    PropertyPalette.Instance().Editable = toEnableEditable;
                }
            }
        }

        private void CommandWillStart(object obj, CommandEventArgs e)
        {
            // Recorded changes are not flushed at command start; they accumulate until one of the
            // three end events below.
            HandlePropertyPanelStatus(e.GlobalCommandName, false);            
        }

        private void CommandEnded(object obj, CommandEventArgs e)
        {
            // Ended, cancelled and failed commands are handled the same way, so a partly applied
            // command still has its changes reflected in the model.
            HandlePropertyPanelStatus(e.GlobalCommandName, true);
            HandleStateChanges();
        }

        private void CommandCancelled(object obj, CommandEventArgs e)
        {
            HandlePropertyPanelStatus(e.GlobalCommandName, true);
            HandleStateChanges();
        }

        private void CommandFailed(object obj, CommandEventArgs e)
        {
            HandlePropertyPanelStatus(e.GlobalCommandName, true);
            HandleStateChanges();
        }

        /// <summary>
        /// removed holds property-set handle strings. Every handle that is found is deleted from
        /// the set, and whatever is left matched no element. Example: removed {"1A","2B"} with a
        /// Pond category holding 1A and 3C leaves Pond holding only 3C, the set as {"2B"}, and
        /// returns true.
        /// </summary>
        private bool RemoveElements(ElementCategory[] categories, HashSet<string> removed)
        {
            // With an empty set no category is scanned.
            if (removed.Count == 0)
            {
                return false;
            }
            bool changed = false;
            foreach (var category in categories)
            {
                Element[] elements = Array.FindAll(category.items, item => removed.Contains(item.id));
                if (elements.Length != 0)
                {
                    category.items = Array.FindAll(category.items, item => !elements.Contains(item));
                    foreach (var element in elements)
                    {
                        removed.Remove(element.id);
                    }
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// The element is looked up in the category of its current type by property-set handle and
        /// refreshed with CopyFrom. An id found nowhere, or a category missing from the array,
        /// gives false and adds nothing; adding belongs to AddElements. needResort reports a
        /// changed zone priority, and selectionChanged is set when a zone moves between categories.
        /// </summary>
        private bool UpdateElement(ElementCategory[] categories, GradingObject gradingObject, out bool needResort, ref bool selectionChanged)
        {
            bool updated = false;
            needResort = false;
            ElementCategoryTypeUI categoryType = gradingObject.GetCategoryType();
            var category = Array.Find(categories, cat => cat.type == categoryType);
            if (category != null)
            {
                // Elements are keyed by the handle of their property set, not of the entity it is
                // attached to.
                string id = gradingObject.PSObjId.Handle.ToString();
                var element = Array.Find(category.items, item => item.id == id);
                if (element != null)
                {
                    if (element is Zone zone)
                    {
                        // Compared before CopyFrom, while the element still holds the priority it
                        // had before the change.
                        needResort = (int)gradingObject.ElementInfo.properties[PropNames.Priority] != zone.priority;
                    }
                    element.CopyFrom(gradingObject);
                    updated = true;
                }
                else if (gradingObject.ToolType == ToolType.Zone)
                {
                    // A zone may have moved between the surface zones and the grading limits.
                    ElementCategoryTypeUI oppositeType = categoryType == ElementCategoryTypeUI.GradingLimit ? ElementCategoryTypeUI.SurfaceZone : ElementCategoryTypeUI.GradingLimit;
                    // An opposite zone category that the drawing does not have holds no element.
                    var opposite = Array.Find(categories, cat => cat.type == oppositeType);
                    // A zone whose grading-limit setting changed is still sitting in the other
                    // category. If it is found there, it is updated in place, taken out of that
                    // category and appended to the end of its new one.
                    element = opposite == null ? null : Array.Find(opposite.items, item => item.id == id);
                    if (element != null)
                    {
                        element.CopyFrom(gradingObject);
                        opposite.items = Array.FindAll(opposite.items, item => !ReferenceEquals(item, element));
                        var items = new Element[category.items.Length + 1];
                        category.items.CopyTo(items, 0);
                        items[category.items.Length] = element;
                        category.items = items;
                        updated = true;
                        // A SelectionId carries the category type, so a selected zone that moved
                        // has to have its selection rebuilt.
                        selectionChanged = true;
                    }
                }
            }
            return updated;
        }

        /// <summary>
        /// Rereads each element's display colour from the entity its property set is attached to,
        /// using GradingObject.ResolveColor, and updates any RGB that differs in place.
        /// ElementRefreshed is raised only if at least one colour changed. Only AutoCAD runtime
        /// exceptions are swallowed, because of the Exception alias; others propagate.
        /// </summary>
        private void SyncEntityColor()
        {
            try
            {
                Document doc = acApp.DocumentManager.MdiActiveDocument;
                Database database = doc.Database;
                DrawingState state = DrawingState.Get(doc);
                bool changed = false;
                // The open-close transaction is only used for reading and is disposed without
                // being committed.
                using (var tr = doc.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (var category in state.gfState.categories)
                    {
                        foreach (var element in category.items)
                        {
                            // Element ids are handle strings parsed as hexadecimal; GetObjectId is
                            // called with createIfNotFound false, so an unknown handle yields an
                            // invalid id and is skipped.
                            var objId = database.GetObjectId(false, new Handle(Convert.ToInt64(element.id, 16)), 0);
                            if (objId.IsValid)
                            {
                                if (tr.GetObject(objId, OpenMode.ForRead) is PropertySet ps)
                                {
                                    var color = GradingObject.ResolveColor(tr.GetObject(ps.ObjectAttachedTo, OpenMode.ForRead) as Entity, tr);
                                    if (color.R != element.color.r || color.G != element.color.g || color.B != element.color.b)
                                    {
                                        element.color.r = color.R;
                                        element.color.g = color.G;
                                        element.color.b = color.B;
                                        changed = true;
                                    }
                                }
                            }
                        }
                    }
                }
                if (changed)
                {
                    ElementRefreshed?.Invoke(state.gfState.categories);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ids that do not resolve to a grading object are skipped. needResort is true if any
        /// single zone changed priority, so the zone categories are sorted at most once per flush.
        /// </summary>
        private bool UpdateElements(ElementCategory[] categories, IEnumerable<ObjectId> objIds, out bool needResort, ref bool selectionChanged)
        {
            bool changed = false;
            needResort = false;
            foreach (var objId in objIds)
            {
                var gradingObject = GetGradingObject(objId);
                if (gradingObject != null && UpdateElement(categories, gradingObject, out bool elementNeedResort, ref selectionChanged))
                {
                    changed = true;
                    if (elementNeedResort)
                    {
                        needResort = true;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Each resolvable id gets a new element appended to the end of its category. A category
        /// the drawing did not have yet is created and appended to the end of the array, after
        /// those built in SequenceOfCategory order. Example: with two categories and a first curb,
        /// the array grows to three, with Curb last.
        /// </summary>
        private bool AddElements(GfState state, IEnumerable<ObjectId> objIds)
        {
            bool added = false;
            foreach (var objId in objIds)
            {
                var gradingObject = GetGradingObject(objId);
                if (gradingObject != null)
                {
                    var category = Array.Find(state.categories, cat => cat.type == gradingObject.GetCategoryType());
                    if (category == null)
                    {
                        var categories = new ElementCategory[state.categories.Length + 1];
                        state.categories.CopyTo(categories, 0);
                        category = new ElementCategory()
                        {
                            type = gradingObject.GetCategoryType(),
                            items = new Element[0],
                        };
                        categories[state.categories.Length] = category;
                        state.categories = categories;
                    }
                    var element = GradingObjectToElement(gradingObject);
                    var items = new Element[category.items.Length + 1];
                    category.items.CopyTo(items, 0);
                    items[category.items.Length] = element;
                    category.items = items;
                    added = true;
                }
            }
            return added;
        }

        /// <summary>
        /// Check the changes in entity layer.
        /// 
        /// This function should be called when the data is still available.
        /// </summary>
        /// <param name="dwgState">The runtime state information</param>
        private void HandleEntityChanges(DrawingState dwgState)
        {
            // Elements are keyed by property set, so entity-level records are turned into
            // property-set records here. This has to happen while the objects can still be opened,
            // which is why it runs first in HandleStateChanges.
            Database database = acApp.DocumentManager.MdiActiveDocument.Database;
            using (var tr = SafeTransaction.GetTransaction(database))
            {
                // Entities erased since they were recorded are skipped, because their property
                // sets cannot be read as live objects here.
                foreach (ObjectId entityId in dwgState.entitiesAdded)
                {
                    if (!entityId.IsErased)
                    {
                        foreach (ObjectId psId in PropertyDataServices.GetPropertySets(tr.GetObject(entityId, OpenMode.ForRead)))
                        {
                            dwgState.objectsAdded.Add(psId);
                        }
                    }
                }
                // Each entity list is cleared once it has been transferred, so the same entity is
                // not turned into property-set records twice.
                dwgState.entitiesAdded.Clear();
                foreach (ObjectId entityId in dwgState.entitiesModified)
                {
                    if (!entityId.IsErased)
                    {
                        foreach (ObjectId psId in PropertyDataServices.GetPropertySets(tr.GetObject(entityId, OpenMode.ForRead)))
                        {
                            dwgState.objectsModified.Add(psId);
                        }
                    }
                }
                dwgState.entitiesModified.Clear();
                // Removed entities are stored as handle strings, not ObjectIds, and are converted
                // back through the database.
                foreach (string handleStr in dwgState.entitiesRemoved)
                {
                    // Entity is erased, so 'reopen for read' is required
                    var obj = database.GetObjectId(false, new Handle(Convert.ToInt64(handleStr, 16)), 0);
                    // The third argument opens the object even though it is erased, so its
                    // property sets can still be listed.
                    Entity ent = tr.Trans.GetObject(obj, OpenMode.ForRead, true) as Entity;

                    foreach (ObjectId psId in PropertyDataServices.GetPropertySets(ent))
                    {
                        // Converted to the handle string form that RemoveElements compares against
                        // element ids.
                        dwgState.objectsRemoved.Add(psId.Handle.ToString()); // PSObjId is used at dwgState.objectsRemoved
                    }
                }
                dwgState.entitiesRemoved.Clear();
            }
        }

        /// <summary>
        /// Record all data changes into state.gfState.categories.
        /// </summary>
        internal void HandleStateChanges(bool force = false)
        {
            // Drains every pending record for the active document in a fixed order: entities to
            // property sets, then removals, updates and additions, then a zone resort and the
            // notifications. force skips the lock check in HandleSelectionChanged.
            try
            {
                // Set first so that objects opened during processing are not recorded again by the
                // database handlers.
                notifying = true;
                Document doc = acApp.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    DrawingState dwgState = DwgState;
                    bool changed = false;
                    bool selectionChanged = false;

                    // Must run before the three steps below so the property sets of changed
                    // entities are part of what they process.
                    HandleEntityChanges(dwgState);

                    // A removed element might have been selected, so any removal, or a deferred
                    // selection event, forces the selection to be rebuilt.
                    if (dwgState.objectsRemoved.Count > 0 || selectionChangePending)
                    {
                        selectionChanged = true;
                    }

                    if (RemoveElements(dwgState.gfState.categories, dwgState.objectsRemoved))
                    {
                        // Data is changed!
                        changed = true;
                    }

                    // needResort comes only from updates; elements added below are appended
                    // unsorted.
                    if (UpdateElements(dwgState.gfState.categories, dwgState.objectsModified, out bool needResort, ref selectionChanged))
                    {
                        // Data is changed!
                        changed = true;
                    }

                    if (AddElements(dwgState.gfState, dwgState.objectsAdded))
                    {
                        // Data is changed!
                        changed = true;
                    }

                    // Clear record
                    dwgState.objectsAdded.Clear();
                    // All three sets are emptied even when some ids matched nothing, so
                    // unresolvable records do not build up across flushes.
                    dwgState.objectsModified.Clear();
                    dwgState.objectsRemoved.Clear();

                    // PriorityComparer(false) reorders each zone category holding more than one
                    // item; a single zone or an empty category has nothing to sort.
                    if (needResort)
                    {
                        // Only zones in surface or low limit are sensitive to sorting
                        ElementCategoryTypeUI[] types = { ElementCategoryTypeUI.SurfaceZone, ElementCategoryTypeUI.GradingLimit };
                        foreach (var typeUI in types)
                        {
                            // A zone category that the drawing does not have is skipped.
                            var cat = State.categories.FirstOrDefault(cat => cat.type == typeUI);
                            if (cat != null && cat.items.Length > 1)
                            {
                                var list = cat.items.ToList();
                                var compare = new PriorityComparer(false);
                                list.Sort(compare);
                                cat.items = list.ToArray();
                            }
                        }
                    }

                    //Force the Grading Studio panel to be refreshed.
                    if (changed)
                    {
                        // Listeners get the full category array whenever any removal, update or
                        // addition succeeded.
                        ElementRefreshed?.Invoke(dwgState.gfState.categories);
                    }
                    if (selectionChanged)
                    {
                        // If the document is locked and force is false, this only marks
                        // selectionChangePending and returns.
                        HandleSelectionChanged(doc, force);
                    }

                    if (dwgState.modelDataChanged)
                    {
                        // The flag set by OnDocumentActivated is cleared inside
                        // HandleModelDataChanged after listeners have been told.
                        HandleModelDataChanged(doc);
                    }
                }
            }
            catch (System.Exception e)
            {
                // Errors are logged, not thrown, and the finally block switches recording back on
                // even after a failure.
                Logger.Error(e);
            }
            finally
            {
                notifying = false;
            }
        }

        /// <summary>
        /// Both slope limits are updated only if both read successfully; if either read fails the
        /// old pair is kept. The imperial flag is reread every time.
        /// </summary>
        public void SyncModelDataToState()
        {
            Document doc = acApp.DocumentManager.MdiActiveDocument;
            DrawingState state = doc.GetDrawingState();
            using (var scope = SafeTransaction.GetTransaction(doc.Database))
            {
                if (GfModelData.GetModelProperty(doc.Database, scope.Trans, GfModelData.MIN_SLOPE, out double entMinSlope)
                    && GfModelData.GetModelProperty(doc.Database, scope.Trans, GfModelData.MAX_SLOPE, out double entMaxSlope))
                {
                    state.gfState.modelData.minSlope = entMinSlope;
                    state.gfState.modelData.maxSlope = entMaxSlope;
                }
            }
            state.gfState.modelData.isImperial = PropertyFormats.IsImperial(doc.Database);
        }

        /// <summary>
        /// The flag is cleared only after ModelDataChanged has been raised, so an exception on the
        /// way leaves the update pending for the next flush.
        /// </summary>
        private void HandleModelDataChanged(Document doc)
        {
            DrawingState state = doc.GetDrawingState();
            if (state.modelDataChanged)
            {
                SyncModelDataToState();
                ModelDataChanged?.Invoke(state.gfState.modelData);
                state.modelDataChanged = false;
            }
        }

        /// <summary>
        /// Picks the Element subclass for the tool type: the four line tools share PlineElement and
        /// any other type gets the base Element. CopyFrom then fills in the values in every case.
        /// </summary>
        private Element GradingObjectToElement(GradingObject item)
        {
            Element element;
            switch (item.ToolType)
            {
                case ToolType.AlignedEdge:
                case ToolType.BendLine:
                case ToolType.DrainLine:
                case ToolType.RidgeLine:
                    element = new PlineElement();
                    break;
                case ToolType.BoundedPoint:
                    element = new BoundedPoint();
                    break;
                case ToolType.BuildingPad:
                    element = new BuildingPad();
                    break;
                case ToolType.Curb:
                    element = new Curb();
                    break;
                case ToolType.ElevationOffset:
                    element = new ElevationOffset();
                    break;
                case ToolType.LowPoint:
                    element = new LowPoint();
                    break;
                case ToolType.Pond:
                    element = new Pond();
                    break;
                case ToolType.Zone:
                    element = new Zone();
                    break;
                case ToolType.RetainingWall:
                    element = new RetainingWall();
                    break;
                case ToolType.Pathway:
                    element = new Pathway();
                    break;
                default:
                    // Should never be here.
                    element = new Element();
                    break;
            }
            element.CopyFrom(item);
            return element;
        }

        /// <summary>
        /// The reverse of GradingObjectToElement: rebuilds a GradingObject for the element's
        /// property set, copies the element's values into it and returns null if the handle is
        /// unknown or does not name a property set.
        /// </summary>
        private GradingObject GradingObjectFromElement(ElementCategoryTypeUI type, Element e, Database db, Transaction t)
        {
            var obj = db.GetObjectId(false, new Handle(Convert.ToInt64(e.id, 16)), 0);
            if (obj.IsValid)
            {
                var toolType = type.ToToolType();
                if (t.GetObject(obj, OpenMode.ForRead) is PropertySet ps)
                {
                    var gradingObject = new GradingObject(toolType, ps.ObjectAttachedTo, ps.Id);
                    e.CopyTo(gradingObject);
                    return gradingObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Collect all Gradingobjects from the whole DWG database.
        /// </summary>
        private ElementCategory[] CollectObjectsInDb(Document doc)
        {
            // Builds the category array in SequenceOfCategory order, so categories appear in a
            // stable order when serialized. A category with no objects is left out, and any type
            // not listed in SequenceOfCategory is not included.
            try
            {
                using (var tr = SafeTransaction.GetTransaction(doc.Database))
                {
                    List<ElementCategory> categories = new List<ElementCategory>();

                    Dictionary<ElementCategoryTypeUI, GradingObject[]> collected = GradingObject.GetAllObjectsByCategory(doc, tr.Trans);

                    // Iterating the fixed sequence instead of the dictionary is what fixes the
                    // order.
                    foreach (var categoryType in SequenceOfCategory)
                    {
                        if (collected.TryGetValue(categoryType, out GradingObject[] items))
                        {
                            List<Element> ui_objects = new List<Element>();
                            foreach (var item in items)
                            {
                                ui_objects.Add(GradingObjectToElement(item));
                            }
                            ElementCategory category = new ElementCategory()
                            {
                                type = categoryType,
                                items = ui_objects.ToArray(),
                            };
                            categories.Add(category);
                        }
                    }
                    return categories.ToArray();
                }
            }
            catch (Exception)
            {//It is found that this can be called before a drawing is really activated. At that time a CAD exception will happen.
            }
            // Reached when an AutoCAD runtime exception is thrown, for example before the drawing
            // is fully activated; the caller then gets an empty array.
            return new ElementCategory[0];
        }


        /// <summary>
        /// Get value for an existing grading object.
        /// 
        /// The object is found in current DWG.
        /// </summary>
        private GradingObject GetGradingObject(ObjectId objId)
        {
            // Returns a filled GradingObject only when every condition holds: the id is a property
            // set, its entity is valid, not erased and in model space, and its definition name
            // maps to a tool type. Otherwise, or on an AutoCAD runtime exception, it returns null.
            if (objId.IsValid && objId.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(PropertySet))))
            {
                try
                {
                    using (var tr = SafeTransaction.GetTransaction(objId.Database))
                    {
                        if (tr.GetObject(objId, OpenMode.ForRead) is PropertySet ps)
                        {
                            if (ps.ObjectAttachedTo.IsValid
                                && !ps.ObjectAttachedTo.IsEffectivelyErased
                                && IsModelSpaceEntity(tr.GetObject(ps.ObjectAttachedTo, OpenMode.ForRead))
                                && tr.GetObject(ps.PropertySetDefinition, OpenMode.ForRead) is PropertySetDefinition psDef
                                && GfElementPropertySetDef.TryGetPropertySetDefToolType(psDef.Name, out ToolType toolType))
                            {
                                var obj = new GradingObject(toolType, ps.ObjectAttachedTo, ps.Id);
                                // Properties come from the property set and its definition, and
                                // the colour is resolved from the entity through the transaction.
                                obj.FillProperties(ps, psDef);
                                obj.FillColor(tr.Trans);
                                return obj;
                            }
                        }
                    }
                }
                catch (Exception)
                { // When DWG is closing, this function could raise exception.
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves one selected entity to the grading objects of all its property sets; one entity
        /// can give several. It returns null instead of an empty list, and also when the id is
        /// invalid, erased or not an entity.
        /// </summary>
        private IList<GradingObject> GetGradingObjects(ObjectId objId)
        {
            if (objId.IsValid && !objId.IsEffectivelyErased && objId.ObjectClass.IsDerivedFrom(RXObject.GetClass(typeof(Entity))))
            {
                try
                {
                    List<GradingObject> results = new List<GradingObject>();
                    using (var tr = SafeTransaction.GetTransaction(objId.Database))
                    {
                        DBObject dbObj = tr.GetObject(objId, OpenMode.ForRead);
                        // A property set is never treated as a selected entity here.
                        if (dbObj is PropertySet == false)
                        {
                            foreach (var psObjId in PropertyDataServices.GetPropertySets(dbObj as Entity))
                            {
                                if(GetGradingObject(psObjId) is GradingObject obj)
                                {
                                    results.Add(obj);
                                }
                            }
                        }
                    }
                    return results.Count == 0? null : results;
                }
                catch (Exception)
                { // When DWG is closing, this function could raise exception.
                }
            }
            return null;
        }

        /// <summary>
        /// Property sets not yet resident in the database are not persistent and are ignored, so
        /// temporary objects are not tracked.
        /// </summary>
        private static bool IsPersistentPset(DBObject dbObj)
        {
            return dbObj.IsPersistent && dbObj is PropertySet;
        }

        /// <summary>
        /// Only entities owned directly by the model-space block count, so paper-space entities and
        /// block contents are never tracked.
        /// </summary>
        private static bool IsModelSpaceEntity(DBObject dbObj)
        {
            return dbObj is Entity && dbObj.OwnerId == SymbolUtilityServices.GetBlockModelSpaceId(dbObj.Database);
        }

        /// <summary>
        /// Property sets go into the object sets and model-space entities into the entity sets. An
        /// append cancels any pending modify or remove for the same id. Example: erasing then
        /// restoring an object within one command first queues its handle as removed, then drops it
        /// and queues an add.
        /// </summary>
        private void HandleObjectAppend(DBObject dbObj)
        {
            DrawingState state = DwgState;
            if (IsPersistentPset(dbObj))
            {
                var objId = dbObj.Id;
                var added = state.objectsAdded;
                var removed = state.objectsRemoved;
                var modified = state.objectsModified;
                added.Add(objId);
                modified.Remove(objId);
                removed.Remove(objId.Handle.ToString());
            }
            else if (IsModelSpaceEntity(dbObj))
            {
                var objId = dbObj.Id;
                var added = state.entitiesAdded;
                var removed = state.entitiesRemoved;
                var modified = state.entitiesModified;
                added.Add(objId);
                modified.Remove(objId);
                removed.Remove(objId.Handle.ToString());
            }
        }

        /// <summary>
        /// Ignored while notifying, so objects appended during a flush or a notification are not
        /// queued.
        /// </summary>
        private void ObjectAppended(object sender, ObjectEventArgs e)
        {
            if (!notifying)
            {
                HandleObjectAppend(e.DBObject);
            }
        }

        /// <summary>
        /// A removal cancels any pending add or modify and queues the handle string. Example: a
        /// property set appended and erased in the same command ends up only in objectsRemoved;
        /// RemoveElements then finds no element for it, but HandleStateChanges still rebuilds the
        /// selection because the set was not empty.
        /// </summary>
        private void HandleObjectRemove(DBObject dbObj)
        {
            DrawingState state = DwgState;

            if (IsPersistentPset(dbObj))
            {
                var objId = dbObj.Id;
                var added = state.objectsAdded;
                var removed = state.objectsRemoved;
                var modified = state.objectsModified;
                added.Remove(objId);
                modified.Remove(objId);
                removed.Add(objId.Handle.ToString());
            }
            else if (IsModelSpaceEntity(dbObj))
            {
                var objId = dbObj.Id;
                var added = state.entitiesAdded;
                var removed = state.entitiesRemoved;
                var modified = state.entitiesModified;
                added.Remove(objId);
                modified.Remove(objId);
                removed.Add(objId.Handle.ToString());
            }
        }

        private void ObjectUnappended(object sender, ObjectEventArgs e)
        {
            if (!notifying)
            {
                HandleObjectRemove(e.DBObject);
            }
        }

        /// <summary>
        /// e.Erased false means the object was restored, as by undo, and is treated as an append.
        /// </summary>
        private void ObjectErased(object sender, ObjectErasedEventArgs e)
        {
            if (!notifying)
            {
                if (e.Erased)
                {
                    //delete
                    HandleObjectRemove(e.DBObject);
                }
                else
                {
                    //undelete
                    HandleObjectAppend(e.DBObject);
                }
            }
        }

        /// <summary>
        /// Erased objects are skipped. A property set already waiting as added or modified is not
        /// queued again, since an added one will be built with current values anyway. An entity is
        /// queued at most once until the next flush.
        /// </summary>
        private void ObjectModified(object sender, ObjectEventArgs e)
        {
            if (!notifying)
            {
                if (e.DBObject.Id.IsErased)
                {
                    return;
                }

                var objId = e.DBObject.Id;
                DrawingState state = DwgState;
                if (IsPersistentPset(e.DBObject))
                {
                    var added = state.objectsAdded;
                    var modified = state.objectsModified;
                    if (!added.Contains(objId) && !modified.Contains(objId))
                    {
                        modified.Add(objId);
                    }
                }
                else if (IsModelSpaceEntity(e.DBObject))
                {
                    var modified = state.entitiesModified;
                    if (!modified.Contains(objId))
                    {
                        modified.Add(objId);
                    }
                }
            }
        }

        /// <summary>
        /// Return an array of valid grading objects in current selection set.
        /// </summary>
        private SelectionId[] GetSelectedItemsFromAcadSelection(Document doc, out int acadSelectionCount)
        {
            PromptSelectionResult selRes = doc.Editor.SelectImplied();
            List<SelectionId> elementIds = new List<SelectionId>();
            acadSelectionCount = 0;
            if (selRes.Status == PromptStatus.OK)
            {
                ObjectId[] objIds = selRes.Value.GetObjectIds();
                acadSelectionCount = objIds.Length;
                foreach (var objId in objIds)
                {
                    var objs = GetGradingObjects(objId);
                    if (objs != null)
                    {
                        foreach (var obj in objs)
                        {
                            string objInAutoCADId = obj.PSObjId.Handle.ToString();
                            elementIds.Add(
                                new SelectionId
                                {
                                    type = obj.GetCategoryType(),
                                    itemId = objInAutoCADId,
                                    childIndex = -1
                                });
                        }
                    }
                }
            }
            return elementIds.ToArray();
        }


        /// <summary>
        /// Maps every child selection to its parent element (childIndex -1) and compares the
        /// results as sets. Example: State holding {BuildingPad "1F", child 2} against an AutoCAD
        /// selection of {BuildingPad "1F", -1} counts as the same, so a child selection survives.
        /// </summary>
        private bool IsParentSameSelection(SelectionId[] childSelectedItems, SelectionId[] selectedItems)
        {
            var parentItem = childSelectedItems.Select(id =>
                new SelectionId()
                {
                    type = id.type,
                    itemId = id.itemId,
                    childIndex = -1
                }
            );
            var parentSet = new HashSet<SelectionId>(parentItem);
            return parentSet.SetEquals(selectedItems);
        }

        /// <summary>
        /// Put off while the document is locked unless forced, and handled again on unlock or at
        /// the next flush.
        /// </summary>
        private void HandleSelectionChanged(Document doc, bool force = false)
        {
            if (!force && doc.LockMode() != DocumentLockMode.NotLocked)
            {
                selectionChangePending = true;
                return;
            }
            selectionChangePending = false;

            // The user may start the Grading Studio when there is already some objects selected.
            // Grading Studio may not have action when selection changed,
            // but it could cause the property panel have weird behavior.
            // In order to clear the selection, we need to check the Grading Studio items in the selection.
            if (!KeepSelectedItems)
            {
                int acadSelectionCount = 0;
                SelectionId[] selectedItems = GetSelectedItemsFromAcadSelection(doc, out acadSelectionCount);

                // If size is different, some selected items are found out of the Grading Studio
                // Or some items in selection set is not associated with a GO.
                if (acadSelectionCount != selectedItems.Length)
                {
                    State.selectedItems = new SelectionId[0];
                }
                else if (!IsParentSameSelection(State.selectedItems, selectedItems))
                {
                    // Left as it is when the parent sets match, so a finer child selection made in
                    // the UI is not replaced by whole-element ids.
                    State.selectedItems = selectedItems;
                }
            }

            // Raised even when nothing changed, including while KeepSelectedItems holds the old
            // selection.
            SelectedIdsChanged?.Invoke(State.selectedItems);
}

        /// <summary>
        /// Selection changes in any document other than the active one are ignored here; errors are
        /// logged, not thrown.
        /// </summary>
        private void SelectionChanged(object sender, EventArgs e)
        {
            try
            {
                var doc = sender as Document;
                //For inactive document, the state changes is accumulated and will be handled in CommandEnded event.
                if (doc != null && doc == acApp.DocumentManager.MdiActiveDocument)
                {
                    HandleSelectionChanged(doc);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Only the first category whose type matches is searched; the loop stops after it whether
        /// or not the item was found, and the result is null in that case.
        /// </summary>
        public Element GetElement(ElementId id)
        {
            Element e = null;
            foreach (var category in State.categories)
            {
                if (category.type == id.type)
                {
                    foreach (var item in category.items)
                    {
                        if (item.id == id.itemId)
                        {
                            e = item;
                            break;
                        }
                    }
                    break;
                }
            }
            return e;
        }

        /// <summary>
        /// Returns the element property that stores this colour, or an empty string when the colour
        /// belongs to the entity itself. A building-pad child (a reveal) maps to "color", and the
        /// two pathway side colours map to their property names.
        /// </summary>
        private static string ToColorPropertyName(SelectionId selectedItem, string colorId)
        {
            var colorPropName = "";
            if (selectedItem.childIndex >= 0 && selectedItem.type == ElementCategoryTypeUI.BuildingPad)
            {
                colorPropName = "color";
            }
            else if (selectedItem.type == ElementCategoryTypeUI.Pathway)
            {
                if (colorId == "leftSideColor")
                {
                    colorPropName = PropNames.LeftColor;
                }
                else if (colorId == "rightSideColor")
                {
                    colorPropName = PropNames.RightColor;
                }
            }
            return colorPropName;
        }

        // Change color in the drawing using color property panel.
        public void ChangeColor(SelectionId id, Autodesk.AutoCAD.Colors.Color color, string colorId, ref bool needRegen)
        {
            // Colours held in element properties go through ChangeProperty as plain RGB; any other
            // colour is assigned to the attached entity as a full AutoCAD Color.
            var doc = acApp.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                var colorPropName = ToColorPropertyName(id, colorId);
                if (colorPropName != "")
                {
                    // Only the RGB components are passed on, so colour index or ByLayer
                    // information is not kept on this path.
                    ChangeProperty(new ChangePropertyActionPayload 
                            { 
                                elementId = id,
                                propertyChanges = new PropertyValue[]
                                {
                                    new PropertyValue
                                        {
                                            propertyName = colorPropName,
                                            propertyValue = new Color { r = color.ColorValue.R, g = color.ColorValue.G, b = color.ColorValue.B }
                                        } 
                                },
                            }, ref needRegen);
                    return;
                }

                // The property-set handle is parsed as hexadecimal and the colour is written to
                // the entity that property set is attached to.
                var h = new Handle(Convert.ToInt64(id.itemId, 16));
                var obj = doc.Database.GetObjectId(false, h, 0);
                if (obj.IsValid)
                {
                    try
                    {
                        // Ignore Locked Layer: doc.LockDocument() will collide with Lock Layer settings.

                        using (SafeDocLock.LockDocument(doc))
                        {
                            using (var t = SafeTransaction.GetTransaction(obj.Database, true))
                            {
                                if (t.GetObject(obj, OpenMode.ForRead) is PropertySet ps)
                                {
                                    var ent = t.GetObject(ps.ObjectAttachedTo, OpenMode.ForWrite) as Entity;
                                    ent.Color = color;
                                    needRegen = true;
                                }
                                // Committed whether or not the handle named a property set;
                                // needRegen is set only if an entity was actually changed.
                                t.Commit();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Cannot change color");
                    }
                }
            }

        }

        /// <summary>
        /// Change properties in a GO.
        /// </summary>
        public void ChangeProperty(ChangePropertyActionPayload payload, ref bool needRegen)
        {
            // Applies a UI edit by rebuilding a GradingObject from the cached element, putting
            // only the changed values into its property dictionary and writing it back with
            // UpdateDrawingObject in one committed transaction. Errors are logged, not thrown, and
            // an element missing from State is ignored.
            var doc = acApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            try
            {
                var e = GetElement(payload.elementId);
                if (e != null)
                {
                    // Ignore Locked Layer: doc.LockDocument() will collide with Lock Layer settings.
                    using (SafeDocLock.LockDocument(doc))
                    {
                        using (var scope = SafeTransaction.GetTransaction(doc.Database, true))
                        {
                            ElementCategoryTypeUI type = payload.elementId.type;
                            var obj = GradingObjectFromElement(type, e, doc.Database, scope.Trans);
                            // Captured before the dictionary is cleared, because the gradingLimit
                            // branch below needs the priority the object had before the change.
                            int srcPriority = 0;
                            if (obj.ElementInfo.properties.TryGetValue(PropNames.Priority, out object priority))
                            {
                                srcPriority = (int)priority;
                            }

                            // After clearing, the dictionary holds only what the branches below
                            // put into it.
                            obj.ElementInfo.properties.Clear();
                            // A building-pad child edit targets reveals[childIndex]. An index past
                            // the end applies no change, but the reveal list is still serialized.
                            if (type == ElementCategoryTypeUI.BuildingPad && payload.elementId.childIndex >= 0)
                            {
                                BuildingPad bp = e as BuildingPad;
                                if (payload.elementId.childIndex < bp.reveals.Length)
                                {
                                    var r = bp.reveals[payload.elementId.childIndex];
                                    var revealType = r.GetType();
                                    foreach (var change in payload.propertyChanges)
                                    {
                                        if (change.propertyName == "color")
                                        {
                                            // Reveal only allows RGB value.
                                            r.Color = new Color() { r = change.propertyValue.r, g = change.propertyValue.g, b = change.propertyValue.b, };
                                            needRegen = true;
                                        }
                                        else
                                        {
                                            // Other reveal fields are matched by public instance
                                            // property name, ignoring case.
                                            PropertyInfo property = revealType.GetProperty(change.propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
                                            property.SetValue(r, change.propertyValue);
                                        }
                                    }
                                }
                                // The current category may not be BuildingPad, so currently, the easily is always to serialize the list of reveals.
                                obj.ElementInfo.properties[PropNames.Reveals] = JsonConvert.SerializeObject(bp.reveals);
                            }
                            else
                            {
                                bool slopeTypeChanged = false;
                                if (type == ElementCategoryTypeUI.SurfaceZone || type == ElementCategoryTypeUI.GradingLimit)
                                {
                                    // The relax-slopes edit arrives as exactly two changes, the
                                    // no-relax flag first and then the down-only flag; they map to
                                    // NoSlope, Customize or UseGlobal, with no-relax taking
                                    // precedence.
                                    if (payload.propertyChanges.Length == 2 && payload.propertyChanges[0].propertyName == "relaxSlopes")
                                    {
                                        bool noRelax = payload.propertyChanges[0].propertyValue;
                                        bool downOnly = payload.propertyChanges[1].propertyValue;
                                        // Example: noRelax false and downOnly true gives
                                        // Customize; noRelax true gives NoSlope whatever the
                                        // second value is.
                                        var typeVal = noRelax? SlopeConstraintType.NoSlope : (downOnly? SlopeConstraintType.Customize : SlopeConstraintType.UseGlobal);
                                        obj.ElementInfo.properties[PropNames.SlopeType] = typeVal;
                                        slopeTypeChanged = true; // No other possible changes in the current payload
                                    }
                                }

                                if (!slopeTypeChanged)
                                {
                                    foreach (var change in payload.propertyChanges)
                                    {
                                        if (change.propertyName == "color")
                                        {
                                            obj.ElementInfo.color = new Color() { r = change.propertyValue.r, g = change.propertyValue.g, b = change.propertyValue.b, };
                                            needRegen = true;
                                        }
                                        else if(change.propertyName == "name")
                                        {
                                            obj.ElementInfo.name = change.propertyValue;
                                        }
                                        else if (change.propertyName == PropNames.LeftColor || change.propertyName == PropNames.RightColor )
                                        {
                                            var c = new Color() { r = change.propertyValue.r, g = change.propertyValue.g, b = change.propertyValue.b };
                                            // Side colours are stored in encoded form from their
                                            // three byte components, not as a Color object.
                                            obj.ElementInfo.properties[change.propertyName] = Color.encodeColor((byte)c.r, (byte)c.g, (byte)c.b);
                                            needRegen = true;
                                        }
                                        else
                                        {
                                            // The zone's new priority is placed one below the
                                            // value returned by GetMinPriority, and one lower
                                            // again if that equals its old priority. Example: a
                                            // returned 5 gives 4, and with srcPriority 4 it
                                            // becomes 3.
                                            if (change.propertyName == "gradingLimit")
                                            {
                                                int destMinPriority = doc.GetMinPriority( //First get the maxium priority.
                                                    scope.Trans,
                                                    GfElementPropertySetDef.GetPropertySetDefinition(doc.Database, scope.Trans, obj.ToolType),
                                                    obj.ToolType,
                                                    (bool)change.propertyValue);
                                                // Lower the priority needed also, because the dest object will lose its priority.
                                                destMinPriority -= 1;
                                                if (srcPriority == destMinPriority)
                                                {
                                                    // In this case, we will have the same value twice, and the sort order will have some problem.
                                                    destMinPriority -= 1;
                                                }
                                                obj.ElementInfo.properties[PropNames.Priority] = destMinPriority;
                                                Logger.Debug("New priority is: " + obj.ElementInfo.properties[PropNames.Priority]);
                                            }
                                            // These pathway and wall geometry fields change what
                                            // is drawn, so a regen is requested.
                                            if(change.propertyName == "topIsOnRight"
                                                || change.propertyName == "leftWidth"
                                                || change.propertyName == "rightWidth"
                                                || change.propertyName == "leftSide"
                                                || change.propertyName == "rightSide")
                                            {
                                                needRegen = true;
                                            }

                                            // Also set on the cached Pathway, because the
                                            // element's value is not refreshed from the drawing
                                            // until the next update.
                                            if (change.propertyName == "isRightSideLastModified")
                                            {
                                                (e as Pathway).isRightSideLastModified = change.propertyValue;
                                            }

                                            // Only names that match a public field of the
                                            // element's runtime type, exactly and with case, are
                                            // copied into the dictionary; other names are dropped
                                            // silently.
                                            FieldInfo fi = e.GetType().GetField(change.propertyName);
                                            if (fi != null)
                                            {
                                                Element.CopyFieldTo(fi, change.propertyValue, obj.ElementInfo.properties);
                                            }
                                        }
                                    }
                                }
                            }

                            // Need to record in CommonUI to avoid PSUpdate event alerted again.
                            commonUIUpdating = true;
                            try
                            {
                                // The flag is on only while this write runs, so
                                // PropertySet_OpenedForModify reports fromCommonUI true, and the
                                // finally block resets it even if the write throws.
                                obj.UpdateDrawingObject(scope.Trans);
                            }
                            finally
                            {
                                commonUIUpdating = false;
                            }

                            scope.Commit();
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                Logger.Error(e);
            }
        }

        /// <summary>
        /// Replaces the selection with this single id and raises SelectedIdsChanged only when it is
        /// not already exactly that one id.
        /// </summary>
        public void SelectInUI(SelectionId selectedId)
        {
            // This function is called to keep the consistancy of selected items between CAD UI and Groud Form Web.
            if (State.selectedItems.Length == 0 || State.selectedItems.Length != 1 || !State.selectedItems[0].Equals(selectedId))
            {
                State.selectedItems = new SelectionId []{ selectedId };
                SelectedIdsChanged?.Invoke(State.selectedItems);
            }
        }

        /// <summary>
        /// Stores the ids, then selects the entities their property sets are attached to; several
        /// ids on the same entity collapse into one through the HashSet. An empty list is stored,
        /// but the AutoCAD selection is left as it was.
        /// </summary>
        public void SelectInDwg(SelectionId[] selectedIds)
        {
            // In this way, the selected id list should contains only one item.

            var doc = acApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }

            State.selectedItems = selectedIds;
            if (State.selectedItems.Length == 0)
            {
                return;
            }

            using (var tr = doc.TransactionManager.StartOpenCloseTransaction())
            {
                HashSet<ObjectId> objIds = new HashSet<ObjectId>();
                foreach (var selectedId in State.selectedItems)
                {
                    var h = new Handle(Convert.ToInt64(selectedId.itemId, 16));
                    var obj = doc.Database.GetObjectId(false, h, 0);
                    if (obj.IsValid)
                    {
                        if (tr.GetObject(obj, OpenMode.ForRead) is PropertySet ps)
                        {
                            objIds.Add(ps.ObjectAttachedTo);
                        }
                    }
                }
                // Keeps the selection event triggered by SetImpliedSelection from replacing the
                // ids just stored, which may include child indexes.
                KeepSelectedItems = true;
                doc.Editor.SetImpliedSelection(objIds.ToArray());
                KeepSelectedItems = false;
            }

            // Grips and the display are refreshed after the implied selection changes.
            RegenUtils.RedrawGrips();

            RegenUtils.UpdateDisplay();
        }

        /// <summary>
        /// Upper-cases the command name, strips any mix of leading '#', '.', '_' and '-' characters
        /// and treats U as UNDO. Example: "#_undo" and "_U" both become UNDO and return true;
        /// "MREDO" returns true; plain "REDO" returns false.
        /// </summary>
        internal static bool IsUndoRedoCommand(string commandName)
        {
            if (commandName == null || commandName.Length == 0) return false;

            // AutoCAD may give names like #U, #_UNDO, or may vary case.
            string n = commandName.ToUpperInvariant();

            // Strip known AutoCAD prefixes from macro-triggered commands
            n = n.TrimStart('#', '.', '_', '-');

            // Optionally normalize aliases
            if (n == "U") n = "UNDO"; // legacy alias in some contexts
            // 'REDO' could be 'MREDO' (meta-redo) when doing multiple undos.
            return n == "UNDO" || n == "MREDO";
        }

        /// <summary>
        /// Returns true for anything that should not raise GfElementToBeChanged: during a flush or
        /// notification, null, undoing, non-persistent, erased, not a property set or not a grading
        /// property set, or when there is no active document or an undo or meta-redo command is
        /// running.
        /// </summary>
        private bool SkipForChecking(DBObject obj)
        {
            // Do not use Log object here. Because SkipForChecking() is called frequentlly.

            if (notifying //Only the object added notification needs to be continued.
                || obj == null
                || obj.IsUndoing
                || !obj.IsPersistent
                || obj.Database == null
                || !(obj is PropertySet)
                || !GfElementPropertySetDef.TryGetPropertySetToolType(obj as PropertySet, out ToolType _)
                || obj.IsErased
                )
            {
                return true;
            }
            var doc = acApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return true;
            }

            // Meta-Redo has a bug that till the first modification all undone changes will be restored resulting 
            // in unexpected modifications and missing ObjectAppended events - looks like a BricsCAD glitch.
            if (IsUndoRedoCommand(doc.CommandInProgress))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// This function is very important piece of the data flow. It will track all changes. 
        /// When a save the the DWG is needed, the ObjectOpenedForModify will be fired.
        /// </summary>
        public void PropertySet_OpenedForModify(object sender, ObjectEventArgs e)
        {
            // notifying is set while listeners run, so objects they open or modify are not
            // recorded by the database handlers.
            if(SkipForChecking(e.DBObject))
            {
                return;
            }
            notifying = true;
            GfElementToBeChanged?.Invoke(e.DBObject as PropertySet, commonUIUpdating);
            notifying = false;
        }

        public static string GetThemeName()
        {
            // Any COLORTHEME value other than the light theme gives the dark theme name.
            var themeName = "Dark-Blue";
            // Any COLORTHEME value other than the light theme's gives the dark theme.
            if (Convert.ToInt32(Application.GetSystemVariable("COLORTHEME")) == (int)Autodesk.AutoCAD.Internal.ColorThemeEnum.Light)
            {
                themeName = "Light-Gray";
            }
            return themeName;
        }

        /// <summary>
        /// Works on the active document's database. It writes recomputed zone priorities, keyed by
        /// property-set id, into the Priority property of model-space zones before the save; a null
        /// or empty dictionary, or a missing zone definition, returns without committing anything.
        /// </summary>
        public void OnBeginSaveDatabase(object sender, DatabaseIOEventArgs e)
        {
            Document doc = acApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return;
            }
            ObjectId blockModelSpaceId = SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);

            using (var t = SafeTransaction.GetTransaction(doc.Database, true))
            {
                //For the reset "priority", it may conflict between the changed objects
                //Because between id order and orign priority order, the new priorities distrubute may conflict.
                var newPriorityDict = GradingObject.GetResetZonePriorityDict(doc, t.Trans);

                // All non-zone objects were removed ordering
                if (newPriorityDict == null || newPriorityDict.Count < 1)
                {
                    return;
                }

                Logger.Debug("Start to reset zone priority into db");
                ObjectId psDefId = GfElementPropertySetDef.GetPropertySetDefinition(doc.Database, t.Trans, ToolType.Zone);
                if (!(t.GetObject(psDefId, OpenMode.ForRead) is PropertySetDefinition))
                {
                    return;
                }

                ObjectIdCollection zoneIds = PropertyDataServices.GetAllPropertySetsUsingDefinition(psDefId, false);
                // Zones whose entity is outside model space, or that have no entry in the
                // dictionary, keep their stored priority.
                foreach (ObjectId psId in zoneIds)
                {
                    PropertySet ps = t.GetObject(psId, OpenMode.ForRead) as PropertySet;
                    Entity ent = t.GetObject(ps.ObjectAttachedTo, OpenMode.ForRead) as Entity;
                    if(ent == null || ent.OwnerId != blockModelSpaceId)
                    {
                        continue;
                    }
                    if (newPriorityDict.ContainsKey(psId))
                    {
                        // psId -> PropertySet; psDefId -> PropertySetDefinition.
                        GfElementProperties.Set(t.Trans, psDefId, psId, PropNames.Priority, newPriorityDict[psId]);
                    }
                }
                t.Commit();
            }
        }

        /// <summary>
        /// Stores the colour picker options on the active document's state; incompatible documents
        /// and a missing document are ignored.
        /// </summary>
        public void changeColorPickerState(ColorPickerOptions options)
        {
            Document doc = acApp.DocumentManager.MdiActiveDocument;
            if (doc != null && doc.Database != null && !doc.IsIncompatibleGoVersion())
            {
                DrawingState state = doc.GetDrawingState();

                state.gfState.colorPickerState = options;
            }
        }
    }
}
