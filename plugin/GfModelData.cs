using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;

namespace Autodesk.Civil.Brirono
{
    // A helper module to get and saved data to document model. All data are stored within gorund force named object dictionary to avoid conflicts with name from other applications.
    public static partial class GfModelData
    {
        static private readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        static private string GF_NOD_ENTRY_NAME = "_AECC_BRIRONO";

        /// <summary>
        /// Key under which the next counter for a tool type is stored, built from the tool type's
        /// glob name, e.g. "Next" + name + "Counter".
        /// </summary>
        public static string CounterPropertyName(ToolType type)
        {
            return string.Format("Next{0}Counter", type.GetGlobName());
        }

        // Get Brirono dictionary which is stored within named object dictionary. Return null if Groundofrce dictionary is missing.
        public static DBDictionary GetEntryDictionary(Database db, Transaction t, string entryName, bool openForWrite)
        {
            DBDictionary gfDict = null;
            // The named object dictionary is opened for read only; only the sub-dictionary is
            // opened for write when asked, so a plain lookup does not upgrade the root.
            var nod = t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
            if(nod != null)
            {
                if(nod.Contains(entryName))
                {
                    var gfDictId = nod.GetAt(entryName);
                    // A key present but pointing at something other than a dictionary yields null
                    // here, the same as a missing key.
                    gfDict = t.GetObject(gfDictId, openForWrite ? OpenMode.ForWrite : OpenMode.ForRead) as DBDictionary;
                }
            }
            return gfDict;
        }

        // Get Brirono dictioanry which is stored within named object dictionary. Add a new one if missing.
        public static DBDictionary GetOrAddEntryDictionary(Database db, Transaction t, string entryName)
        {
            // Opens the existing dictionary for write because callers of this method go on to add
            // or change records in it.
            DBDictionary gfDict = GetEntryDictionary(db, t, entryName, true);
            if(gfDict == null)
            {
                // not found, add a new Brirono dict
                DBDictionary nod = t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                if(nod != null)
                {
                    gfDict = new DBDictionary();
                    nod.SetAt(entryName, gfDict);
                    // The new dictionary must be registered with the transaction after SetAt,
                    // otherwise it is not committed with the drawing.
                    t.AddNewlyCreatedDBObject(gfDict, true);
                }
            }
            // Still null if the named object dictionary could not be read as a dictionary.
            return gfDict;
        }

        // Get Xrecord stored in specified dictionary by property name (first look up in the dictionary and create an Xrecord if missing).
        // Since all properties are all name by a static name, it is save to add additional properties to the specified dictionary which is Brirono dictioanry
        // or a sub-dictioanry within Brirono dictionary.
        public static ObjectId GetPropertyRecord(Transaction t, DBDictionary dict, string propertyName, bool addIfMissing)
        {
            var propertyId = ObjectId.Null;
            if (dict != null)
            {
                if (dict.Contains(propertyName))
                {
                    propertyId = dict.GetAt(propertyName);
                }
                // A key whose id is not valid is treated like a missing key, and a new Xrecord
                // replaces it under the same name.
                if(!propertyId.IsValid && addIfMissing)
                {
                    // create an Xrecord if missing
                    var record = new Xrecord();
                    dict.SetAt(propertyName, record);
                    // Registering with the transaction gives the record its ObjectId; reading
                    // ObjectId before this would not give a usable id.
                    t.AddNewlyCreatedDBObject(record, true);
                    propertyId = record.ObjectId;
                }
            }
            // ObjectId.Null when the dictionary is null, or when the key is missing and
            // addIfMissing is false.
            return propertyId;
        }

        /// <summary>
        /// Removes only the dictionary entry; returns false when the dictionary is null or has no
        /// such key.
        /// </summary>
        public static bool RemovePropertyRecord(Transaction t, DBDictionary dict, string propertyName)
        {
            if (dict != null)
            {
                if (dict.Contains(propertyName))
                {
                    dict.Remove(propertyName);
                    return true;
                }
            }
            return false;
        }

        // Model property record is stored in Brirono dictionary.
        private static ObjectId GetModelPropertyRecord(Database db, Transaction t, string propertyName, bool addIfMissing)
        {
            // Read-only lookups never create the Brirono dictionary, so getters leave a
            // drawing without one unchanged.
            var gfDict = addIfMissing ? GetOrAddEntryDictionary(db, t, GF_NOD_ENTRY_NAME) : GetEntryDictionary(db, t, GF_NOD_ENTRY_NAME, false);
            return GetPropertyRecord(t, gfDict, propertyName, addIfMissing);
        }

        // Xrecord group code for each type of property supported
        public static int GetTypeCode<T>()
        {
            // int and Int16 share code 90, and double and float share 40, so a value written as
            // one can be read back as the other through Convert.ChangeType.
            if (typeof(T) == typeof(int) || typeof(T) == typeof(Int16))
            {
                return 90;
            }
            else if (typeof(T) == typeof(Int64))
            {
                return 160;
            }
            else if (typeof(T) == typeof(double) || typeof(T) == typeof(float))
            {
                return 40;
            }
            else if (typeof(T) == typeof(ObjectId))
            {
                return 330;
            }
            else if (typeof(T) == typeof(bool))
            {
                return 290;
            }
            else if (typeof(T) == typeof(string))
            {
                return 1;
            }
            // Any other type fails here, on both the read and the write path.
            throw new NotSupportedException("Unsupported type");
        }

        // holder for common value get code
        public static bool GetPropertyValue<T>(Transaction t, ObjectId propertyId, out T outValue)
        {
            if(propertyId.IsValid)
            {
                var record = t.GetObject(propertyId, OpenMode.ForRead) as Xrecord;
                if(record != null)
                {
                    // Only the first element whose group code matches T is returned; later ones
                    // are ignored.
                    foreach(var element in record.Data)
                    {
                        if(element.TypeCode == GetTypeCode<T>())
                        {
                            // Convert.ChangeType throws rather than returning false when the
                            // stored value cannot become T.
                            outValue = (T)Convert.ChangeType(element.Value, typeof(T));
                            return true;
                        }
                    }
                }
            }
            // On any miss the out value is default(T), for example 0 or false, so callers must
            // check the return value before using it.
            outValue = default(T);
            return false;
        }

        // get value of property using specified type (for simple type, such as int, double, etc only)
        public static bool GetModelProperty<T>(Database db, Transaction t, string propertyName, out T outValue)
        {
            var propertyId = GetModelPropertyRecord(db, t, propertyName, false);
            return GetPropertyValue<T>(t, propertyId, out outValue);
        }

        // special function to get an object id collection stored as an Xrecord typed value 
        public static bool GetModelProperty(Database db, Transaction t, string propertyName, out ObjectIdCollection ids)
        {
            var propertyId = GetModelPropertyRecord(db, t, propertyName, false);
            if (propertyId.IsValid)
            {
                var record = t.GetObject(propertyId, OpenMode.ForRead) as Xrecord;
                if (record != null)
                {
                    ids = new ObjectIdCollection();
                    foreach (var element in record.Data)
                    {
                        // Only soft pointer entries are collected; other group codes in the record
                        // are skipped.
                        if (element.TypeCode == (short)DxfCode.SoftPointerId)
                        {
                            // Null ids are dropped, so a record holding only null pointers reads
                            // as an empty result and returns false.
                            if (!((ObjectId)Convert.ChangeType(element.Value, typeof(ObjectId))).IsNull)
                            {
                                ids.Add((ObjectId)Convert.ChangeType(element.Value, typeof(ObjectId)));
                            }
                        }
                    }
                    // An existing record with no usable ids returns false but still hands back an
                    // empty collection, not null.
                    return ids.Count > 0;
                }
            }
            ids = null;
            return false;
        }

        // special function to get a string list stored as an Xrecord typed value 
        public static bool GetModelProperty(Database db, Transaction t, string propertyName, out List<string> ids)
        {
            var propertyId = GetModelPropertyRecord(db, t, propertyName, false);
            if (propertyId.IsValid)
            {
                var record = t.GetObject(propertyId, OpenMode.ForRead) as Xrecord;
                if (record != null)
                {
                    ids = new List<string>();
                    foreach (var element in record.Data)
                    {
                        if (element.TypeCode == (short)DxfCode.Text)
                        {
                            ids.Add((string)Convert.ChangeType(element.Value, typeof(string)));
                        }
                    }
                    // As with the id list, an empty but present record returns false with an empty
                    // list.
                    return ids.Count > 0;
                }
            }
            ids = null;
            return false;
        }

        public static bool SetPropertyValue<T>(Transaction t, ObjectId propertyId, T value)
        {
            if(propertyId.IsValid)
            {
                var record = t.GetObject(propertyId, OpenMode.ForWrite) as Xrecord;
                if(record != null)
                {
                    // Replaces the whole record data with a single typed value, dropping anything
                    // stored before.
                    record.Data = new ResultBuffer(new TypedValue(GetTypeCode<T>(), value));
                    return true;
                }
            }
            return false;
        }

        public static bool SetModelProperty<T>(Database db, Transaction t, string propertyName, T value)
        {
            var propertyId = GetModelPropertyRecord(db, t, propertyName, true);
            return SetPropertyValue(t, propertyId, value);
        }

        // remove a property record from the brirono's dictionary
        public static bool RemoveModelProperty(Database db, Transaction t, string propertyName)
        {
            var gfDict = GetEntryDictionary(db, t, GF_NOD_ENTRY_NAME, true);
            return RemovePropertyRecord(t, gfDict, propertyName);
        }

        /// <summary>
        /// Writes every id as a soft pointer, in collection order, so the ObjectIdCollection getter
        /// reads them back in the same order.
        /// </summary>
        public static ResultBuffer ToResultBuffer(this ObjectIdCollection ids)
        {
            var num = ids.Count;
            var resultArray = new TypedValue[num];
            for (int i = 0; i < num; i++)
            {
                resultArray[i] = new TypedValue((int)DxfCode.SoftPointerId, ids[i]);
            }
            return new ResultBuffer(resultArray);
        }

        // special function to save an object id collection as an Xrecord typed value 
        public static bool SetModelProperty(Database db, Transaction t, string propertyName, ObjectIdCollection ids)
        {
            ObjectId propertyId = GetModelPropertyRecord(db, t, propertyName, true);
            if (propertyId.IsValid)
            {
                Xrecord record = t.GetObject(propertyId, OpenMode.ForWrite) as Xrecord;
                if (record != null)
                {
                    record.Data = ids.ToResultBuffer();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Each string becomes one Text entry, so the List&lt;string&gt; getter reads them back in
        /// the same order.
        /// </summary>
        public static ResultBuffer ToResultBuffer(this List<string> ids)
        {
            var num = ids.Count;
            var resultArray = new TypedValue[num];
            for (int i = 0; i < num; i++)
            {
                resultArray[i] = new TypedValue((int)DxfCode.Text, ids[i]);
            }
            return new ResultBuffer(resultArray);
        }

        // special function to save a string list as an Xrecord typed value 
        public static bool SetModelProperty(Database db, Transaction t, string propertyName, List<string> ids)
        {
            ObjectId propertyId = GetModelPropertyRecord(db, t, propertyName, true);
            if (propertyId.IsValid)
            {
                Xrecord record = t.GetObject(propertyId, OpenMode.ForWrite) as Xrecord;
                if (record != null)
                {
                    record.Data = ids.ToResultBuffer();
                    return true;
                }
            }
            return false;
        }

        public static readonly string EXISTING_GROUND_ID = "ExistingGroundId";
        public static readonly string PROPOSED_GROUND_ID = "ProposedGroundId";
        public static readonly string PROPOSED_GROUND_IDS = "ProposedGroundIds";
        public static readonly string LAST_PG_STYLE_ID = "LastPGStyleId";
        public static readonly string LAST_GO_SITE_ID = "LastGOSiteId";
        public static readonly string GO_SITE_IDS = "GOSiteIds";
        public static readonly string GO_NAME_PREFIX_COUNTER = "GoNamePrefixCounter";
        public static readonly string LAST_GO_NAME_PREFIX = "LastGONamePrefix";
        public static readonly string GO_NAME_PREFIX_LIST = "GONamePrefixList";
        public static readonly string LAST_FL_STYLE_ID = "LastFLStyleId";
        public static readonly string LAST_GO_POINT_GROUP_ID = "LastGOPointGroupId";
        public static readonly string GO_POINT_GROUP_IDS = "GOPointGroupIds";
        public static readonly string LAST_POINT_STYLE_ID = "LastPointStyleId";
        public static readonly string FIX_BORDER = "FixBorder";
        public static readonly string GRADING_ZONE_ONLY = "GradingZoneOnly";
        public static readonly string MIN_SLOPE = "MinSlope";
        public static readonly string MAX_SLOPE = "MaxSlope";
        public static readonly string VOLUME_CONSTRAINT = "volumeConstraint";
        public static readonly string TOLERANCE = "Tolerance";
        public static readonly string REFINE_SURFACE = "RefineSurface";
        public static readonly string MESH_QUALITY = "MeshQuality";
        public static readonly string MAX_MESH_SIZE = "MaxMeshSize";
        public static readonly string OBJECTIVES = "Objectives";
        public static readonly string GRADE_CHANGE = "GradeChange";
        public static readonly string MINIMIZE_EARTHWORK = "MinimizeEarthwork";
        public static readonly string CUT_FILL_BALANCE = "CutFillBalance";
        public static readonly string MAX_ITERATION_COUNT = "MaxIterationCount";
        public static readonly string PSET_SCHEMA_VERSION = "PsetSchemaVersion";
        public static readonly string SITE_ID = "SiteId";
        public static readonly string CONTOUR_INTERVAL = "ContourInterval";
        public static readonly string CONTOUR_BASE_ELEVATION = "ContourBaseElevation";
        public static readonly string ADVANCED_SETTINGS = "AdvancedSettings";
        public static readonly string SLOPE_RANGE_SETTINGS = "SlopeRangeSettings";

        // retrive brirono's model version
        public static SemVersion GetModelVersion(Database db, Transaction t)
        {
            string versionString;
            SemVersion outVersion = SemVersion.NO_GO_VERSION;
            // A missing or unreadable version string leaves the result as NO_GO_VERSION.
            if (GetModelProperty<string>(db, t, PSET_SCHEMA_VERSION, out versionString))
            {
                try
                {
                    outVersion = SemVersion.FromString(versionString);
                }
                catch (ArgumentException ex)
                {
                    // A badly formed version is logged and treated like no version, not passed on
                    // as an error.
                    Logger.Error("Version format incorrect", ex);
                }
            }
            return outVersion;
        }

        // set and save functionality version to model. This function can only be invoked if:
        // 1. user confirmed to continue after notified that a newer version exists in model. In this case, the version will be changed to current version.
        // 2. user confirmed to continue when functionality mismatch. In this case, the version will be changed to current version.
        // 3. no version information was found in model.
        public static bool SetModelVersion(Database db, Transaction t, SemVersion version)
        {
            // Stored as a string so it can be parsed back with SemVersion.FromString.
            return SetModelProperty<string>(db, t, PSET_SCHEMA_VERSION, version.ToString());
        }
    }

    public partial class GfOutputDictionary
    {
        /// <summary>
        /// Output mappings live in their own entry, separate from the settings dictionary.
        /// </summary>
        static private string GF_OUTPUT_ENTRY_NAME = "_AECC_GF_OUTPUT";

        private readonly DBDictionary dict;
        private readonly Database db;
        private readonly Transaction t;

        /// <summary>
        /// With addIfMissing false the dictionary may be null; reads then return false, and SetGuid
        /// writes nothing and returns false.
        /// </summary>
        public GfOutputDictionary(Database db, Transaction t, bool addIfMissing)
        {
            this.db = db;
            this.t = t;
            if (addIfMissing)
            {
                dict = GfModelData.GetOrAddEntryDictionary(db, t, GF_OUTPUT_ENTRY_NAME);
            }
            else
            {
                dict = GfModelData.GetEntryDictionary(db, t, GF_OUTPUT_ENTRY_NAME, false);
            }
        }

        /// <summary>
        /// get guid from Xrecord stored in brirono object dictioanry
        /// </summary>
        /// <param name="handleString"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        public bool GetGuid(string handleString, out string guid)
        {
            var propertyId = GfModelData.GetPropertyRecord(t, dict, handleString, false);
            return GfModelData.GetPropertyValue(t, propertyId, out guid);
        }

        /// <summary>
        /// set object handle and guid mapping uisng Xrecord string value in brirono object dictionary
        /// </summary>
        /// <param name="handleString"></param>
        /// <param name="guid"></param>
        /// <returns></returns>
        public bool SetGuid(string handleString, string guid)
        {
            // Keyed by entity handle string, so each handle holds one plan id and a second SetGuid
            // overwrites it.
            var propertyId = GfModelData.GetPropertyRecord(t, dict, handleString, true);
            return GfModelData.SetPropertyValue(t, propertyId, guid);
        }

        // Removed erased entities
        public bool CleanGuids()
        {
            var numDeleted = 0;
            if (dict != null)
            {
                var deletedKeys = new List<string>();
                // Keys are gathered first and removed after the loop, because the dictionary
                // cannot be changed while it is being enumerated.
                foreach (DBDictionaryEntry entry in dict)
                {
                    try
                    {
                        // Keys are parsed as hexadecimal handles, matching Handle.ToString.
                        var handle = new Handle(Convert.ToInt64(entry.Key, 16));
                        var oid = db.GetObjectId(false, handle, 0);
                        if (!oid.IsErased)
                        {
                            continue;
                        }
                    }
                    catch (Autodesk.AutoCAD.Runtime.Exception)
                    { }
                    deletedKeys.Add(entry.Key);
                }
                numDeleted = deletedKeys.Count;
                foreach (var key in deletedKeys)
                {
                    dict.Remove(key);
                }
            }
            return numDeleted > 0;
        }

        private void AddToExistingIdList(ObjectId id, Dictionary<string, ObjectId> existingIds)
        {
            // Ids that do not open as an Entity are skipped.
            var entity = t.GetObject(id, OpenMode.ForRead) as Entity;
            if (entity != null)
            {
                if (GetGuid(entity.Handle.ToString(), out string guid))
                {
                    // A later entity with the same plan id overwrites the earlier one, so each
                    // plan id keeps the last entity found.
                    existingIds[guid] = entity.ObjectId;
                }
            }
        }

        public Dictionary<string, ObjectId> GetExistingFeatureLineIds(ObjectId siteId, string namePrefix)
        {
            var allIds = GetAllFeaureLineIds(siteId);
            var outputId = new Dictionary<string, ObjectId>();
            foreach (ObjectId id in allIds)
            {
                // A null or empty prefix matches every feature line.
                bool prefixMatch = true;
                if (!string.IsNullOrEmpty(namePrefix))
                {
                    prefixMatch = GfModelData.GetCivilObjectName(t, id).StartsWith(namePrefix);
                }
                if (prefixMatch)
                {
                    AddToExistingIdList(id, outputId);
                }
            }
            return outputId;
        }

        /// <summary>
        /// get all cogo point ids with a valid mapping to an id in grading plan
        /// </summary>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public Dictionary<string, ObjectId> GetExistingPointIds(ObjectId groupId)
        {
            var pointIds = new Dictionary<string, ObjectId>();
            var cogoPoints = Autodesk.Civil.ApplicationServices.CivilDocument.GetCivilDocument(db).CogoPoints;
            // A null group means all cogo points in the document are searched.
            if (groupId.IsNull)
            {
                foreach (var pid in cogoPoints)
                {
                    AddToExistingIdList(pid, pointIds);
                }
            }
            else
            {
                // A non-null id is assumed to open as a PointGroup; anything else leaves group
                // null and the next call fails.
                var group = t.GetObject(groupId, OpenMode.ForRead) as Autodesk.Civil.DatabaseServices.PointGroup;
                var pointNumbers = group.GetPointNumbers();
                foreach (var pointNumber in pointNumbers)
                {
                    // Points are looked up by number, so only points that are members of the group
                    // are mapped.
                    var pid = cogoPoints.GetPointByPointNumber(pointNumber);
                    AddToExistingIdList(pid, pointIds);
                }
            }
            return pointIds;
        }
    }
}
