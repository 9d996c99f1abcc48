#region Namespaces Directives

using NLog;
using System;
using System.Drawing;

#endregion Namespaces Directives

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// The sides of the host's window a palette set may dock to.
    /// </summary>
    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 1,
        Right = 2
    }

    /// <summary>
    /// A palette set of the host showing an HTML page. It keeps what the host shows: visibility,
    /// size and the side it is docked to.
    /// </summary>
    public class HtmlPaletteSet : IDisposable
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private bool visible = false;

        public HtmlPaletteSet(string name, Uri page, int width, int height)
        {
            Name = name;
            Page = page;
            Size = new Size(width, height);
        }

        public string Name { get; }

        public Uri Page { get; }

        public Size Size { get; private set; }

        public bool Editable { get; set; } = true;

        public DockSides DockEnabled { get; set; } = DockSides.Left | DockSides.Right;

        /// <summary>
        /// The side the palette set is docked to, None when it floats.
        /// </summary>
        public DockSides DockSide { get; private set; } = DockSides.None;

        public bool Visible
        {
            get
            {
                return visible;
            }
            set
            {
                if (visible != value)
                {
                    visible = value;
                    Logger.Debug("Palette {0} ({1}) {2}", Name, Page, value ? "shown" : "hidden");
                    VisibilityChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler VisibilityChanged;

        public void SetSize(int width, int height)
        {
            Size = new Size(width, height);
        }

        /// <summary>
        /// Docks to one side it may dock to; None lets it float.
        /// </summary>
        public void Dock(DockSides side)
        {
            if (side == DockSides.None || (DockEnabled & side) == side)
            {
                DockSide = side;
            }
        }

        public IntPtr GetBrowserWindow()
        {
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            Visible = false;
        }
    }
}
