/*
 * Pairs a drawing entity with the property set that holds its grading data, mirrored in a
 * GradingElementInfo. GetAllObjects finds the property sets made from each tool type's definition
 * and drops those whose object is not owned by model space. It fills geometry, properties and
 * color in that order, keeping an object only when all three succeed. UpdateDrawingObject writes
 * the info back into the property set and recolors the entity. Zone priorities can be renumbered
 * so that grading-limit zones come first, and new names join a prefix, a separator and a per-type
 * counter stored in the drawing.
 */
using System;
using System.Windows;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Drawing;
using NLog;
using Autodesk.Civil.Settings;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Holds the entity id and property-set id, both fixed at construction, together with the info
    /// that the Fill methods read into and UpdateDrawingObject writes from.
    /// </summary>
    public class GradingObject
    {
        /// <summary>
        /// Stripped from names both when they are read from a property set and before the Name
        /// property is written back.
        /// </summary>
        public static readonly char[] RESTRICTED_CHARACTERS = new char[] { '<', '>', '/', '\\', '"', ':', ';', '=', '|', ',', '*', '?', '`' };
        /// <summary>
        /// Goes between the prefix and the counter with a space on each side, so a layer Walls with
        /// counter 3 gives "Walls - 3".
        /// </summary>
        private static string m_nameSeparator = "-";

        /// <summary>
        /// A fresh info object is created here so the Fill methods can write into it without a null
        /// check.
        /// </summary>
        public GradingObject(ToolType type, ObjectId dbObjId, ObjectId psObjId)
        {
            ToolType = type;
            m_dbObjId = dbObjId;
            m_psObjId = psObjId;
            m_info = new GradingElementInfo();
        }

        /// <summary>
        /// Splitting on every restricted character and joining the pieces with nothing drops each
        /// occurrence; for example, "a/b:c" becomes "abc". A null input throws.
        /// </summary>
        public static string RemoveRestrictedChars(string input)
        {
            return String.Join("", input.Split(RESTRICTED_CHARACTERS));
        }

        /// <summary>
        /// Returns the first property set on the entity whose definition name matches the tool
        /// type's definition name, or ObjectId.Null when none matches.
        /// </summary>
        public static ObjectId PsetIdForObject(ToolType type, DBObject entity, Transaction t)
        {
            string propSetDefName = GfElementPropertySetDef.PropertySetDefinitionName(type);
            ObjectIdCollection propSets = PropertyDataServices.GetPropertySets(entity);
            foreach (ObjectId psId in propSets)
            {
                PropertySet pset = t.GetObject(psId, OpenMode.ForRead) as PropertySet;
                if (pset != null && pset.PropertySetDefinitionName == propSetDefName)
                {
                    return psId;
                }
            }

            return ObjectId.Null;
        }

        /// <summary>
        /// Real maps to double, Text and List map to string, TrueFalse maps to bool, and any other
        /// data type falls back to int.
        /// </summary>
        private static Type GetDataType(DataType dataType)
        {
            if (dataType == DataType.Real)
                return typeof(double);
            else if (dataType == DataType.Text || dataType == DataType.List)
                return typeof(string);
            else if (dataType == DataType.TrueFalse)
                return typeof(bool);
            return typeof(int);
        }

        private static object ConvertType(object value, DataType dataType)
        {
            // Convert.ChangeType throws when the value cannot be converted, such as non-numeric
            // text for a Real property; a null value stays null.
            return value == null ? null : Convert.ChangeType(value, GetDataType(dataType));
        }

        /// <summary>
        /// Starts from white. ByColor, ByAci and ByPen use the color value directly. ByLayer takes
        /// the layer's color if the layer opens. ByBlock uses the value of index 7 once the owner
        /// block record opens, or the current space as a fallback. Foreground, LayerOff and
        /// LayerFrozen stay white.
        /// </summary>
        public static System.Drawing.Color ResolveColor(Entity entity, Transaction t)
        {
            Autodesk.AutoCAD.Colors.Color entityColor = entity.Color;
            System.Drawing.Color color = System.Drawing.Color.White;
            ColorMethod method = entityColor.ColorMethod;
            switch (method)
            {
                case ColorMethod.ByColor:
                case ColorMethod.ByAci:
                case ColorMethod.ByPen:
                    color = entityColor.ColorValue;
                    break;
                case ColorMethod.ByBlock:
                    {
                        BlockTableRecord blockRecord = t.GetObject(entity.OwnerId, OpenMode.ForRead) as BlockTableRecord;
                        if (blockRecord == null && entity.Database != null)
                        {
                            // for entities in the paperspace viewport clip regions, we don't the blockRecord, 
                            // in that case, try using the current space
                            blockRecord = t.GetObject(entity.Database.CurrentSpaceId, OpenMode.ForRead) as BlockTableRecord;
                        }

                        if (blockRecord != null)
                        {
                            color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByBlock, 7).ColorValue;
                        }
                    }
                    break;
                case ColorMethod.ByLayer:
                    {
                        LayerTableRecord layerRecord = t.GetObject(entity.LayerId,
                                                OpenMode.ForRead) as LayerTableRecord;
                        if (layerRecord != null)
                        {
                            color = layerRecord.Color.ColorValue;
                        }
                        break;
                    }
                case ColorMethod.Foreground:
                    break;
                case ColorMethod.LayerOff:
                    break;
                case ColorMethod.LayerFrozen:
                    break;
            }

            return color;
        }

        /// <summary>
        /// Writes every definition that has a properties entry after ConvertType, always writes the
        /// cleaned name to a text Name property, and leaves definitions without an entry unchanged,
        /// then recolors the entity. Returns true once the definition opens; returns false for an
        /// invalid id, a null info, or a set or definition that does not open.
        /// </summary>
        public bool UpdateDrawingObject(Transaction t)
        {
            if (m_dbObjId.IsValid && m_psObjId.IsValid && m_info != null)
            {
                PropertySet pset = t.GetObject(m_psObjId, OpenMode.ForWrite) as PropertySet;
                if (pset != null)
                {
                    PropertySetDefinition psDef = t.GetObject(pset.PropertySetDefinition, OpenMode.ForRead) as PropertySetDefinition;
                    if (psDef != null)
                    {
                        foreach (PropertyDefinition propDef in psDef.Definitions)
                        {
                            object value;
                            // The Name check comes first, so a Name entry in properties is ignored
                            // for a text Name property.
                            if (propDef.GlobalName == "Name" && propDef.DataType == DataType.Text)
                            {
                                value = RemoveRestrictedChars(m_info.name);
                            }
                            else if (m_info.properties == null || !m_info.properties.TryGetValue(propDef.GlobalName, out value))
                            {
                                continue;
                            }
                            else
                            {
                                // A failed conversion throws out of the method after earlier
                                // properties have already been set in the open transaction.
                                value = ConvertType(value, propDef.DataType);
                            }


                            pset.SetAt(propDef.Id, value);
                        }


                        Entity entity = t.GetObject(m_dbObjId, OpenMode.ForRead) as Entity;

                        if (entity != null)
                        {
                            System.Drawing.Color resolvedColor = ResolveColor(entity, t);
                            // to avoid 
                            //      Autodesk.AutoCAD.Runtime.Exception
                            //      eNotChangeable -2147467191(0x80004009)
                            if (resolvedColor.R != m_info.color.r || resolvedColor.G != m_info.color.g || resolvedColor.B != m_info.color.b)
                            {
                                // The entity was opened for read, so it is upgraded only when a
                                // change is actually needed.
                                entity.UpgradeOpen();
                                entity.Color = Autodesk.AutoCAD.Colors.Color.FromRgb((byte)m_info.color.r, (byte)m_info.color.g, (byte)m_info.color.b);
                            }
                        }

                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A null result from GetGeometry means failure and also leaves isValid false.
        /// </summary>
        public bool FillGeometry(Transaction t)
        {
            DBObject entity = t.GetObject(m_dbObjId, OpenMode.ForRead);
            m_info.geometry = GradingGeometry.GetGeometry(entity);

            return m_info.geometry != null;
        }

        /// <summary>
        /// Reuses and clears an existing dictionary so that stale keys disappear. A property named
        /// Name also sets the cleaned name through ToString, which throws when that value is null.
        /// The reference id becomes the entity handle written as a decimal number.
        /// </summary>
        public void FillProperties(PropertySet pset, PropertySetDefinition psDef)
        {
            if (m_info.properties == null)
                m_info.properties = new Dictionary<string, object>();
            else
                m_info.properties.Clear();
            for (int i = 0; i < psDef.Definitions.Count; ++i)
            {
                PropertyDefinition propDef = psDef.Definitions[i];
                m_info.properties[propDef.GlobalName] = pset.GetAt(propDef.Id);
                if (propDef.GlobalName == "Name")
                {
                    m_info.name = RemoveRestrictedChars(m_info.properties[propDef.GlobalName].ToString());
                }
            }
            m_info.referenceId = m_dbObjId.Handle.Value.ToString();
        }

        /// <summary>
        /// Returns false only when the stored id does not open as a PropertySet.
        /// </summary>
        public bool FillProperties(Transaction t, PropertySetDefinition psDef)
        {
            PropertySet pset = t.GetObject(m_psObjId, OpenMode.ForRead) as PropertySet;
            if (pset == null)
                return false;
            FillProperties(pset, psDef);

            return true;
        }

        /// <summary>
        /// Returns false when the id is invalid or the object is not an Entity; otherwise copies
        /// the resolved RGB into the info.
        /// </summary>
        public bool FillColor(Transaction t)
        {
            if (m_dbObjId.IsValid)
            {
                Entity entity = t.GetObject(m_dbObjId, OpenMode.ForRead) as Entity;
                if (entity != null)
                {
                    System.Drawing.Color resolvedColor = ResolveColor(entity, t);
                    m_info.color.r = resolvedColor.R;
                    m_info.color.g = resolvedColor.G;
                    m_info.color.b = resolvedColor.B;
                    return true;
                }
            }
            return false;
        }

        public ToolType ToolType { get; }

        public ObjectId DbObjId { get { return m_dbObjId; } }

        public ObjectId PSObjId { get { return m_psObjId; } }

        public double[] PointCoords { get { return m_info.geometry; } }

        /// <summary>
        /// Replaces the whole info object; a null value makes UpdateDrawingObject and isValid
        /// return false.
        /// </summary>
        public GradingElementInfo ElementInfo { get { return m_info; } set { m_info = value; } }

        /// <summary>
        /// Color and name are not checked.
        /// </summary>
        public bool isValid()
        {
            return m_info != null && m_info.geometry != null && m_info.properties != null;
        }

        public bool ValidateClose()
        {
            return GradingGeometry.IsClosed(m_info.geometry);
        }

        /// <summary>
        /// Matches the prefix ignoring case and parses the rest; for prefix "Pad" and name "pad 12"
        /// the suffix " 12" gives 12. No match, or an empty or non-numeric suffix, gives 0.
        /// </summary>
        private int NameNumber(string namePrefix)
        {
            if (m_info.name.StartsWith(namePrefix, StringComparison.InvariantCultureIgnoreCase))
            {
                string suffix = m_info.name.Substring(namePrefix.Length, m_info.name.Length - namePrefix.Length);
                try
                {
                    return Int32.Parse(suffix);
                }
                catch (FormatException)
                {
                    return 0;
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns 0 for an empty list or when no name carries a number after the prefix.
        /// </summary>
        private static int LastNameNumber(List<GradingObject> objects, string namePrefix)
        {
            int largest = 0;
            foreach (GradingObject obj in objects)
            {
                int number = obj.NameNumber(namePrefix);
                if (number > largest)
                    largest = number;
            }
            return largest;
        }

        
        public static string GetInitialName(Entity entity, Transaction t, ToolType toolType)
        {
            return GetInitialName(entity, t, toolType, true);
        }

        /// <summary>
        /// A Civil entity with a non-empty Name, or else a COGO point with a non-empty PointName,
        /// keeps that name. Otherwise the prefix is the tool's display name, or the layer name when
        /// the layer is not layer zero, and the number is the drawing's counter for the tool type.
        /// For example, layer Walls with counter 3 gives "Walls - 3" and stores 4.
        /// </summary>
        public static string GetInitialName(Entity entity, Transaction t, ToolType toolType, bool updateCounter)
        {

            if (entity is Autodesk.Civil.DatabaseServices.Entity)
            {
                Autodesk.Civil.DatabaseServices.Entity civilEntity = entity as Autodesk.Civil.DatabaseServices.Entity;
                if (civilEntity.Name != null && civilEntity.Name != "")
                {
                    return civilEntity.Name;
                }
            }
            else if (entity is Autodesk.Civil.DatabaseServices.CogoPoint)
            {
                Autodesk.Civil.DatabaseServices.CogoPoint cogoPoint = entity as Autodesk.Civil.DatabaseServices.CogoPoint;
                if (cogoPoint.PointName != null && cogoPoint.PointName != "")
                {
                    return cogoPoint.PointName;
                }
            }

            string namePrefix = toolType.GetDisplayName();

            if (!entity.LayerId.Equals(entity.Database.LayerZero))
            {
                namePrefix = entity.Layer;
            }

            string counterPropName = GfModelData.CounterPropertyName(toolType);
            int typeCounter;
            // When the read reports false, numbering starts at 1.
            if (!GfModelData.GetModelProperty(entity.Database, t, counterPropName, out typeCounter))
            {
                typeCounter = 1;
            }
            string initialName = string.Format("{0} {1} {2}", namePrefix, m_nameSeparator, typeCounter);
            if (updateCounter)
            {
                // The prefix increment stores the next number, while the name already built keeps
                // the current one.
                GfModelData.SetModelProperty(entity.Database, t, counterPropName, ++typeCounter);
            }
            return initialName;
        }

        /// <summary>
        /// Seeds an empty array for every tool type in GfElementPropertySetDef.Types, so callers
        /// can index any of them. When the definitions dictionary is missing, it returns those
        /// empty entries without creating it.
        /// </summary>
        private static Dictionary<ToolType, GradingObject[]> GetAllObjects(Document doc, Transaction t)
        {
            var res = new Dictionary<ToolType, GradingObject[]>();

            // identify property set definitions for tools
            var tmpTypeMap = new Dictionary<string, ToolType>();
            foreach (ToolType type in GfElementPropertySetDef.Types)
            {
                var psetDefName = GfElementPropertySetDef.PropertySetDefinitionName(type);
                tmpTypeMap.Add(psetDefName, type);
                res[type] = new GradingObject[0];
            }

            var ms = SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);

            using (var psetDefs = GfElementPropertySetDef.GfPropertySetDefinitions(doc.Database, createDictIfNotFound: false))
            {
                if (psetDefs == null)
                    return res;
                foreach (ObjectId psetDefId in psetDefs.Records)
                {
                    PropertySetDefinition psDef = t.GetObject(psetDefId, OpenMode.ForRead) as PropertySetDefinition;
                    ToolType type;
                    if (psDef == null || !tmpTypeMap.TryGetValue(psDef.Name, out type))
                        continue;

                    ObjectIdCollection propertySetIdCollection = PropertyDataServices.GetAllPropertySetsUsingDefinition(psetDefId, false);
                    List<GradingObject> gos = new List<GradingObject>();
                    // import back attached properties and geometry
                    foreach (ObjectId psId in propertySetIdCollection)
                    {
                        PropertySet pset = t.GetObject(psId, OpenMode.ForRead) as PropertySet;
                        // Only objects owned directly by model space are kept, so objects inside
                        // block records are skipped as well.
                        var dbObjOnXref = t.GetObject(pset.ObjectAttachedTo, OpenMode.ForRead);
                        if (dbObjOnXref.OwnerId!=ms)//subelement is on xref
                        {
                            continue;
                        }

                        GradingObject go = new GradingObject(type, pset.ObjectAttachedTo, psId);
                        // The fills short-circuit at the first failure, and the partly filled
                        // object is dropped.
                        if (go.FillGeometry(t) && go.FillProperties(t, psDef) && go.FillColor(t))
                        {
                            gos.Add(go);
                        }
                    }
                    res[type] = gos.ToArray();
                }
                return res;
            }
        }



        /// <summary>
        /// When renumbering happens, the zone entry becomes grading-limit zones, then the other
        /// zones in their new order, then zones with a null GradingLimit in their original order.
        /// The new priorities live only in the info dictionaries; nothing here writes them to the
        /// drawing.
        /// </summary>
        public static Dictionary<ToolType, GradingObject[]> GetAllObjectsWithResetPriorityForZone(Document doc, Transaction t)
        {
            Dictionary<ToolType, GradingObject[]> dict = GetAllObjects(doc, t);
            if (dict.TryGetValue(ToolType.Zone, out GradingObject[] zoneObjects))
            {
                if (TryResetZonePriority(zoneObjects, out GradingObject[] newZoneObjects))
                {
                    // Zones without a GradingLimit value are not renumbered, but stay in the list.
                    dict[ToolType.Zone] = newZoneObjects.Concat(zoneObjects.Except(newZoneObjects)).ToArray();
                }
            }
            return dict;
        }

        /// <summary>
        /// The map is empty when no renumbering happens.
        /// </summary>
        public static Dictionary<ObjectId, object> GetResetZonePriorityDict(Document doc, Transaction t)
        {
            Dictionary<ObjectId, object> res = new Dictionary<ObjectId, object>();
            Dictionary<ToolType, GradingObject[]> dict = GetAllObjects(doc, t);
            if (dict.TryGetValue(ToolType.Zone, out GradingObject[] zoneObjects))
            {
                if (TryResetZonePriority(zoneObjects, out GradingObject[] newZoneObjects))
                {
                    foreach(var obj in newZoneObjects)
                    {
                        res.Add(obj.PSObjId, obj.ElementInfo.properties[PropNames.Priority]);
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Splits the zones by GradingLimit, leaving out null values, and sorts each group with
        /// PriorityComparer(true). Renumbering runs only when a grading-limit zone exists or the
        /// first sorted other zone has a negative Priority. Grading-limit zones then get 1, 2 and
        /// so on, and the others continue, so two limit zones and three others end with priorities
        /// 1 to 5. The priorities are changed inside the given objects themselves.
        /// </summary>
        private static bool TryResetZonePriority(GradingObject[] zoneObjects, out GradingObject[] newZoneObjects)
        {
            bool res = false;
            newZoneObjects = null;
            if (zoneObjects != null && zoneObjects.Length >= 1)
            {
                // seperate zone objects to 2 part: surface zone and grading limit zone, rest priority by reverse priority order
                var noGradingLimitZoneObjects = Array.FindAll(zoneObjects, item => item.ElementInfo.properties[PropNames.GradingLimit] != null && !(bool)item.ElementInfo.properties[PropNames.GradingLimit]);
                var gradingLimitZoneObjects = Array.FindAll(zoneObjects, item => item.ElementInfo.properties[PropNames.GradingLimit] != null && (bool)item.ElementInfo.properties[PropNames.GradingLimit]);
                PriorityComparer comparer = new PriorityComparer(true);
                Array.Sort(noGradingLimitZoneObjects, comparer);
                Array.Sort(gradingLimitZoneObjects, comparer);


                // Only the first element after sorting is checked for a negative priority.
                if (gradingLimitZoneObjects.Length != 0 || (noGradingLimitZoneObjects.Length != 0 && (int)noGradingLimitZoneObjects[0].ElementInfo.properties[PropNames.Priority] < 0))
                {
                    var priority = 1;
                    foreach (var obj in gradingLimitZoneObjects)
                    {
                        obj.ElementInfo.properties[PropNames.Priority] = priority++;
                    }
                    foreach (var obj in noGradingLimitZoneObjects)
                    {
                        obj.ElementInfo.properties[PropNames.Priority] = priority++;
                    }

                    newZoneObjects = new GradingObject[gradingLimitZoneObjects.Length + noGradingLimitZoneObjects.Length];
                    Array.Copy(gradingLimitZoneObjects, newZoneObjects, gradingLimitZoneObjects.Length);
                    Array.Copy(noGradingLimitZoneObjects, 0, newZoneObjects, gradingLimitZoneObjects.Length, noGradingLimitZoneObjects.Length);

                    res = true;
                }
                
            }
            return res;
        }

        /// <summary>
        /// Adds one entry per UI category whose tool type was read. SurfaceZone takes zones whose
        /// GradingLimit is false, any other zone category takes those whose GradingLimit is true,
        /// and both are sorted with PriorityComparer(false). Zones with a null GradingLimit appear
        /// in neither. Other categories share the read array.
        /// </summary>
        public static Dictionary<ElementCategoryTypeUI, GradingObject[]> GetAllObjectsByCategory(Document doc, Transaction t)
        {
            Dictionary<ElementCategoryTypeUI, GradingObject[]> res = new Dictionary<ElementCategoryTypeUI, GradingObject[]>();
            Dictionary<ToolType, GradingObject[]> dict = GetAllObjects(doc, t);
            foreach (ElementCategoryTypeUI item in Enum.GetValues(typeof(ElementCategoryTypeUI)))
            {
                ToolType key = item.ToToolType();
                GradingObject[] value = null;
                if (dict.TryGetValue(key, out value))
                {
                    if (key == ToolType.Zone)
                    {
                        GradingObject[] zoneObjects = null;

                        if (item == ElementCategoryTypeUI.SurfaceZone)
                        {
                            zoneObjects = Array.FindAll(value, zone => zone.ElementInfo.properties[PropNames.GradingLimit] != null && !(bool)zone.ElementInfo.properties[PropNames.GradingLimit]);
                        }
                        else
                        {
                            zoneObjects = Array.FindAll(value, zone => zone.ElementInfo.properties[PropNames.GradingLimit] != null && (bool)zone.ElementInfo.properties[PropNames.GradingLimit]);
                        }
                        PriorityComparer comparer = new PriorityComparer(false);
                        // FindAll returns a new array, so this sort leaves the arrays returned by
                        // GetAllObjects unchanged.
                        Array.Sort(zoneObjects, comparer);
                        res[item] = zoneObjects;
                    }
                    else
                    {
                        res[item] = value;
                    }
                }
            }
            return res;
        }

        private ObjectId m_dbObjId;
        private ObjectId m_psObjId;
        private GradingElementInfo m_info;
    }
}
