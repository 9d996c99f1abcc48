// Stand-in for the CAD host's API (Autodesk.AutoCAD.Runtime), written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Base of the host's wrapper objects: disposable, and safe to dispose twice.</summary>
    public partial class DisposableWrapper : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>Base of every runtime-typed object of the host.</summary>
    public partial class RXObject : DisposableWrapper
    {
        /// <summary>One cached class descriptor per .NET type.</summary>
        public static RXClass GetClass(Type type)
        {
            return RXClass.For(type);
        }
    }

    /// <summary>Runtime class descriptor of a .NET type.</summary>
    public partial class RXClass : RXObject
    {
        private static readonly Dictionary<Type, RXClass> s_classes = new Dictionary<Type, RXClass>();

        private static readonly Dictionary<string, string> s_dxfNames = new Dictionary<string, string>
        {
            { "Autodesk.AutoCAD.DatabaseServices.Line", "LINE" },
            { "Autodesk.AutoCAD.DatabaseServices.Polyline", "LWPOLYLINE" },
            { "Autodesk.AutoCAD.DatabaseServices.Polyline2d", "POLYLINE" },
            { "Autodesk.AutoCAD.DatabaseServices.Polyline3d", "POLYLINE" },
            { "Autodesk.AutoCAD.DatabaseServices.DBPoint", "POINT" },
            { "Autodesk.AutoCAD.DatabaseServices.Hatch", "HATCH" },
            { "Autodesk.AutoCAD.DatabaseServices.Region", "REGION" },
            { "Autodesk.AutoCAD.DatabaseServices.Xrecord", "XRECORD" },
            { "Autodesk.AutoCAD.DatabaseServices.DBDictionary", "DICTIONARY" },
        };

        private RXClass(Type type)
        {
            ManagedType = type;
        }

        internal static RXClass For(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }
            lock (s_classes)
            {
                RXClass cls;
                if (!s_classes.TryGetValue(type, out cls))
                {
                    cls = new RXClass(type);
                    s_classes.Add(type, cls);
                }
                return cls;
            }
        }

        /// <summary>The .NET type this class stands for. stand-in helper</summary>
        public Type ManagedType { get; }

        /// <summary>The class's DXF name: the drawing-format name for the plain entities, else the
        /// type name in capitals. Selection filters compare it with the objects' class.</summary>
        public string DxfName
        {
            get
            {
                string name;
                if (s_dxfNames.TryGetValue(ManagedType.FullName ?? "", out name))
                {
                    return name;
                }
                return ManagedType.Name.ToUpperInvariant();
            }
        }

        public bool IsDerivedFrom(RXClass other)
        {
            return other != null && other.ManagedType.IsAssignableFrom(ManagedType);
        }

        public override string ToString()
        {
            return ManagedType.Name;
        }
    }

    /// <summary>Base of the host's overrules; keeps the registry of overrules per class.</summary>
    public abstract partial class Overrule : RXObject
    {
        private sealed class Registration
        {
            public RXClass Class;
            public Overrule Overrule;
        }

        private static readonly List<Registration> s_registrations = new List<Registration>();

        public static void AddOverrule(RXClass targetClass, Overrule overrule, bool bAddAtLast)
        {
            if (targetClass == null || overrule == null)
            {
                throw new Exception(ErrorStatus.NullPtr);
            }
            lock (s_registrations)
            {
                if (s_registrations.Any(r => r.Class == targetClass && r.Overrule == overrule))
                {
                    return;
                }
                var reg = new Registration { Class = targetClass, Overrule = overrule };
                if (bAddAtLast)
                {
                    s_registrations.Add(reg);
                }
                else
                {
                    s_registrations.Insert(0, reg);
                }
            }
        }

        public static void RemoveOverrule(RXClass targetClass, Overrule overrule)
        {
            lock (s_registrations)
            {
                s_registrations.RemoveAll(r => r.Class == targetClass && r.Overrule == overrule);
            }
        }

        /// <summary>The overrules that apply to objects of the class (registered for it or a base
        /// class), in registration order, each once. stand-in helper</summary>
        public static IEnumerable<Overrule> GetOverrules(RXClass cls)
        {
            List<Overrule> result = new List<Overrule>();
            if (cls == null)
            {
                return result;
            }
            lock (s_registrations)
            {
                foreach (var reg in s_registrations)
                {
                    if (cls.IsDerivedFrom(reg.Class) && !result.Contains(reg.Overrule))
                    {
                        result.Add(reg.Overrule);
                    }
                }
            }
            return result;
        }

        /// <summary>The overrules that apply to this subject: by its class, then IsApplicable.
        /// stand-in helper</summary>
        public static IEnumerable<T> GetOverrules<T>(RXObject subject) where T : Overrule
        {
            if (subject == null)
            {
                return Enumerable.Empty<T>();
            }
            return GetOverrules(RXObject.GetClass(subject.GetType())).OfType<T>().Where(o => o.IsApplicable(subject)).ToList();
        }

        public virtual bool IsApplicable(RXObject overruledSubject)
        {
            return true;
        }
    }

    /// <summary>The host's error codes carried by <see cref="Exception"/>.</summary>
    public enum ErrorStatus
    {
        InvalidInput,
        NullObjectId,
        NullPtr,
        UnknownHandle,
        WasErased,
        NotInDatabase,
        AlreadyInDb,
        KeyNotFound,
        DuplicateKey,
        InvalidKey,
        NoActiveTransactions,
        WrongDatabase,
        WrongObjectType,
        NotApplicable,
        InvalidIndex,
        DegenerateGeometry,
        NonCoplanarGeometry,
        InvalidOffset,
    }

    /// <summary>The host's exception, with its error status.</summary>
    public partial class Exception : System.Exception
    {
        public Exception(ErrorStatus errorStatus)
            : base(errorStatus.ToString())
        {
            ErrorStatus = errorStatus;
        }

        public Exception(ErrorStatus errorStatus, string message)
            : base(message)
        {
            ErrorStatus = errorStatus;
        }

        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>Implemented by a plug-in's application class; the host calls Initialize on load.</summary>
    public interface IExtensionApplication
    {
        void Initialize();

        void Terminate();
    }

    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Redraw = 4,
    }

    /// <summary>Marks a command; the host runs the method when the global name is entered.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string groupName, string globalName, string localizedNameId, CommandFlags flags)
        {
            GroupName = groupName;
            GlobalName = globalName;
            LocalizedNameId = localizedNameId;
            Flags = flags;
        }

        public string GroupName { get; }

        public string GlobalName { get; }

        public string LocalizedNameId { get; }

        public CommandFlags Flags { get; }
    }

    /// <summary>Marks a Lisp function <c>(name args...)</c>: method(ResultBuffer) returning a value.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    /// <summary>Marks a method the HTML pages call by name through the host's page bridge.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed partial class JavaScriptCallbackAttribute : Attribute
    {
        public JavaScriptCallbackAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>Type codes of Lisp values in a ResultBuffer.</summary>
    public enum LispDataType
    {
        Double = 5001,
        Int16 = 5003,
        Int32 = 5004,
        Text = 5005,
        Point3d = 5007,
        ListBegin = 5010,
        ListEnd = 5011,
        Nil = 5012,
        T_atom = 5013,
    }

    public static partial class SystemObjects
    {
        private static readonly DynamicLinker s_linker = new DynamicLinker();

        public static DynamicLinker DynamicLinker
        {
            get { return s_linker; }
        }
    }

    public partial class DynamicLinker : RXObject
    {
        /// <summary>
        /// ProductLcid starts at 1033 here unless a caller sets it; in AutoCAD it is the installed
        /// product's language.
        /// </summary>
        internal DynamicLinker()
        {
        }

        /// <summary>The product's language: English (United States).</summary>
        public int ProductLcid { get; set; } = 1033;
    }

    /// <summary>The host's registry roots, kept in memory.</summary>
    public static partial class Registry
    {
        public const string ApplicationKey = @"Software\Autodesk\Grading Optimization\2027";

        /// <summary>
        /// Both roots live only in memory for the life of the process and do not read or write the
        /// Windows registry, unlike AutoCAD's registry access. They start with only the application
        /// key, and LocalMachine also gets an InstallLocation value, so values written in one run
        /// are gone in the next.
        /// </summary>
        private static readonly RegistryKey s_currentUser = CreateCurrentUser();
        private static readonly RegistryKey s_localMachine = CreateLocalMachine();

        public static RegistryKey CurrentUser
        {
            get { return s_currentUser; }
        }

        public static RegistryKey LocalMachine
        {
            get { return s_localMachine; }
        }

        private static RegistryKey CreateCurrentUser()
        {
            var root = new RegistryKey("HKEY_CURRENT_USER", true);
            root.CreateSubKey(ApplicationKey);
            return root;
        }

        private static RegistryKey CreateLocalMachine()
        {
            var root = new RegistryKey("HKEY_LOCAL_MACHINE", true);
            var app = root.CreateSubKey(ApplicationKey);
            // The plug-in is installed beside the host's libraries.
            string location = null;
            try
            {
                location = System.IO.Path.GetDirectoryName(typeof(Registry).Assembly.Location);
            }
            catch (System.Exception)
            {
            }
            if (!string.IsNullOrEmpty(location))
            {
                app.SetValue("InstallLocation", location);
            }
            return root;
        }
    }

    /// <summary>An in-memory registry key: values and sub-keys by case-insensitive name.</summary>
    public partial class RegistryKey : IDisposable
    {
        private readonly Dictionary<string, object> m_values;
        private readonly Dictionary<string, RegistryKey> m_subKeys;
        private readonly RegistryKey m_target;

        internal RegistryKey(string name, bool writable)
        {
            Name = name;
            Writable = writable;
            m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            m_subKeys = new Dictionary<string, RegistryKey>(StringComparer.OrdinalIgnoreCase);
        }

        private RegistryKey(RegistryKey target, bool writable)
        {
            m_target = target;
            Name = target.Name;
            Writable = writable;
        }

        public string Name { get; }

        /// <summary>Whether this handle was opened for writing. stand-in helper</summary>
        public bool Writable { get; }

        private RegistryKey Data
        {
            get { return m_target ?? this; }
        }

        public RegistryKey OpenSubKey(string name)
        {
            return OpenSubKey(name, false);
        }

        /// <summary>Null when the key does not exist; the path may have several parts.</summary>
        public RegistryKey OpenSubKey(string name, bool writable)
        {
            RegistryKey key = Find(name, false);
            return key == null ? null : new RegistryKey(key, writable);
        }

        /// <summary>Opens the key for writing, creating the missing parts of the path.</summary>
        public RegistryKey CreateSubKey(string name)
        {
            return new RegistryKey(Find(name, true), true);
        }

        public object GetValue(string name, object defaultValue)
        {
            lock (Data.m_values)
            {
                object value;
                return Data.m_values.TryGetValue(name ?? "", out value) ? value : defaultValue;
            }
        }

        public void SetValue(string name, object value)
        {
            if (!Writable)
            {
                throw new UnauthorizedAccessException("Cannot write to the registry key " + Name + ".");
            }
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            lock (Data.m_values)
            {
                Data.m_values[name ?? ""] = value;
            }
        }

        /// <summary>
        /// Disposing does nothing here, so a key can still be read and written after Dispose,
        /// unlike a Windows registry key, whose handle is closed.
        /// </summary>
        public void Dispose()
        {
        }

        private RegistryKey Find(string path, bool create)
        {
            RegistryKey key = Data;
            foreach (string part in (path ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                lock (key.m_subKeys)
                {
                    RegistryKey sub;
                    if (!key.m_subKeys.TryGetValue(part, out sub))
                    {
                        if (!create)
                        {
                            return null;
                        }
                        sub = new RegistryKey(key.Name + "\\" + part, true);
                        key.m_subKeys.Add(part, sub);
                    }
                    key = sub;
                }
            }
            return key;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
