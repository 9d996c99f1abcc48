// Stand-in for the CAD host's API (Autodesk.AutoCAD.Windows), written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;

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
}
