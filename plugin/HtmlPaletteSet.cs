#region Namespaces Directives

using Autodesk.AutoCAD.Windows;
using System;
using System.Drawing;
using AcDockSides = Autodesk.AutoCAD.Windows.DockSides;

#endregion Namespaces Directives

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// The sides of the host's window a palette set may dock to, as the host numbers them.
    /// </summary>
    [Flags]
    public enum DockSides
    {
        None = (int)AcDockSides.None,
        Left = (int)AcDockSides.Left,
        Right = (int)AcDockSides.Right
    }

    /// <summary>
    /// A palette set of the host with the view's page as its HTML palette. Showing, hiding, size
    /// and docking are the host's.
    /// </summary>
    public class HtmlPaletteSet : PaletteSet
    {
        private readonly Palette palette;

        public HtmlPaletteSet(string name, Uri page, int width, int height) : base(name)
        {
            palette = Add(name, page);
            SetSize(width, height);
            StateChanged += OnStateChanged;
        }

        public bool Editable { get; set; } = true;

        public new DockSides DockEnabled
        {
            get
            {
                return (DockSides)base.DockEnabled;
            }
            set
            {
                base.DockEnabled = (AcDockSides)value;
            }
        }

        public event EventHandler VisibilityChanged;

        public void SetSize(int width, int height)
        {
            Size = new Size(width, height);
        }

        /// <summary>
        /// Docks to a side; None lets it float.
        /// </summary>
        public new void Dock(DockSides side)
        {
            base.Dock = (AcDockSides)side;
        }

        public IntPtr GetBrowserWindow()
        {
            return palette.PaletteSet.Handle;
        }

        private void OnStateChanged(object sender, PaletteSetStateEventArgs e)
        {
            if (e.NewState == StateEventIndex.Show || e.NewState == StateEventIndex.Hide)
            {
                VisibilityChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
