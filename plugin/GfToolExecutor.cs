/*
 * Applies a grading element type to objects the user picks, storing the tool's settings as a
 * property set on each one. Create snapshots a tool's declared property values and notes which of
 * them are lengths or volumes. Execute then ensures the property set definition exists, builds a
 * class filter, and prompts for a selection while pruning invalid picks. In a second transaction
 * it swaps out other grading property sets, attaches this one and fills it through
 * UpdatePropertySet. Values are unit-converted when the tool's and the drawing's imperial settings
 * differ, and bounded points take their elevation from the point or from the existing surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ADB = Autodesk.AutoCAD.DatabaseServices;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using System.Reflection;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ACAD = Autodesk.AutoCAD;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using AcWin = Autodesk.AutoCAD.Windows;
using Aecc = Autodesk.Civil;
using Autodesk.AutoCAD.Windows;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// The constructor is private, so instances come only from Create, which also fills the three
    /// collections that Execute relies on.
    /// </summary>
    public class GfToolExecutor
    {
        ToolType m_toolType = ToolType.Unclassified;
        /// <summary>
        /// This is the unit system the tool's values are expressed in; UpdatePropertySet compares
        /// it with the drawing's.
        /// </summary>
        bool m_isImperial = false;
        string m_toolName = null;
        /// <summary>
        /// Maps declared property names to the values read once in Create.
        /// </summary>
        Dictionary<string, object> m_toolProperties = null;
        /// <summary>
        /// Names whose PropertyDataFormat is Length or Volume; UpdatePropertySet converts only
        /// these.
        /// </summary>
        List<string> m_lengthProperties = null;
        List<string> m_volumeProperties = null;

        GfToolExecutor(ToolType toolType, string toolName, bool isImperial)
        {
            m_toolType = toolType;
            m_toolName = toolName;
            m_isImperial = isImperial;
        }

        ///<summary>
        /// Creates an executor holding the tool's property values
        ///</summary>
        public static GfToolExecutor Create (GradingElementTool tool)
        {
            AcWin.ToolPalette.IAcadToolProperties acadProps = tool.GetToolProperties() as AcWin.ToolPalette.IAcadToolProperties;
            // The palette entry's own name is preferred for prompts and messages. A tool without
            // palette properties falls back to the tool type's display name.
            GfToolExecutor executor = new GfToolExecutor(tool.ToolType, acadProps != null ? acadProps.Name : tool.ToolType.GetDisplayName (), tool.IsImperial ());
            executor.m_toolProperties = new Dictionary<string, object>();
            executor.m_lengthProperties = new List<string>();
            executor.m_volumeProperties = new List<string>();

            // DeclaredProperties covers only the concrete tool class, not members inherited from
            // GradingElementTool, so only settings such as Breakline or Width are collected.
            foreach (PropertyInfo pInfo in tool.GetType().GetTypeInfo().DeclaredProperties)
            {
                executor.m_toolProperties[pInfo.Name] = tool.GetPropertyValue (pInfo);
                PropertyDataFormat pdf = pInfo.GetCustomAttribute<PropertyDataFormat>();
                // Toggle and unformatted properties join neither list and are never converted.
                if(pdf != null)
                {
                    if(pdf.Type == PropertyFormatType.Length)
                    {
                        executor.m_lengthProperties.Add(pInfo.Name);
                    }
                    else if(pdf.Type == PropertyFormatType.Volume)
                    {
                        executor.m_volumeProperties.Add(pInfo.Name);
                    }
                }
            }

            return executor;
        }

        public ObjectId[] Execute()
        {
            // Returns null without prompting when there is no tool type or no captured values.
            if(m_toolType == ToolType.Unclassified || m_toolProperties == null)
                return null;

            ACAD.ApplicationServices.Document doc = ACAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            ADB.Database db = doc.Database;
            ObjectId propDefId;
            List<ADB.TypedValue> filterDxf = new List<ADB.TypedValue>();
            Dictionary<string, int> propName2Id = new Dictionary<string, int>();
            // Open transaction
            using (Data.SafeDocLock.LockDocument(doc))
            {
                using (var gfTrans = SafeTransaction.GetTransaction(doc.Database, true))
                {
                    // The definition is fetched or created and committed in its own transaction
                    // before the prompt, so no transaction stays open while the user selects.
                    propDefId = GfElementPropertySetDef.GetOrCreatePropertySetDefinition(db, gfTrans.Trans, m_toolType);
                    if(propDefId.IsValid == false)
                        return null;

                    PropertySetDefinition propDef = gfTrans.GetObject(propDefId, OpenMode.ForRead) as PropertySetDefinition;
                    // Maps each global name to its id in the definition, so tool values can be
                    // matched by name later.
                    foreach (PropertyDefinition prop in propDef.Definitions)
                        propName2Id[prop.GlobalName] = prop.Id;

                    // Create/setup selection filter
                    filterDxf.Add(new ADB.TypedValue((int)DxfCode.Operator, "<OR"));
                    // The filter wraps one Start (DXF name) entry per applicable class inside <OR
                    // ... OR>, so an entity of any of those classes passes. For example, two
                    // classes give four entries.
                    foreach (RXClass rxClass in GradingElementTool.GetAppliedClasses(m_toolType))
                        filterDxf.Add(new ADB.TypedValue((int)DxfCode.Start, rxClass.DxfName));
                    filterDxf.Add(new ADB.TypedValue((int)DxfCode.Operator, "OR>"));

                    gfTrans.Commit();
                }
            }

            // Create selection options
            PromptSelectionOptions option = new PromptSelectionOptions();
            option.MessageForAdding = string.Format(Strings.PROMPT_SELECT_GRADING_ELEMENT, m_toolName);
            // Objects on locked layers are rejected, since each picked object is later opened for
            // write.
            option.RejectObjectsOnLockedLayers = true;
            SelectionFilter filter = new SelectionFilter(filterDxf.ToArray());

            // Drop objects that cannot take this grading element while selecting
            doc.Editor.SelectionAdded += new SelectionAddedEventHandler(HandleSelectionAddedEvent);
            PromptSelectionResult selRes = doc.Editor.GetSelection(option, filter);
            doc.Editor.SelectionAdded -= new SelectionAddedEventHandler(HandleSelectionAddedEvent);

            if (selRes.Status == PromptStatus.OK)
            {
                ObjectId[] newSelectedIds = selRes.Value.GetObjectIds();
                // The ids are copied out before the SelectionSet is disposed.
                selRes.Value.Dispose();

                if (newSelectedIds.Length > 0)
                {
                    using(Civil.Brirono.Data.SafeDocLock.LockDocument(doc))
                    {
                        using (var gfTrans = SafeTransaction.GetTransaction(doc.Database, true))
                        {
                            List<ObjectId> existingAppliedObjs = new List<ObjectId>();
                            Dictionary<ToolType, int> elementsAssociatedWithPropSet = new Dictionary<ToolType, int>();

                            bool isGradingLimit = false;
                            object value = null;
                            // GradingLimit is passed to GetMinPriority; a tool without that
                            // property counts as false.
                            if (m_toolProperties.TryGetValue(PropNames.GradingLimit, out value))
                                isGradingLimit = (bool)value;

                            // Each newly attached object takes the next lower priority. For
                            // example, if GetMinPriority returns 5, three new objects get 4, 3 and
                            // 2.
                            int minPriority = GfElementPropertySetDef.GetMinPriority(doc, gfTrans.Trans, propDefId, m_toolType, isGradingLimit);
                            foreach (ObjectId objectId in newSelectedIds)
                            {
                                DBObject obj = gfTrans.GetObject(objectId, OpenMode.ForWrite);

                                // Check for previously applied properties
                                bool alreadyAssigned = false;
                                // Any other property set recognised as a grading element type is
                                // removed and counted per type for the messages below. A set of
                                // this same definition is kept and refreshed.
                                ObjectIdCollection assignedPSetIds = PropertyDataServices.GetPropertySetDefinitionsUsed(obj);
                                foreach(ObjectId id in assignedPSetIds)
                                {
                                    if (id == propDefId)
                                        alreadyAssigned = true;
                                    else
                                    {
                                        // Modify and delete previous application
                                        PropertySetDefinition psDef = gfTrans.GetObject(id, OpenMode.ForRead) as PropertySetDefinition;
                                        ToolType assignedToolType;
                                        if(psDef != null && GfElementPropertySetDef.TryGetPropertySetDefToolType(psDef.Name, out assignedToolType))
                                        {
                                            if (!elementsAssociatedWithPropSet.ContainsKey(assignedToolType))
                                                elementsAssociatedWithPropSet[assignedToolType] = 1;
                                            else
                                                elementsAssociatedWithPropSet[assignedToolType] = elementsAssociatedWithPropSet[assignedToolType] + 1;
                                            PropertyDataServices.RemovePropertySet(obj, id);
                                        }
                                    }
                                }

                                object newPriority = null;
                                // Only newly attached sets get a priority. Objects that already
                                // had this set keep theirs, because newPriority stays null.
                                if (!alreadyAssigned)
                                {
                                    newPriority = --minPriority;
                                    PropertyDataServices.AddPropertySet(obj, propDefId);
                                }

                                // The set id is looked up again so that new and existing sets are
                                // filled the same way.
                                ObjectId psId = PropertyDataServices.GetPropertySet(obj, propDefId);
                                if (psId.IsValid)
                                {
                                    PropertySet propSet = gfTrans.GetObject(psId, OpenMode.ForWrite) as PropertySet;
                                    // UpdatePropertySet fails only for a bounded point lacking
                                    // usable elevation, or for a non-point object. In that case
                                    // the set is removed, even if the object had it before this
                                    // run.
                                    if (UpdatePropertySet(doc, gfTrans.Trans, obj, propSet, propName2Id, newPriority))
                                        existingAppliedObjs.Add(objectId);
                                    else
                                        PropertyDataServices.RemovePropertySet(obj, propDefId);
                                }
                            }

                            // The drawing version is updated inside the same transaction, before
                            // the commit.
                            GfElementPropertySetDef.UpdateDrawingVersion(doc.Database, gfTrans.Trans);
                            gfTrans.Commit();

                            if (existingAppliedObjs.Count > 0)
                            {
                                // With one object, the removal note is written only when exactly
                                // one earlier type was replaced. With several objects, one line is
                                // written per replaced type; for example, counts {BendLine: 1,
                                // Curb: 3} give one singular and one plural line.
                                if (existingAppliedObjs.Count == 1)
                                {
                                    // Display help message when removing 
                                    if (elementsAssociatedWithPropSet.Count == 1)
                                    {
                                        string elementName = elementsAssociatedWithPropSet.Keys.First().GetDisplayName();
                                        string msg = string.Format(Strings.GRADING_ELEMENT_REMOVED_ONE_OBJECT + "\n", elementName, m_toolName);
                                        doc.Editor.WriteMessage(msg);
                                    }

                                    doc.Editor.WriteMessage(string.Format(Strings.GRADING_ELEMENT_SET_ONE_OBJECT, m_toolName));
                                }
                                else
                                {
                                    foreach (KeyValuePair<ToolType, int> prevGradingElementCount in elementsAssociatedWithPropSet)
                                    {
                                        string pastTenseMessage;
                                        // Check to see if this is plural or not
                                        if (prevGradingElementCount.Value == 1)
                                            pastTenseMessage = string.Format(Strings.GRADING_ELEMENT_REMOVED_ONE_OBJECT + "\n", prevGradingElementCount.Key.GetDisplayName());
                                        else
                                            pastTenseMessage = string.Format(Strings.GRADING_ELEMENT_REMOVED_MULTIPLE + "\n", prevGradingElementCount.Value, prevGradingElementCount.Key.GetDisplayPluralName());

                                        doc.Editor.WriteMessage(pastTenseMessage);
                                    }
                                    
                                    doc.Editor.WriteMessage(string.Format(Strings.GRADING_ELEMENT_SET_MULTIPLE, existingAppliedObjs.Count, m_toolName));
                                }

                                // Returns the ids of objects now holding the set. Null is returned
                                // on cancel, an empty selection, or when every object failed.
                                return existingAppliedObjs.ToArray();
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Runs during GetSelection. Lines and parcels are always kept; other objects stay only if
        /// ValidateObject accepts them for this tool type, and e.Remove takes the same index as
        /// objIds.
        /// </summary>
        private void HandleSelectionAddedEvent(object sender, SelectionAddedEventArgs e)
        {
            ObjectId[] objIds = e.AddedObjects.GetObjectIds();
            ACAD.ApplicationServices.Document doc = ACAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            ADB.Database db = doc.Database;
            using (var gfTrans = SafeTransaction.GetTransaction(db, true))
            {
                for (int i = 0; i < objIds.Length; i++)
                {
                    ObjectId id = objIds[i];
                    DBObject dbObj = gfTrans.GetObject(id, OpenMode.ForRead);
                    if (!(dbObj is Line) && !(dbObj is Parcel) && !GradingGeometry.ValidateObject(dbObj, m_toolType))
                        e.Remove(i);
                }
            }
        }

        /// <summary>
        /// One metre is 3.28084 feet. toImperial multiplies, so 2 m becomes 6.56168 ft; otherwise
        /// the value is divided.
        /// </summary>
        public static double ConvertLengthValue(bool toImperial, double value)
        {
            if(toImperial)
            {
                return value * 3.28084;
            }

            return value / 3.28084;
        }

        /// <summary>
        /// One cubic metre is 35.3147 cubic feet. toImperial multiplies, so 2 m³ becomes 70.6294
        /// ft³; otherwise the value is divided.
        /// </summary>
        public static double ConvertVolumeValue(bool toImperial, double value)
        {
            if (toImperial)
            {
                return value * 35.3147;
            }

            return value / 35.3147;
        }

        bool UpdatePropertySet(ACAD.ApplicationServices.Document doc, ACAD.DatabaseServices.Transaction t, DBObject dbObj, PropertySet propertySet, Dictionary<string, int> propName2Id, object newPriority)
        {
            // The drawing's unit system is the target. Lengths and volumes are converted toward it
            // only when it differs from the tool's.
            bool docIsImperial = PropertyFormats.IsImperial(doc.Database);

            foreach (KeyValuePair<string, object> property in m_toolProperties)
            {
                // Tool properties with no matching definition entry are skipped, as are negative
                // ids.
                if (propName2Id.ContainsKey(property.Key))
                {
                    int id = propName2Id[property.Key];
                    if (id >= 0)
                    {
                        object value = property.Value;
                        if (docIsImperial != m_isImperial)
                        {
                            // Convert values
                            if (m_lengthProperties.Contains(property.Key) && Type.GetTypeCode(value.GetType()) == TypeCode.Double)
                                propertySet.SetAt(id, ConvertLengthValue(docIsImperial, (double)value));
                            else if (m_volumeProperties.Contains(property.Key))
                                propertySet.SetAt(id, ConvertVolumeValue(docIsImperial, (double)value));
                            else
                                propertySet.SetAt(id, value);
                        }
                        else
                            propertySet.SetAt(id, value);
                    }
                }
            }

            // Bounded points overwrite LowerBound and UpperBound here, after the tool's values, so
            // the measured elevation wins.
            if (m_toolType == ToolType.BoundedPoint && !UpdateBoundedPointElevation(doc, t, dbObj, propertySet, propName2Id))
                return false;

            // Check if a name has been set for the object. If not provide default
            int nameId;
            // An empty or missing Name is replaced by GetInitialName, so names already set survive
            // reapplication.
            if (propName2Id.TryGetValue("Name", out nameId))
            {
                string name = propertySet.GetAt(nameId) as string;
                if (name == null || name.Length == 0)
                {
                    // Get default name
                    name = GradingObject.GetInitialName(dbObj as ADB.Entity, t, m_toolType);
                    propertySet.SetAt(nameId, name);
                }
            }

            // Add priority if needed
            int priorityId;
            // Only Zone tools record a priority, and only when the set was newly attached.
            if (m_toolType == ToolType.Zone && newPriority != null && propName2Id.TryGetValue(PropNames.Priority, out priorityId))
                propertySet.SetAt(priorityId, newPriority);

            return true;
        }

        protected bool UpdateBoundedPointElevation(ACAD.ApplicationServices.Document doc, ACAD.DatabaseServices.Transaction t, DBObject dbObj, PropertySet propertySet, Dictionary<string, int> propName2Id)
        {
            // A plain DBPoint always falls back to the surface, because foundZ stays false. A COGO
            // point uses its own elevation unless it is NaN or infinite.
            double X = 0, Y = 0, elevation = 0;
            bool foundZ = false;

            // Need to get the intersected elevation of the TS or
            // the Z value if it exists as a COGO point
            DBPoint point = dbObj as DBPoint;
            CogoPoint cogopoint = dbObj as CogoPoint;
            // Any other object type returns false, which makes UpdatePropertySet remove the set.
            if (point != null)
            {
                X = point.Position.X;
                Y = point.Position.Y;
            }
            else if (cogopoint != null)
            {
                X = cogopoint.Location.X;
                Y = cogopoint.Location.Y;
                elevation = cogopoint.Elevation;
                foundZ = !(double.IsNaN(elevation) || double.IsInfinity(elevation));
            }
            else
                return false;

            // Didn't have a valid Z value
            if (!foundZ)
            {
                // Get Z from TS
                ObjectId existingSurfaceId = BrironoController.GetExistingSurfaceId(doc);
                // If there is no valid surface id or the object is not a TinSurface, foundZ stays
                // false. The method still returns true, leaving the bounds as copied from the
                // tool.
                if (existingSurfaceId.IsValid)
                {
                    TinSurface existingSurface = t.GetObject(existingSurfaceId, OpenMode.ForRead) as TinSurface;
                    if (existingSurface != null)
                    {
                        try
                        {
                            // A point outside the surface raises PointNotOnEntityException; a
                            // message is written and false is returned.
                            elevation = existingSurface.FindElevationAtXY(X, Y);
                            foundZ = true;
                        }
                        catch (PointNotOnEntityException)
                        {
                            doc.Editor.WriteMessage(Strings.POINT_OUTSIDE_OF_EG);
                            return false;
                        }
                    }
                }
            }

            if (foundZ)
            {
                // Set elevation for UpperBound and LowerBound
                string[] boundary = new string[] { PropNames.LowerBound, PropNames.UpperBound };
                foreach (string prop in boundary)
                {
                    if (propName2Id.ContainsKey(prop))
                    {
                        int id = propName2Id[prop];
                        if (id >= 0)
                        {
                            propertySet.SetAt(id, elevation);
                        }
                    }
                }
            }

            return true;
        }

    }
}
