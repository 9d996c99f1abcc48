// Stand-in for the CAD host's API (Autodesk.AutoCAD.DatabaseServices), written from the plug-in's callers.
// Core: handles, object ids, the database, its objects, transactions and events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.Runtime;
using RtException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
    }

    /// <summary>Drawing units (only the ones the code names, plus Undefined).</summary>
    public enum UnitsValue
    {
        Undefined = 0,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6,
        Kilometers = 7,
        Decimeters = 14,
    }

    /// <summary>A database object's persistent handle.</summary>
    public partial struct Handle : IEquatable<Handle>
    {
        private readonly long m_value;

        public Handle(long value)
        {
            m_value = value;
        }

        public long Value
        {
            get { return m_value; }
        }

        /// <summary>Hexadecimal, capitals, no prefix (e.g. "1F").</summary>
        public override string ToString()
        {
            return m_value.ToString("X");
        }

        public bool Equals(Handle other)
        {
            return m_value == other.m_value;
        }

        public override bool Equals(object obj)
        {
            return obj is Handle && Equals((Handle)obj);
        }

        public override int GetHashCode()
        {
            return m_value.GetHashCode();
        }
    }

    /// <summary>Identifies one object of one database: (database, handle).</summary>
    public partial struct ObjectId : IEquatable<ObjectId>
    {
        private static readonly List<ObjectId> s_oldIds = new List<ObjectId>();

        private readonly Database m_database;
        private readonly long m_handle;

        internal ObjectId(Database database, long handle)
        {
            m_database = database;
            m_handle = handle;
        }

        public static ObjectId Null
        {
            get { return default(ObjectId); }
        }

        public Database Database
        {
            get { return m_database; }
        }

        public Handle Handle
        {
            get { return new Handle(m_handle); }
        }

        public bool IsNull
        {
            get { return m_database == null; }
        }

        /// <summary>True when the id names an object of its database (erased ones included).</summary>
        public bool IsValid
        {
            get { return Target != null; }
        }

        public bool IsErased
        {
            get
            {
                DBObject obj = Target;
                return obj != null && obj.IsErased;
            }
        }

        /// <summary>Erased itself, or one of its owners is.</summary>
        public bool IsEffectivelyErased
        {
            get
            {
                DBObject obj = Target;
                int guard = 0;
                while (obj != null && guard++ < 1000)
                {
                    if (obj.IsErased)
                    {
                        return true;
                    }
                    obj = obj.OwnerId.Target;
                }
                return false;
            }
        }

        public RXClass ObjectClass
        {
            get
            {
                DBObject obj = Target;
                return obj == null ? null : RXObject.GetClass(obj.GetType());
            }
        }

        /// <summary>The id of a number that OldIdPtr gave.</summary>
        public ObjectId(IntPtr oldId)
        {
            lock (s_oldIds)
            {
                this = s_oldIds[(int)oldId - 1];
            }
        }

        /// <summary>A number standing for the id in native calls, one per id in the session.</summary>
        public IntPtr OldIdPtr
        {
            get
            {
                lock (s_oldIds)
                {
                    int index = s_oldIds.IndexOf(this);
                    if (index < 0)
                    {
                        s_oldIds.Add(this);
                        index = s_oldIds.Count - 1;
                    }
                    return new IntPtr(index + 1);
                }
            }
        }

        internal DBObject Target
        {
            get { return m_database == null ? null : m_database.Lookup(m_handle); }
        }

        public bool Equals(ObjectId other)
        {
            return ReferenceEquals(m_database, other.m_database) && m_handle == other.m_handle;
        }

        public override bool Equals(object o)
        {
            return o is ObjectId && Equals((ObjectId)o);
        }

        public override int GetHashCode()
        {
            return m_database == null ? 0 : m_handle.GetHashCode();
        }

        public static bool operator ==(ObjectId a, ObjectId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(ObjectId a, ObjectId b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return "(" + (m_database == null ? "0" : Handle.ToString()) + ")";
        }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    public delegate void ObjectErasedEventHandler(object sender, ObjectErasedEventArgs e);

    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);

    public partial class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject obj)
        {
            DBObject = obj;
        }

        public DBObject DBObject { get; }
    }

    public partial class ObjectErasedEventArgs : EventArgs
    {
        public ObjectErasedEventArgs(DBObject obj, bool erased)
        {
            DBObject = obj;
            Erased = erased;
        }

        public DBObject DBObject { get; }

        /// <summary>True for an erase, false for an unerase (e.g. an aborted erase).</summary>
        public bool Erased { get; }
    }

    public partial class DatabaseIOEventArgs : EventArgs
    {
        public DatabaseIOEventArgs(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }

    /// <summary>
    /// A drawing held in memory: its objects by handle, the named-objects dictionary, the block,
    /// layer and text style tables, its transactions and its events.
    /// </summary>
    public partial class Database : RXObject
    {
        private static int s_drawingCount;

        private readonly Dictionary<long, DBObject> m_objects = new Dictionary<long, DBObject>();
        private long m_nextHandle = 0x10;
        private string m_filename;

        internal readonly List<Transaction> m_regularStack = new List<Transaction>();
        internal readonly List<Transaction> m_allActive = new List<Transaction>();

        /// <summary>An empty drawing: named-objects dictionary, block table with model space,
        /// layer table with layer "0", text style table with "Standard".</summary>
        public Database()
        {
            m_filename = "Drawing" + System.Threading.Interlocked.Increment(ref s_drawingCount) + ".dwg";
            TransactionManager = new TransactionManager(this);

            var nod = new DBDictionary();
            NamedObjectsDictionaryId = AddObject(nod, ObjectId.Null);

            var blockTable = new BlockTable();
            BlockTableId = AddObject(blockTable, ObjectId.Null);
            var modelSpace = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
            ModelSpaceId = blockTable.Add(modelSpace);

            var layerTable = new LayerTable();
            LayerTableId = AddObject(layerTable, ObjectId.Null);
            var layerZero = new LayerTableRecord { Name = "0" };
            LayerZero = layerTable.Add(layerZero);

            var textStyleTable = new TextStyleTable();
            TextStyleTableId = AddObject(textStyleTable, ObjectId.Null);
            textStyleTable.Add(new TextStyleTableRecord { Name = "Standard" });
        }

        public TransactionManager TransactionManager { get; }

        public ObjectId NamedObjectsDictionaryId { get; }

        /// <summary>The block table. stand-in helper</summary>
        public ObjectId BlockTableId { get; }

        /// <summary>The layer table. stand-in helper</summary>
        public ObjectId LayerTableId { get; }

        public ObjectId TextStyleTableId { get; }

        public ObjectId LayerZero { get; }

        internal ObjectId ModelSpaceId { get; }

        /// <summary>The space new entities go to: model space.</summary>
        public ObjectId CurrentSpaceId
        {
            get { return ModelSpaceId; }
        }

        public UnitsValue Insunits { get; set; } = UnitsValue.Undefined;

        public string Filename
        {
            get { return m_filename; }
        }

        /// <summary>Sets the drawing's file name. stand-in helper</summary>
        public void SetFilename(string fileName)
        {
            m_filename = fileName;
        }

        public event ObjectEventHandler ObjectAppended;

        public event ObjectEventHandler ObjectUnappended;

        public event ObjectEventHandler ObjectModified;

        public event ObjectEventHandler ObjectOpenedForModify;

        public event ObjectErasedEventHandler ObjectErased;

        public event DatabaseIOEventHandler BeginSave;

        /// <summary>Saves the drawing under the name: raises BeginSave, then takes the name. Nothing
        /// is written to disk. stand-in helper</summary>
        public void Save(string fileName)
        {
            BeginSave?.Invoke(this, new DatabaseIOEventArgs(fileName));
            m_filename = fileName;
        }

        /// <summary>Makes the object part of the drawing: gives it a handle, sets its database and
        /// owner, registers it with the newest active transaction (so an abort removes it again) and
        /// raises ObjectAppended. Owners' containers (block records, dictionaries) call it. stand-in helper</summary>
        public ObjectId AddObject(DBObject obj, ObjectId ownerId)
        {
            if (obj == null)
            {
                throw new RtException(ErrorStatus.NullPtr);
            }
            if (obj.IsPersistent)
            {
                throw new RtException(ErrorStatus.AlreadyInDb);
            }
            long handle = m_nextHandle++;
            obj.m_database = this;
            obj.m_handle = handle;
            obj.m_ownerId = ownerId;
            obj.m_erased = false;
            m_objects[handle] = obj;
            Transaction newest = m_allActive.Count > 0 ? m_allActive[m_allActive.Count - 1] : null;
            if (newest != null)
            {
                newest.TrackNew(obj);
            }
            obj.OnAddedToDatabase();
            ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));
            return obj.ObjectId;
        }

        /// <summary>The object of an id of this database, erased or not; null if none. stand-in helper</summary>
        public DBObject GetDBObject(ObjectId id)
        {
            if (id.IsNull || !ReferenceEquals(id.Database, this))
            {
                return null;
            }
            return Lookup(id.Handle.Value);
        }

        /// <summary>The drawing's objects that are not erased, in handle order. stand-in helper</summary>
        public IEnumerable<DBObject> AllObjects
        {
            get { return m_objects.Values.Where(o => !o.IsErased).OrderBy(o => o.m_handle).ToList(); }
        }

        /// <summary>The id of the object with the handle; ObjectId.Null when the drawing has none.</summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            return m_objects.ContainsKey(objHandle.Value) ? new ObjectId(this, objHandle.Value) : ObjectId.Null;
        }

        internal DBObject Lookup(long handle)
        {
            DBObject obj;
            return m_objects.TryGetValue(handle, out obj) ? obj : null;
        }

        internal void SwapHandles(DBObject a, DBObject b)
        {
            long ha = a.m_handle;
            long hb = b.m_handle;
            a.m_handle = hb;
            b.m_handle = ha;
            m_objects[hb] = a;
            m_objects[ha] = b;
        }

        internal void RaiseUnappended(DBObject obj)
        {
            ObjectUnappended?.Invoke(this, new ObjectEventArgs(obj));
        }

        internal void RaiseModified(DBObject obj)
        {
            ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
        }

        internal void RaiseOpenedForModify(DBObject obj)
        {
            ObjectOpenedForModify?.Invoke(this, new ObjectEventArgs(obj));
        }

        internal void RaiseErased(DBObject obj, bool erased)
        {
            ObjectErased?.Invoke(this, new ObjectErasedEventArgs(obj, erased));
        }

        /// <summary>The active transaction a modification of the object belongs to: one that has it
        /// open (newest first), else the top transaction, else the newest open-close one.</summary>
        internal Transaction TransactionFor(DBObject obj)
        {
            for (int i = m_allActive.Count - 1; i >= 0; i--)
            {
                if (m_allActive[i].HasOpened(obj))
                {
                    return m_allActive[i];
                }
            }
            if (m_regularStack.Count > 0)
            {
                return m_regularStack[m_regularStack.Count - 1];
            }
            return m_allActive.Count > 0 ? m_allActive[m_allActive.Count - 1] : null;
        }

        internal bool IsOpenForWrite(DBObject obj)
        {
            foreach (Transaction t in m_allActive)
            {
                if (t.HasOpenedForWrite(obj))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// A database-resident object. Its state can be snapshotted and restored (transactions do that
    /// for objects opened for write): <see cref="CopyStateFrom"/> copies every field declared below
    /// DBObject (collections are cloned); subclasses with nested mutable state override it.
    /// </summary>
    public partial class DBObject : RXObject
    {
        // Identity (never restored by an abort).
        internal Database m_database;
        internal long m_handle;

        // State (restored by an abort).
        internal ObjectId m_ownerId;
        internal bool m_erased;
        internal ObjectId m_extensionDictionary;

        private static readonly HashSet<string> s_identityFields = new HashSet<string> { "m_database", "m_handle" };

        public Database Database
        {
            get { return m_database; }
        }

        public Handle Handle
        {
            get { return new Handle(m_database == null ? 0 : m_handle); }
        }

        public ObjectId ObjectId
        {
            get { return m_database == null ? ObjectId.Null : new ObjectId(m_database, m_handle); }
        }

        public ObjectId Id
        {
            get { return ObjectId; }
        }

        public ObjectId OwnerId
        {
            get { return m_ownerId; }
        }

        public bool IsErased
        {
            get { return m_erased; }
        }

        public bool IsPersistent
        {
            get { return m_database != null; }
        }

        /// <summary>False: the stand-in has no undo.</summary>
        public bool IsUndoing
        {
            get { return false; }
        }

        /// <summary>
        /// Called before every change of a database-resident object. The change is recorded in the
        /// transaction that has the object open (a read-open object is upgraded silently), else in
        /// the top transaction: its state is snapshotted for an abort, ObjectOpenedForModify is
        /// raised, and ObjectModified follows on commit. With no transaction active, both events
        /// are raised at once.
        /// </summary>
        /// <remarks>stand-in helper: every setter of the stand-in objects calls it.</remarks>
        public void AssertWriteEnabled()
        {
            if (m_database == null || m_database.IsOpenForWrite(this))
            {
                return;
            }
            Transaction t = m_database.TransactionFor(this);
            if (t != null)
            {
                t.OpenForWrite(this);
            }
            else
            {
                m_database.RaiseOpenedForModify(this);
                m_database.RaiseModified(this);
            }
        }

        public void UpgradeOpen()
        {
            AssertWriteEnabled();
        }

        /// <summary>Erases the object, or brings an erased one back (an undone erase).</summary>
        public void Erase(bool erasing)
        {
            if (erasing || !m_erased)
            {
                if (erasing)
                {
                    Erase();
                }
                return;
            }
            AssertWriteEnabled();
            m_erased = false;
            m_database.RaiseErased(this, false);
        }

        public void Erase()
        {
            if (m_database == null)
            {
                throw new RtException(ErrorStatus.NotInDatabase);
            }
            if (m_erased)
            {
                return;
            }
            AssertWriteEnabled();
            m_erased = true;
            m_database.RaiseErased(this, true);
        }

        /// <summary>Swaps identities with another object of the drawing: each takes the other's
        /// handle, id and owner (and extension dictionary when asked), so references to either id
        /// now reach the other object.</summary>
        public void SwapIdWith(ObjectId otherId, bool swapXdata, bool swapExtDict)
        {
            if (m_database == null)
            {
                throw new RtException(ErrorStatus.NotInDatabase);
            }
            DBObject other = m_database.GetDBObject(otherId);
            if (other == null)
            {
                throw new RtException(ErrorStatus.InvalidInput);
            }
            if (ReferenceEquals(other, this))
            {
                return;
            }
            AssertWriteEnabled();
            other.AssertWriteEnabled();
            m_database.SwapHandles(this, other);
            Transaction t = m_database.TransactionFor(this);
            if (t != null)
            {
                t.RecordSwap(this, other);
            }
            ObjectId owner = m_ownerId;
            m_ownerId = other.m_ownerId;
            other.m_ownerId = owner;
            if (swapExtDict)
            {
                ObjectId ext = m_extensionDictionary;
                m_extensionDictionary = other.m_extensionDictionary;
                other.m_extensionDictionary = ext;
                DBObject mine = m_extensionDictionary.Target;
                if (mine != null)
                {
                    mine.m_ownerId = ObjectId;
                }
                DBObject theirs = other.m_extensionDictionary.Target;
                if (theirs != null)
                {
                    theirs.m_ownerId = other.ObjectId;
                }
            }
        }

        /// <summary>Hook run when the object joins a database (after it got its id).</summary>
        internal virtual void OnAddedToDatabase()
        {
        }

        /// <summary>Removes an owned object's entry (used when its append is aborted).</summary>
        internal virtual void ForgetOwned(ObjectId id)
        {
        }

        /// <summary>A detached copy of the object's state (for an abort).</summary>
        internal DBObject CreateSnapshot()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.CopyStateFrom(this);
            return copy;
        }

        /// <summary>
        /// Copies the state of another object of the same type into this one: every instance field
        /// declared in DBObject (owner, erased flag, extension dictionary) and its subclasses, but
        /// not the identity (database, handle) nor event delegates. Lists, dictionaries, sets and
        /// arrays are copied, not shared. Override to deep-copy nested mutable objects (call base).
        /// </summary>
        protected internal virtual void CopyStateFrom(DBObject other)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other));
            }
            for (Type t = GetType(); t != null && t != typeof(RXObject); t = t.BaseType)
            {
                if (!t.IsInstanceOfType(other))
                {
                    continue;
                }
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType))
                    {
                        continue;
                    }
                    if (t == typeof(DBObject) && s_identityFields.Contains(f.Name))
                    {
                        continue;
                    }
                    f.SetValue(this, StateCopy.Of(f.GetValue(other)));
                }
            }
        }
    }

    /// <summary>Copies of collection values for snapshots.</summary>
    internal static partial class StateCopy
    {
        internal static object Of(object value)
        {
            if (value == null)
            {
                return null;
            }
            Type type = value.GetType();
            if (type.IsValueType || value is string)
            {
                return value;
            }
            var array = value as Array;
            if (array != null)
            {
                return array.Clone();
            }
            if (value is ArrayList || value is Hashtable)
            {
                return ((ICloneable)value).Clone();
            }
            if (type.IsGenericType && value is IEnumerable)
            {
                Type def = type.GetGenericTypeDefinition();
                if (def == typeof(List<>) || def == typeof(HashSet<>) || def == typeof(Dictionary<,>) || def == typeof(SortedDictionary<,>)
                    || def == typeof(LinkedList<>) || def == typeof(Queue<>) || def == typeof(Stack<>) || def == typeof(SortedList<,>))
                {
                    object comparer = type.GetProperty("Comparer")?.GetValue(value);
                    foreach (ConstructorInfo c in type.GetConstructors())
                    {
                        ParameterInfo[] ps = c.GetParameters();
                        if (comparer != null && ps.Length == 2 && ps[0].ParameterType.IsInterface && ps[0].ParameterType.IsInstanceOfType(value)
                            && ps[1].ParameterType.IsInstanceOfType(comparer))
                        {
                            object copy = c.Invoke(new[] { value, comparer });
                            return def == typeof(Stack<>) ? ReverseStack(copy) : copy;
                        }
                    }
                    foreach (ConstructorInfo c in type.GetConstructors())
                    {
                        ParameterInfo[] ps = c.GetParameters();
                        if (ps.Length == 1 && ps[0].ParameterType.IsInterface && ps[0].ParameterType.IsInstanceOfType(value))
                        {
                            object copy = c.Invoke(new[] { value });
                            return def == typeof(Stack<>) ? ReverseStack(copy) : copy;
                        }
                    }
                }
            }
            return value;
        }

        private static object ReverseStack(object stack)
        {
            Type type = stack.GetType();
            return Activator.CreateInstance(type, stack);
        }
    }

    /// <summary>Compares objects by reference.</summary>
    internal sealed partial class ReferenceComparer : IEqualityComparer<DBObject>
    {
        internal static readonly ReferenceComparer Instance = new ReferenceComparer();

        public bool Equals(DBObject x, DBObject y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(DBObject obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }

    /// <summary>
    /// Starts transactions on a database. The regular ones nest (TopTransaction,
    /// NumberOfActiveTransactions); open-close ones stand alone. Any number of managers may view
    /// the same database: the transactions live in the database.
    /// </summary>
    public partial class TransactionManager : RXObject
    {
        private readonly Database m_database;

        /// <summary>A manager of the database's transactions. stand-in helper</summary>
        public TransactionManager(Database database)
        {
            m_database = database;
        }

        public virtual Transaction StartTransaction()
        {
            var t = new Transaction(m_database, false);
            m_database.m_regularStack.Add(t);
            m_database.m_allActive.Add(t);
            return t;
        }

        public OpenCloseTransaction StartOpenCloseTransaction()
        {
            var t = new OpenCloseTransaction(m_database);
            m_database.m_allActive.Add(t);
            return t;
        }

        public Transaction TopTransaction
        {
            get
            {
                var stack = m_database.m_regularStack;
                return stack.Count > 0 ? stack[stack.Count - 1] : null;
            }
        }

        public int NumberOfActiveTransactions
        {
            get { return m_database.m_regularStack.Count; }
        }

        public void EnableGraphicsFlush(bool doIt)
        {
        }

        public void QueueForGraphicsFlush()
        {
        }
    }

    /// <summary>
    /// A transaction: GetObject returns the live object; objects opened for write (or changed while
    /// it is the top transaction) are snapshotted. Commit raises ObjectModified for them (a nested
    /// transaction hands them to its parent instead); Abort, or Dispose without Commit, restores the
    /// snapshots and erases the objects appended in it (raising ObjectUnappended).
    /// </summary>
    public partial class Transaction : RXObject
    {
        private readonly Database m_database;
        private readonly bool m_isOpenClose;
        private readonly HashSet<DBObject> m_opened = new HashSet<DBObject>(ReferenceComparer.Instance);
        private readonly HashSet<DBObject> m_written = new HashSet<DBObject>(ReferenceComparer.Instance);
        private readonly List<DBObject> m_writeOrder = new List<DBObject>();
        private readonly Dictionary<DBObject, DBObject> m_snapshots = new Dictionary<DBObject, DBObject>(ReferenceComparer.Instance);
        private readonly List<DBObject> m_added = new List<DBObject>();
        private readonly List<KeyValuePair<DBObject, DBObject>> m_swaps = new List<KeyValuePair<DBObject, DBObject>>();
        private bool m_ended;

        internal Transaction(Database database, bool isOpenClose)
        {
            m_database = database;
            m_isOpenClose = isOpenClose;
        }

        public virtual DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return GetObject(id, mode, false);
        }

        public virtual DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            CheckActive();
            if (id.IsNull)
            {
                throw new RtException(ErrorStatus.NullObjectId);
            }
            DBObject obj = id.Target;
            if (obj == null)
            {
                throw new RtException(ErrorStatus.UnknownHandle);
            }
            if (obj.IsErased && !openErased)
            {
                throw new RtException(ErrorStatus.WasErased);
            }
            m_opened.Add(obj);
            if (mode == OpenMode.ForWrite)
            {
                OpenForWrite(obj);
            }
            return obj;
        }

        public virtual void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            CheckActive();
            if (obj == null)
            {
                throw new RtException(ErrorStatus.NullPtr);
            }
            if (add)
            {
                if (obj.Database != null)
                {
                    foreach (Transaction t in obj.Database.m_allActive)
                    {
                        if (!ReferenceEquals(t, this))
                        {
                            t.m_added.Remove(obj);
                        }
                    }
                }
                TrackNew(obj);
            }
            else
            {
                m_added.Remove(obj);
            }
        }

        public virtual void Commit()
        {
            CheckActive();
            EndInnerTransactions();
            Remove();
            Transaction parent = null;
            if (!m_isOpenClose && m_database.m_regularStack.Count > 0)
            {
                parent = m_database.m_regularStack[m_database.m_regularStack.Count - 1];
            }
            if (parent != null)
            {
                foreach (DBObject obj in m_writeOrder)
                {
                    DBObject snapshot;
                    if (m_snapshots.TryGetValue(obj, out snapshot) && !parent.m_snapshots.ContainsKey(obj) && !parent.m_added.Contains(obj))
                    {
                        parent.m_snapshots[obj] = snapshot;
                    }
                    if (parent.m_written.Add(obj))
                    {
                        parent.m_writeOrder.Add(obj);
                    }
                }
                parent.m_opened.UnionWith(m_opened);
                parent.m_swaps.AddRange(m_swaps);
                foreach (DBObject obj in m_added)
                {
                    if (!parent.m_added.Contains(obj))
                    {
                        parent.m_added.Add(obj);
                    }
                }
                return;
            }
            foreach (DBObject obj in m_writeOrder)
            {
                if (!m_added.Contains(obj) && obj.Database != null)
                {
                    obj.Database.RaiseModified(obj);
                }
            }
        }

        public virtual void Abort()
        {
            CheckActive();
            EndInnerTransactions();
            Remove();
            for (int i = m_swaps.Count - 1; i >= 0; i--)
            {
                DBObject a = m_swaps[i].Key;
                if (a.Database != null)
                {
                    a.Database.SwapHandles(a, m_swaps[i].Value);
                }
            }
            for (int i = m_writeOrder.Count - 1; i >= 0; i--)
            {
                DBObject obj = m_writeOrder[i];
                DBObject snapshot;
                if (m_snapshots.TryGetValue(obj, out snapshot))
                {
                    bool wasErased = obj.IsErased;
                    obj.CopyStateFrom(snapshot);
                    if (wasErased && !obj.IsErased && obj.Database != null)
                    {
                        obj.Database.RaiseErased(obj, false);
                    }
                }
            }
            for (int i = m_added.Count - 1; i >= 0; i--)
            {
                DBObject obj = m_added[i];
                if (obj.Database == null)
                {
                    continue;
                }
                DBObject owner = obj.OwnerId.Target;
                if (owner != null)
                {
                    owner.ForgetOwned(obj.ObjectId);
                }
                obj.m_erased = true;
                obj.Database.RaiseUnappended(obj);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!m_ended)
            {
                Abort();
            }
        }

        internal bool HasOpened(DBObject obj)
        {
            return m_opened.Contains(obj);
        }

        internal bool HasOpenedForWrite(DBObject obj)
        {
            return m_written.Contains(obj);
        }

        internal void RecordSwap(DBObject a, DBObject b)
        {
            m_swaps.Add(new KeyValuePair<DBObject, DBObject>(a, b));
        }

        internal void TrackNew(DBObject obj)
        {
            if (!m_added.Contains(obj))
            {
                m_added.Add(obj);
            }
            m_opened.Add(obj);
            if (m_written.Add(obj))
            {
                m_writeOrder.Add(obj);
            }
        }

        /// <summary>Opens the object for write in this transaction: snapshot, then ObjectOpenedForModify.</summary>
        internal void OpenForWrite(DBObject obj)
        {
            m_opened.Add(obj);
            if (m_written.Contains(obj))
            {
                return;
            }
            if (!m_added.Contains(obj) && !m_snapshots.ContainsKey(obj))
            {
                m_snapshots[obj] = obj.CreateSnapshot();
            }
            m_written.Add(obj);
            m_writeOrder.Add(obj);
            if (obj.Database != null)
            {
                obj.Database.RaiseOpenedForModify(obj);
            }
        }

        private void CheckActive()
        {
            if (m_ended)
            {
                throw new RtException(ErrorStatus.NoActiveTransactions);
            }
        }

        private void EndInnerTransactions()
        {
            if (m_isOpenClose)
            {
                return;
            }
            var stack = m_database.m_regularStack;
            int index = stack.IndexOf(this);
            while (index >= 0 && stack.Count - 1 > index)
            {
                stack[stack.Count - 1].Abort();
            }
        }

        private void Remove()
        {
            m_ended = true;
            m_database.m_regularStack.Remove(this);
            m_database.m_allActive.Remove(this);
        }
    }

    /// <summary>A transaction that stands alone (not on the manager's stack).</summary>
    public partial class OpenCloseTransaction : Transaction
    {
        internal OpenCloseTransaction(Database database)
            : base(database, true)
        {
        }
    }

    public partial class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> m_ids = new List<ObjectId>();

        public ObjectIdCollection()
        {
        }

        public int Count
        {
            get { return m_ids.Count; }
        }

        public ObjectId this[int i]
        {
            get { return m_ids[i]; }
            set { m_ids[i] = value; }
        }

        public int Add(ObjectId id)
        {
            m_ids.Add(id);
            return m_ids.Count - 1;
        }

        public int IndexOf(ObjectId id)
        {
            return m_ids.IndexOf(id);
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return m_ids.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public partial class DBObjectCollection : DisposableWrapper, IEnumerable<DBObject>
    {
        private readonly List<DBObject> m_objects = new List<DBObject>();

        public DBObjectCollection()
        {
        }

        public int Count
        {
            get { return m_objects.Count; }
        }

        public DBObject this[int i]
        {
            get { return m_objects[i]; }
        }

        public int Add(DBObject o)
        {
            m_objects.Add(o);
            return m_objects.Count - 1;
        }

        public IEnumerator<DBObject> GetEnumerator()
        {
            return m_objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public static partial class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db)
        {
            if (db == null)
            {
                throw new RtException(ErrorStatus.NullPtr);
            }
            return db.ModelSpaceId;
        }
    }
}
