// Stand-in for the CAD host's API (Autodesk.AutoCAD.DatabaseServices), written from the plug-in's callers.
// Non-graphical objects: dictionaries, Xrecords and result buffers, symbol tables, extents.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RtException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>DXF group codes (the ones the code names).</summary>
    public enum DxfCode
    {
        /// <summary>
        /// Only these four group codes are named in this stub, while AutoCAD's DxfCode names many
        /// more.
        /// </summary>
        Operator = -4,
        Start = 0,
        Text = 1,
        SoftPointerId = 330,
    }

    /// <summary>One value of a result buffer: a type code and a value.</summary>
    public partial struct TypedValue : IEquatable<TypedValue>
    {
        private readonly short m_typeCode;
        private readonly object m_value;

        public TypedValue(int typeCode, object value)
        {
            m_typeCode = (short)typeCode;
            m_value = value;
        }

        public TypedValue(int typeCode)
            : this(typeCode, null)
        {
        }

        public short TypeCode
        {
            get { return m_typeCode; }
        }

        public object Value
        {
            get { return m_value; }
        }

        public bool Equals(TypedValue other)
        {
            return m_typeCode == other.m_typeCode && Equals(m_value, other.m_value);
        }

        public override bool Equals(object obj)
        {
            return obj is TypedValue && Equals((TypedValue)obj);
        }

        public override int GetHashCode()
        {
            return m_typeCode ^ (m_value == null ? 0 : m_value.GetHashCode());
        }

        public override string ToString()
        {
            return "(" + m_typeCode + "," + (m_value == null ? "" : Convert.ToString(m_value, System.Globalization.CultureInfo.InvariantCulture)) + ")";
        }
    }

    /// <summary>A list of typed values.</summary>
    public partial class ResultBuffer : DisposableWrapper, IEnumerable<TypedValue>
    {
        private readonly List<TypedValue> m_values = new List<TypedValue>();

        public ResultBuffer()
        {
        }

        public ResultBuffer(params TypedValue[] values)
        {
            if (values != null)
            {
                m_values.AddRange(values);
            }
        }

        public void Add(TypedValue value)
        {
            m_values.Add(value);
        }

        public TypedValue[] AsArray()
        {
            return m_values.ToArray();
        }

        public IEnumerator<TypedValue> GetEnumerator()
        {
            return m_values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            return "(" + string.Join(",", m_values.Select(v => v.ToString())) + ")";
        }
    }

    /// <summary>A record of typed values kept in a dictionary.</summary>
    public partial class Xrecord : DBObject
    {
        private TypedValue[] m_data = new TypedValue[0];

        public Xrecord()
        {
        }

        /// <summary>A copy of the values (an empty buffer when none were set); setting replaces them.</summary>
        public ResultBuffer Data
        {
            get { return new ResultBuffer(m_data); }
            set
            {
                AssertWriteEnabled();
                m_data = value == null ? new TypedValue[0] : value.AsArray();
            }
        }
    }

    public partial struct DBDictionaryEntry
    {
        private readonly string m_key;
        private readonly ObjectId m_value;

        public DBDictionaryEntry(string key, ObjectId value)
        {
            m_key = key;
            m_value = value;
        }

        public string Key
        {
            get { return m_key; }
        }

        public ObjectId Value
        {
            get { return m_value; }
        }
    }

    public partial struct DbDictionaryEnumerator : IEnumerator<DBDictionaryEntry>
    {
        private readonly DBDictionaryEntry[] m_entries;
        private int m_index;

        internal DbDictionaryEnumerator(DBDictionaryEntry[] entries)
        {
            m_entries = entries;
            m_index = -1;
        }

        public DBDictionaryEntry Current
        {
            get { return m_entries[m_index]; }
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        public bool MoveNext()
        {
            if (m_index + 1 >= m_entries.Length)
            {
                m_index = m_entries.Length;
                return false;
            }
            m_index++;
            return true;
        }

        public void Reset()
        {
            m_index = -1;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Named entries owning objects. Keys compare case-insensitively; entries whose object is erased
    /// are hidden (Contains false, not enumerated). Enumeration is in insertion order over a copy,
    /// so the dictionary may change while it is enumerated.
    /// </summary>
    public partial class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private List<DBDictionaryEntry> m_entries = new List<DBDictionaryEntry>();

        public DBDictionary()
        {
        }

        private int IndexOf(string key)
        {
            return m_entries.FindIndex(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        private bool IsLive(DBDictionaryEntry entry)
        {
            DBObject obj = entry.Value.Target;
            return obj != null && !obj.IsErased;
        }

        public bool Contains(string entryName)
        {
            int i = IndexOf(entryName);
            return i >= 0 && IsLive(m_entries[i]);
        }

        public ObjectId GetAt(string entryName)
        {
            int i = IndexOf(entryName);
            if (i < 0 || !IsLive(m_entries[i]))
            {
                throw new RtException(ErrorStatus.KeyNotFound, "No entry '" + entryName + "' in the dictionary.");
            }
            return m_entries[i].Value;
        }

        /// <summary>Adds the object under the key (appending it to the drawing when it is not yet
        /// resident, else taking it over as owner). An object already under the key is erased.</summary>
        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            if (string.IsNullOrEmpty(searchKey))
            {
                throw new RtException(ErrorStatus.InvalidKey);
            }
            if (newValue == null)
            {
                throw new RtException(ErrorStatus.NullPtr);
            }
            if (!IsPersistent)
            {
                throw new RtException(ErrorStatus.NotInDatabase);
            }
            AssertWriteEnabled();
            ObjectId id;
            if (newValue.IsPersistent)
            {
                if (!ReferenceEquals(newValue.Database, Database))
                {
                    throw new RtException(ErrorStatus.WrongDatabase);
                }
                newValue.AssertWriteEnabled();
                newValue.m_ownerId = ObjectId;
                id = newValue.ObjectId;
            }
            else
            {
                id = Database.AddObject(newValue, ObjectId);
            }
            int i = IndexOf(searchKey);
            if (i >= 0)
            {
                ObjectId old = m_entries[i].Value;
                m_entries[i] = new DBDictionaryEntry(m_entries[i].Key, id);
                DBObject oldObj = old.Target;
                if (oldObj != null && !ReferenceEquals(oldObj, newValue) && !oldObj.IsErased)
                {
                    oldObj.Erase();
                }
            }
            else
            {
                m_entries.Add(new DBDictionaryEntry(searchKey, id));
            }
            return id;
        }

        /// <summary>Removes the entry (the object stays in the drawing, without owner) and returns its id.</summary>
        public ObjectId Remove(string key)
        {
            int i = IndexOf(key);
            if (i < 0)
            {
                throw new RtException(ErrorStatus.KeyNotFound, "No entry '" + key + "' in the dictionary.");
            }
            AssertWriteEnabled();
            ObjectId id = m_entries[i].Value;
            m_entries.RemoveAt(i);
            DBObject obj = id.Target;
            if (obj != null && obj.OwnerId == ObjectId)
            {
                obj.AssertWriteEnabled();
                obj.m_ownerId = ObjectId.Null;
            }
            return id;
        }

        public DbDictionaryEnumerator GetEnumerator()
        {
            return new DbDictionaryEnumerator(m_entries.Where(IsLive).ToArray());
        }

        IEnumerator<DBDictionaryEntry> IEnumerable<DBDictionaryEntry>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal override void ForgetOwned(ObjectId id)
        {
            m_entries.RemoveAll(e => e.Value == id);
        }
    }

    /// <summary>A table of named records (block, layer, text style tables).</summary>
    public abstract partial class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private List<ObjectId> m_records = new List<ObjectId>();

        private IEnumerable<SymbolTableRecord> LiveRecords
        {
            get
            {
                foreach (ObjectId id in m_records)
                {
                    var rec = id.Target as SymbolTableRecord;
                    if (rec != null && !rec.IsErased)
                    {
                        yield return rec;
                    }
                }
            }
        }

        public bool Has(string key)
        {
            return LiveRecords.Any(r => string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The id of the record of that name; throws KeyNotFound when none. stand-in helper</summary>
        public ObjectId this[string key]
        {
            get
            {
                SymbolTableRecord rec = LiveRecords.FirstOrDefault(r => string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));
                if (rec == null)
                {
                    throw new RtException(ErrorStatus.KeyNotFound, "No record '" + key + "' in the table.");
                }
                return rec.ObjectId;
            }
        }

        /// <summary>Adds a new record to the table (and the drawing). stand-in helper</summary>
        public ObjectId Add(SymbolTableRecord value)
        {
            if (value == null)
            {
                throw new RtException(ErrorStatus.NullPtr);
            }
            if (!IsPersistent)
            {
                throw new RtException(ErrorStatus.NotInDatabase);
            }
            if (string.IsNullOrEmpty(value.Name) || Has(value.Name))
            {
                throw new RtException(ErrorStatus.DuplicateKey, "The table already has a record '" + value.Name + "'.");
            }
            AssertWriteEnabled();
            ObjectId id = Database.AddObject(value, ObjectId);
            m_records.Add(id);
            return id;
        }

        /// <summary>The ids of the live records. stand-in helper</summary>
        public IEnumerator<ObjectId> GetEnumerator()
        {
            return LiveRecords.Select(r => r.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal override void ForgetOwned(ObjectId id)
        {
            m_records.Remove(id);
        }
    }

    public abstract partial class SymbolTableRecord : DBObject
    {
        private string m_name = "";

        public string Name
        {
            get { return m_name; }
            set
            {
                AssertWriteEnabled();
                m_name = value ?? "";
            }
        }
    }

    public partial class BlockTable : SymbolTable
    {
    }

    /// <summary>A block's entities (model space is one).</summary>
    public partial class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        /// <summary>Name of the model space block. stand-in helper</summary>
        public const string ModelSpace = "*Model_Space";

        private List<ObjectId> m_entities = new List<ObjectId>();

        public ObjectId AppendEntity(Entity entity)
        {
            if (entity == null)
            {
                throw new RtException(ErrorStatus.NullPtr);
            }
            if (!IsPersistent)
            {
                throw new RtException(ErrorStatus.NotInDatabase);
            }
            AssertWriteEnabled();
            ObjectId id = Database.AddObject(entity, ObjectId);
            m_entities.Add(id);
            return id;
        }

        /// <summary>The ids of the block's entities that are not erased. stand-in helper</summary>
        public IEnumerator<ObjectId> GetEnumerator()
        {
            return m_entities.Where(id => !id.IsErased).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal override void ForgetOwned(ObjectId id)
        {
            m_entities.Remove(id);
        }
    }

    public partial class LayerTable : SymbolTable
    {
    }

    public partial class LayerTableRecord : SymbolTableRecord
    {
        private Color m_color = Color.FromColorIndex(ColorMethod.ByAci, 7);

        public Color Color
        {
            get { return m_color; }
            set
            {
                AssertWriteEnabled();
                m_color = value;
            }
        }
    }

    public partial class TextStyleTable : SymbolTable
    {
    }

    public partial class TextStyleTableRecord : SymbolTableRecord
    {
    }

    /// <summary>An axis-aligned box; the default one is empty.</summary>
    public partial struct Extents3d
    {
        private bool m_valid;
        private Point3d m_min;
        private Point3d m_max;

        /// <summary>The box of two corners. stand-in helper (as AddPoint)</summary>
        public Extents3d(Point3d min, Point3d max)
        {
            m_valid = true;
            m_min = new Point3d(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z));
            m_max = new Point3d(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));
        }

        /// <summary>Whether the box holds any point. stand-in helper</summary>
        public bool IsValid
        {
            get { return m_valid; }
        }

        public void AddPoint(Point3d p)
        {
            AddExtents(new Extents3d(p, p));
        }

        public void AddExtents(Extents3d e)
        {
            if (!e.m_valid)
            {
                return;
            }
            if (!m_valid)
            {
                this = e;
                return;
            }
            this = new Extents3d(
                new Point3d(Math.Min(m_min.X, e.m_min.X), Math.Min(m_min.Y, e.m_min.Y), Math.Min(m_min.Z, e.m_min.Z)),
                new Point3d(Math.Max(m_max.X, e.m_max.X), Math.Max(m_max.Y, e.m_max.Y), Math.Max(m_max.Z, e.m_max.Z)));
        }

        public override string ToString()
        {
            return "(" + m_min + "," + m_max + ")";
        }
    }
}
