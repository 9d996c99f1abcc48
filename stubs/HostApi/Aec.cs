// Stand-in for the CAD host's API (Autodesk.Aec.DatabaseServices, Autodesk.Aec.PropertyData[.DatabaseServices]), written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Aec.DatabaseServices
{
    /// <summary>Shared plumbing of the Aec stand-ins.</summary>
    internal static partial class AecStore
    {
        internal static Autodesk.AutoCAD.Runtime.Exception Error(ErrorStatus status)
        {
            return new Autodesk.AutoCAD.Runtime.Exception(status);
        }
    }

    /// <summary>
    /// A named dictionary of records (property set definitions, list definitions, data formats),
    /// kept as a DBDictionary under the drawing's named-objects dictionary. The DBDictionary is
    /// created when the first record is added or when its id is asked for.
    /// </summary>
    public partial class Dictionary : IDisposable
    {
        private readonly string m_name;
        private readonly RXClass m_recordClass;
        private readonly Database m_db;

        public Dictionary(string name, RXClass ownerClass, RXClass recordClass, bool b, Database db)
        {
            m_name = name;
            m_recordClass = recordClass;
            m_db = db;
        }

        public ObjectId DictionaryId
        {
            get { return GetDictionaryId(true); }
        }

        public ObjectIdCollection Records
        {
            get
            {
                var ids = new ObjectIdCollection();
                DBDictionary dict = ReadDictionary();
                if (dict != null)
                {
                    foreach (DBDictionaryEntry entry in dict)
                    {
                        ids.Add(entry.Value);
                    }
                }
                return ids;
            }
        }

        public bool Has(string name, Transaction t)
        {
            ObjectId dictId = GetDictionaryId(false);
            if (dictId.IsNull)
            {
                return false;
            }
            DBDictionary dict = (t != null ? t.GetObject(dictId, OpenMode.ForRead) : m_db.GetDBObject(dictId)) as DBDictionary;
            return dict != null && dict.Contains(name);
        }

        /// <summary>The record's id, ObjectId.Null when there is none of that name.</summary>
        public ObjectId GetAt(string name)
        {
            DBDictionary dict = ReadDictionary();
            if (dict != null && dict.Contains(name))
            {
                return dict.GetAt(name);
            }
            return ObjectId.Null;
        }

        public virtual DictionaryRecord NewEntry()
        {
            if (m_recordClass != null && m_recordClass.ManagedType != null &&
                typeof(DictionaryRecord).IsAssignableFrom(m_recordClass.ManagedType))
            {
                return (DictionaryRecord)Activator.CreateInstance(m_recordClass.ManagedType);
            }
            return null;
        }

        /// <summary>Adds the record to the drawing under the name (the record becomes persistent).</summary>
        public void AddNewRecord(string name, DictionaryRecord record)
        {
            if (record == null || string.IsNullOrEmpty(name))
            {
                throw AecStore.Error(ErrorStatus.InvalidInput);
            }
            ObjectId dictId = GetDictionaryId(true);
            DBDictionary dict = (DBDictionary)m_db.GetDBObject(dictId);
            if (dict.Contains(name))
            {
                throw AecStore.Error(ErrorStatus.DuplicateKey);
            }
            record.Name = name;
            dict.SetAt(name, record);
        }

        public void Dispose()
        {
        }

        internal bool HasRecord(string name)
        {
            DBDictionary dict = ReadDictionary();
            return dict != null && dict.Contains(name);
        }

        private DBDictionary ReadDictionary()
        {
            ObjectId dictId = GetDictionaryId(false);
            return dictId.IsNull ? null : m_db.GetDBObject(dictId) as DBDictionary;
        }

        private ObjectId GetDictionaryId(bool create)
        {
            DBDictionary nod = m_db.GetDBObject(m_db.NamedObjectsDictionaryId) as DBDictionary;
            if (nod.Contains(m_name))
            {
                return nod.GetAt(m_name);
            }
            if (!create)
            {
                return ObjectId.Null;
            }
            // SetAt opens the dictionary for write in the active transaction (if any).
            return nod.SetAt(m_name, new DBDictionary());
        }
    }

    /// <summary>A named record of a Dictionary.</summary>
    public partial class DictionaryRecord : DBObject
    {
        private string m_name = "";

        public string Name
        {
            get { return m_name; }
            set { m_name = value ?? ""; }
        }

        public bool IsLocked { get; set; }
    }
}

namespace Autodesk.Aec.PropertyData
{
    public enum DataType
    {
        Integer,
        Real,
        Text,
        TrueFalse,
        List
    }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    using Autodesk.Aec.DatabaseServices;
    using Autodesk.Aec.PropertyData;

    public partial class DictionaryPropertySetDefinitions : Dictionary
    {
        public DictionaryPropertySetDefinitions(Database db)
            : base("PropertySetDefinitions", RXObject.GetClass(typeof(DictionaryPropertySetDefinitions)),
                  RXObject.GetClass(typeof(PropertySetDefinition)), false, db)
        {
        }

        public override DictionaryRecord NewEntry()
        {
            return new PropertySetDefinition();
        }
    }

    public partial class DictionaryListDefinition : Dictionary
    {
        public DictionaryListDefinition(Database db)
            : base("ListDefinitions", RXObject.GetClass(typeof(DictionaryListDefinition)),
                  RXObject.GetClass(typeof(ListDefinition)), false, db)
        {
        }

        public override DictionaryRecord NewEntry()
        {
            return new ListDefinition();
        }
    }

    public partial class DictionaryPropertyDataFormat : Dictionary
    {
        private const string StandardName = "Standard";

        public DictionaryPropertyDataFormat(Database db)
            : base("PropertyDataFormats", RXObject.GetClass(typeof(DictionaryPropertyDataFormat)),
                  RXObject.GetClass(typeof(PropertyDataFormat)), false, db)
        {
        }

        public override DictionaryRecord NewEntry()
        {
            return new PropertyDataFormat();
        }

        /// <summary>The drawing's built-in "Standard" format, made on first use.</summary>
        public static ObjectId GetStandardFormat(Database db)
        {
            var formats = new DictionaryPropertyDataFormat(db);
            if (!formats.HasRecord(StandardName))
            {
                formats.AddNewRecord(StandardName, new PropertyDataFormat());
            }
            return formats.GetAt(StandardName);
        }
    }

    /// <summary>A pick list: the items a List property can take.</summary>
    public partial class ListDefinition : DictionaryRecord
    {
        private List<string> m_items = new List<string>();
        private StringCollection m_appliesTo = new StringCollection();

        public StringCollection AppliesToFilter
        {
            get { return m_appliesTo; }
            set
            {
                m_appliesTo = new StringCollection();
                if (value != null)
                {
                    foreach (string s in value)
                    {
                        m_appliesTo.Add(s);
                    }
                }
            }
        }

        public void AddListItem(string item)
        {
            AssertWriteEnabled();
            if (!m_items.Contains(item))
            {
                m_items.Add(item);
            }
        }

        /// <summary>The item; throws the host exception when the list has no such item.</summary>
        public object GetListItem(string item)
        {
            if (!m_items.Contains(item))
            {
                throw AecStore.Error(ErrorStatus.KeyNotFound);
            }
            return item;
        }

        protected internal override void CopyStateFrom(DBObject other)
        {
            base.CopyStateFrom(other);
            var o = (ListDefinition)other;
            m_items = new List<string>(o.m_items);
            m_appliesTo = new StringCollection();
            foreach (string s in o.m_appliesTo)
            {
                m_appliesTo.Add(s);
            }
        }
    }

    /// <summary>How a property's value is shown (suffix, precision, on/off texts).</summary>
    public partial class PropertyDataFormat : DictionaryRecord
    {
        public string TrueText { get; set; } = "True";
        public string FalseText { get; set; } = "False";
        public string Suffix { get; set; } = "";
        public int Precision { get; set; } = 4;
    }

    /// <summary>One property of a property set definition.</summary>
    public partial class PropertyDefinition : ICloneable
    {
        public PropertyDefinition()
        {
            Id = -1;
            Name = "";
            GlobalName = "";
            DataType = DataType.Text;
        }

        /// <summary>Given by the collection it is added to; stays the same when others are removed.</summary>
        public int Id { get; internal set; }
        public string Name { get; set; }
        public string GlobalName { get; set; }
        public DataType DataType { get; set; }
        public object DefaultData { get; set; }
        public int DisplayOrder { get; internal set; }
        public ObjectId FormatId { get; set; }
        public ObjectId ListDefinitionId { get; set; }
        public bool IsVisible { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsLocked { get; set; }

        public object Clone()
        {
            var copy = (PropertyDefinition)MemberwiseClone();
            copy.Id = -1;
            return copy;
        }

        internal PropertyDefinition Copy()
        {
            return (PropertyDefinition)MemberwiseClone();
        }
    }

    public partial class PropertyDefinitionCollection : IEnumerable<PropertyDefinition>
    {
        private List<PropertyDefinition> m_items = new List<PropertyDefinition>();
        private int m_nextId;

        public int Count
        {
            get { return m_items.Count; }
        }

        public PropertyDefinition this[int index]
        {
            get { return m_items[index]; }
        }

        /// <summary>Adds the definition, gives it the next free id, returns its index.</summary>
        public int Add(PropertyDefinition def)
        {
            if (def == null)
            {
                throw new ArgumentNullException(nameof(def));
            }
            def.Id = m_nextId++;
            m_items.Add(def);
            return m_items.Count - 1;
        }

        /// <summary>Index of the definition with this (display) name, -1 if none.</summary>
        public int IndexOf(string name)
        {
            return m_items.FindIndex(d => d.Name == name);
        }

        public void RemoveAt(int index)
        {
            m_items.RemoveAt(index);
        }

        public IEnumerator<PropertyDefinition> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal PropertyDefinition FindById(int id)
        {
            return m_items.Find(d => d.Id == id);
        }

        internal PropertyDefinitionCollection DeepCopy()
        {
            var copy = new PropertyDefinitionCollection();
            copy.m_nextId = m_nextId;
            foreach (var d in m_items)
            {
                copy.m_items.Add(d.Copy());
            }
            return copy;
        }
    }

    /// <summary>A named set of property definitions; objects carry PropertySets of it.</summary>
    public partial class PropertySetDefinition : DictionaryRecord
    {
        private PropertyDefinitionCollection m_definitions = new PropertyDefinitionCollection();
        private StringCollection m_appliesTo = new StringCollection();

        public PropertySetDefinition()
        {
        }

        public PropertyDefinitionCollection Definitions
        {
            get { return m_definitions; }
        }

        public bool AppliesToAll { get; set; }

        public StringCollection AppliesToFilter
        {
            get { return m_appliesTo; }
        }

        public bool IsStyleBased { get; private set; }

        public void SetAppliesToFilter(StringCollection filter, bool isStyleBased)
        {
            AssertWriteEnabled();
            var copy = new StringCollection();
            if (filter != null)
            {
                foreach (string s in filter)
                {
                    copy.Add(s);
                }
            }
            m_appliesTo = copy;
            IsStyleBased = isStyleBased;
        }

        public void SetDisplayOrder(PropertyDefinition def, int order)
        {
            if (def != null)
            {
                AssertWriteEnabled();
                def.DisplayOrder = order;
            }
        }

        protected internal override void CopyStateFrom(DBObject other)
        {
            base.CopyStateFrom(other);
            var o = (PropertySetDefinition)other;
            m_definitions = o.m_definitions.DeepCopy();
            var filter = new StringCollection();
            foreach (string s in o.m_appliesTo)
            {
                filter.Add(s);
            }
            m_appliesTo = filter;
        }
    }

    /// <summary>The values of one property set definition's properties on one object.</summary>
    public partial class PropertySet : DBObject
    {
        private ObjectId m_definitionId;
        private ObjectId m_attachedTo;
        private Dictionary<int, object> m_values = new Dictionary<int, object>();

        internal PropertySet(ObjectId definitionId, ObjectId attachedTo)
        {
            m_definitionId = definitionId;
            m_attachedTo = attachedTo;
        }

        public ObjectId ObjectAttachedTo
        {
            get { return m_attachedTo; }
        }

        public ObjectId PropertySetDefinition
        {
            get { return m_definitionId; }
        }

        public string PropertySetDefinitionName
        {
            get { return Definition().Name; }
        }

        /// <summary>The value of the property with this id (its definition's default until set).</summary>
        public object GetAt(int propertyId)
        {
            PropertyDefinition def = FindDefinition(propertyId);
            object value;
            if (!m_values.TryGetValue(propertyId, out value))
            {
                value = def.DefaultData;
            }
            try
            {
                return ConvertValue(value, def.DataType);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return value;
            }
        }

        /// <summary>Stores the value converted to the property's data type.</summary>
        public void SetAt(int propertyId, object value)
        {
            PropertyDefinition def = FindDefinition(propertyId);
            object converted = ConvertValue(value, def.DataType);
            AssertWriteEnabled();
            m_values[propertyId] = converted;
        }

        internal static object ConvertValue(object value, DataType type)
        {
            try
            {
                switch (type)
                {
                    case DataType.Integer:
                        if (value == null)
                        {
                            return 0;
                        }
                        if (value is Enum)
                        {
                            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                        }
                        if (value is double || value is float)
                        {
                            return (int)Math.Round(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                        }
                        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                    case DataType.Real:
                        return value == null ? 0.0 : Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    case DataType.TrueFalse:
                        if (value == null)
                        {
                            return false;
                        }
                        if (value is string s)
                        {
                            s = s.Trim();
                            if (s == "1")
                            {
                                return true;
                            }
                            if (s == "0" || s.Length == 0)
                            {
                                return false;
                            }
                            return bool.Parse(s);
                        }
                        return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                    default:
                        return value == null ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            catch (System.Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                throw AecStore.Error(ErrorStatus.InvalidInput);
            }
        }

        private PropertySetDefinition Definition()
        {
            Database db = m_definitionId.Database ?? Database;
            PropertySetDefinition def = db != null ? db.GetDBObject(m_definitionId) as PropertySetDefinition : null;
            if (def == null || def.IsErased)
            {
                throw AecStore.Error(ErrorStatus.NullObjectId);
            }
            return def;
        }

        private PropertyDefinition FindDefinition(int propertyId)
        {
            PropertyDefinition def = Definition().Definitions.FindById(propertyId);
            if (def == null)
            {
                throw AecStore.Error(ErrorStatus.InvalidInput);
            }
            return def;
        }

        protected internal override void CopyStateFrom(DBObject other)
        {
            base.CopyStateFrom(other);
            m_values = new Dictionary<int, object>(((PropertySet)other).m_values);
        }
    }

    /// <summary>Property sets attached to objects. A set is owned by the object it is attached to.</summary>
    public static partial class PropertyDataServices
    {
        public static void AddPropertySet(DBObject dbObj, ObjectId propertySetDefinitionId)
        {
            Database db = CheckObject(dbObj);
            if (!(db.GetDBObject(propertySetDefinitionId) is PropertySetDefinition))
            {
                throw AecStore.Error(ErrorStatus.InvalidInput);
            }
            if (!FindSet(dbObj, propertySetDefinitionId).IsNull)
            {
                return;
            }
            db.AddObject(new PropertySet(propertySetDefinitionId, dbObj.ObjectId), dbObj.ObjectId);
        }

        /// <summary>The object's set of that definition; throws the host exception when it has none.</summary>
        public static ObjectId GetPropertySet(DBObject dbObj, ObjectId propertySetDefinitionId)
        {
            CheckObject(dbObj);
            ObjectId id = FindSet(dbObj, propertySetDefinitionId);
            if (id.IsNull)
            {
                throw AecStore.Error(ErrorStatus.KeyNotFound);
            }
            return id;
        }

        public static ObjectIdCollection GetPropertySets(DBObject dbObj)
        {
            var ids = new ObjectIdCollection();
            foreach (PropertySet ps in SetsOf(dbObj))
            {
                ids.Add(ps.ObjectId);
            }
            return ids;
        }

        public static ObjectIdCollection GetPropertySetDefinitionsUsed(DBObject dbObj)
        {
            var ids = new ObjectIdCollection();
            foreach (PropertySet ps in SetsOf(dbObj))
            {
                if (ids.IndexOf(ps.PropertySetDefinition) < 0)
                {
                    ids.Add(ps.PropertySetDefinition);
                }
            }
            return ids;
        }

        /// <summary>Erases the object's set of that definition (if any), as part of the active
        /// transaction: it is undone when that transaction is not committed.</summary>
        public static void RemovePropertySet(DBObject dbObj, ObjectId propertySetDefinitionId)
        {
            Database db = CheckObject(dbObj);
            ObjectId id = FindSet(dbObj, propertySetDefinitionId);
            DBObject ps = id.IsNull ? null : db.GetDBObject(id);
            if (ps == null || ps.IsErased)
            {
                return;
            }
            ps.Erase();
        }

        public static ObjectIdCollection GetAllPropertySetsUsingDefinition(ObjectId propertySetDefinitionId, bool includeStyleBasedSets)
        {
            var ids = new ObjectIdCollection();
            Database db = propertySetDefinitionId.Database;
            if (db == null)
            {
                return ids;
            }
            foreach (DBObject obj in db.AllObjects)
            {
                // Sets of erased objects go with them.
                if (obj is PropertySet ps && !ps.IsErased && ps.PropertySetDefinition == propertySetDefinitionId)
                {
                    DBObject attached = db.GetDBObject(ps.ObjectAttachedTo);
                    if (attached != null && !attached.IsErased)
                    {
                        ids.Add(ps.ObjectId);
                    }
                }
            }
            return ids;
        }

        private static Database CheckObject(DBObject dbObj)
        {
            if (dbObj == null || dbObj.Database == null || dbObj.ObjectId.IsNull)
            {
                throw AecStore.Error(ErrorStatus.NotInDatabase);
            }
            return dbObj.Database;
        }

        private static ObjectId FindSet(DBObject dbObj, ObjectId definitionId)
        {
            foreach (PropertySet ps in SetsOf(dbObj))
            {
                if (ps.PropertySetDefinition == definitionId)
                {
                    return ps.ObjectId;
                }
            }
            return ObjectId.Null;
        }

        private static List<PropertySet> SetsOf(DBObject dbObj)
        {
            var sets = new List<PropertySet>();
            if (dbObj == null || dbObj.Database == null || dbObj.ObjectId.IsNull)
            {
                return sets;
            }
            ObjectId target = dbObj.ObjectId;
            foreach (DBObject obj in dbObj.Database.AllObjects)
            {
                if (obj is PropertySet ps && !ps.IsErased && ps.ObjectAttachedTo == target)
                {
                    sets.Add(ps);
                }
            }
            return sets;
        }
    }
}
