// Stand-in for the CAD host's API (Autodesk.AutoCAD.Windows), written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace Autodesk.AutoCAD.Windows
{
    /// <summary>
    /// A context menu the plug-in adds to the host's right-click menu. The host raises Popup
    /// before it shows the items.
    /// </summary>
    public partial class ContextMenuExtension
    {
        public ContextMenuExtension()
        {
            MenuItems = new MenuItemCollection();
        }

        public event EventHandler Popup;

        public MenuItemCollection MenuItems { get; }

        /// <summary>The host is about to show the menu. stand-in helper</summary>
        public void RaisePopup()
        {
            Popup?.Invoke(this, EventArgs.Empty);
        }
    }

    public partial class MenuItem
    {
        public MenuItem(string value)
        {
            Text = value;
            Visible = true;
            MenuItems = new MenuItemCollection();
        }

        public event EventHandler Click;

        /// <summary>The text given to the constructor. stand-in helper</summary>
        public string Text { get; set; }

        public bool Visible { get; set; }

        public MenuItemCollection MenuItems { get; }

        /// <summary>The user picks this item. stand-in helper</summary>
        public void PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }

    public partial class MenuItemCollection : IEnumerable<MenuItem>
    {
        private readonly List<MenuItem> items = new List<MenuItem>();

        public int Add(MenuItem value)
        {
            items.Add(value);
            return items.Count - 1;
        }

        public void Clear()
        {
            items.Clear();
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator<MenuItem> IEnumerable<MenuItem>.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    /// <summary>A window of the host, known by its handle.</summary>
    public partial class Window
    {
        public Window(IntPtr handle = default(IntPtr))
        {
            Handle = handle;
        }

        public IntPtr Handle { get; }
    }

    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 0x1000,
        Right = 0x2000
    }

    public enum StateEventIndex
    {
        Hide = 0,
        Show = 1
    }

    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public partial class PaletteSetStateEventArgs : EventArgs
    {
        public PaletteSetStateEventArgs(StateEventIndex newState)
        {
            NewState = newState;
        }

        public StateEventIndex NewState { get; }
    }

    /// <summary>
    /// A palette set of the host: a window of palettes that floats or docks to a side. It keeps
    /// what it is given; showing and hiding it raise StateChanged.
    /// </summary>
    public partial class PaletteSet : Window, IDisposable
    {
        private bool m_visible;

        public PaletteSet(string name)
        {
        }

        public bool Visible
        {
            get { return m_visible; }
            set
            {
                if (m_visible != value)
                {
                    m_visible = value;
                    StateChanged?.Invoke(this, new PaletteSetStateEventArgs(value ? StateEventIndex.Show : StateEventIndex.Hide));
                }
            }
        }

        public Size Size { get; set; }

        public DockSides Dock { get; set; }

        public DockSides DockEnabled { get; set; }

        public event PaletteSetStateEventHandler StateChanged;

        /// <summary>Adds a palette showing the HTML page (a page the stand-in doesn't show).</summary>
        public Palette Add(string name, Uri htmlPage)
        {
            return new Palette(this);
        }

        public void Dispose()
        {
            Visible = false;
        }
    }

    /// <summary>One palette (a tab) of a palette set.</summary>
    public sealed partial class Palette
    {
        internal Palette(PaletteSet paletteSet)
        {
            PaletteSet = paletteSet;
        }

        public PaletteSet PaletteSet { get; }
    }
}
