// Stand-in for the CAD host's API (Autodesk.AutoCAD.Windows.ToolPalette), written from the plug-in's callers.
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Autodesk.AutoCAD.Windows.ToolPalette
{
    /// <summary>Registers a class as a tool of the tool palette.</summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class ToolAttribute : Attribute
    {
        public ToolAttribute(string name, string imageResourceId)
        {
            Name = name;
            ImageResourceId = imageResourceId;
        }

        // stand-in helper
        public string Name { get; }

        // stand-in helper
        public string ImageResourceId { get; }
    }

    /// <summary>The properties the tool palette keeps for a tool.</summary>
    public partial interface IAcadToolProperties
    {
        string Name { get; set; }
    }

    /// <summary>A tool on the tool palette.</summary>
    public partial class Tool
    {
        private ToolProperties properties;

        /// <summary>
        /// The palette's properties of this tool, one object per tool. Its Name starts as the
        /// name in the class's ToolAttribute.
        /// </summary>
        public object GetToolProperties()
        {
            if (properties == null)
            {
                ToolAttribute attribute = GetType().GetCustomAttribute<ToolAttribute>(false);
                properties = new ToolProperties { Name = attribute != null ? attribute.Name : GetType().Name };
            }
            return properties;
        }

        /// <summary>The user runs the tool (clicks it on the palette).</summary>
        public virtual void Execute(int flag, uint hWnd, uint point, uint keyState)
        {
        }

        private partial class ToolProperties : IAcadToolProperties
        {
            public string Name { get; set; }
        }
    }

    /// <summary>
    /// A tool whose properties the palette shows in its property grid. The defaults describe the
    /// tool's public properties marked with a DispId.
    /// </summary>
    public partial class CustomToolBase : Tool
    {
        public virtual void ShowProperty(int dispatchId, out int show)
        {
            show = 1;
        }

        /// <summary>The name of the property with this DispId, null if none.</summary>
        public virtual void GetDisplayName(int dispatchId, out string propertyName)
        {
            PropertyInfo info = FindProperty(dispatchId);
            propertyName = info != null ? info.Name : null;
        }

        /// <summary>The value of the property with this DispId as text, null if none.</summary>
        public virtual void GetDisplayString(int dispatchId, out string value)
        {
            PropertyInfo info = FindProperty(dispatchId);
            object current = info != null && info.CanRead ? info.GetValue(this, null) : null;
            value = current != null ? Convert.ToString(current, System.Globalization.CultureInfo.CurrentCulture) : null;
        }

        /// <summary>No predefined strings: both lists are empty.</summary>
        public virtual void GetPredefinedStrings(int dispatchId, out tagCALPOLESTR value, out tagCADWORD cookie)
        {
            value = new tagCALPOLESTR();
            cookie = new tagCADWORD();
        }

        public virtual void GetPredefinedValue(int dispatchId, uint cookie, out object value)
        {
            value = null;
        }

        /// <summary>The grid's own editor: no custom control.</summary>
        public virtual void GetCustomPropertyCtrl(object id, uint lcid, out string programId)
        {
            programId = null;
        }

        private PropertyInfo FindProperty(int dispatchId)
        {
            foreach (PropertyInfo info in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                DispIdAttribute attribute = info.GetCustomAttribute<DispIdAttribute>();
                if (attribute != null && attribute.Value == dispatchId)
                {
                    return info;
                }
            }
            return null;
        }
    }

    /// <summary>A counted array of native string pointers, allocated by the tool with the task allocator.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct tagCALPOLESTR
    {
        public uint cElems;
        public char** pElems;

        /// <summary>The strings of the array. stand-in helper</summary>
        public string[] ToArray()
        {
            string[] result = new string[cElems];
            for (int i = 0; i < result.Length; i++)
            {
                IntPtr text = Marshal.ReadIntPtr((IntPtr)pElems, i * IntPtr.Size);
                result[i] = text == IntPtr.Zero ? null : Marshal.PtrToStringUni(text);
            }
            return result;
        }

        /// <summary>Frees the strings and the array (task memory), as the property grid does. stand-in helper</summary>
        public void Free()
        {
            if (pElems != null)
            {
                for (int i = 0; i < cElems; i++)
                {
                    Marshal.FreeCoTaskMem(Marshal.ReadIntPtr((IntPtr)pElems, i * IntPtr.Size));
                }
                Marshal.FreeCoTaskMem((IntPtr)pElems);
            }
            pElems = null;
            cElems = 0;
        }
    }

    /// <summary>A counted array of native 32-bit values (the cookies of predefined strings).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public unsafe partial struct tagCADWORD
    {
        public uint cElems;
        public uint* pElems;

        /// <summary>The values of the array. stand-in helper</summary>
        public uint[] ToArray()
        {
            uint[] result = new uint[cElems];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = unchecked((uint)Marshal.ReadInt32((IntPtr)pElems, i * sizeof(uint)));
            }
            return result;
        }

        /// <summary>Frees the array (task memory). stand-in helper</summary>
        public void Free()
        {
            if (pElems != null)
            {
                Marshal.FreeCoTaskMem((IntPtr)pElems);
            }
            pElems = null;
            cElems = 0;
        }
    }
}
