// Stand-in for the CAD host's API (Autodesk.AutoCAD.ApplicationServices modal dialogs, Autodesk.Windows ribbon
// items), written from the plug-in's callers.
using System;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class Application
    {
        /// <summary>
        /// One turn of the host's message loop while a modal dialog is up: the host example sets it to
        /// read and dispatch its next input line (a page's answer); it returns false when there is no
        /// more input. stand-in helper
        /// </summary>
        public static Func<bool> ModalMessageLoop { get; set; }

        /// <summary>
        /// Shows a modal dialog: runs the host's message loop until the dialog has closed
        /// (isClosed returns true) or the host has no more input.
        /// </summary>
        public static void ShowModalDialog(IntPtr owner, Func<bool> isClosed)
        {
            while (!isClosed() && ModalMessageLoop != null && ModalMessageLoop())
            {
            }
        }
    }
}

namespace Autodesk.Windows
{
    public partial class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    /// <summary>What a ribbon panel shows: its title and items.</summary>
    public partial class RibbonPanelSource
    {
        public string Id { get; set; }

        public string UID { get; set; }

        public string Title { get; set; }

        public RibbonItemCollection Items { get; } = new RibbonItemCollection();
    }

    public partial class RibbonItemCollection : Collection<RibbonItem>
    {
    }

    public enum RibbonItemSize
    {
        Standard,
        Large
    }

    public partial class RibbonItem
    {
        public string Id { get; set; }

        public string Text { get; set; }

        public bool ShowText { get; set; }

        public bool ShowImage { get; set; }

        /// <summary>The small image (an image source of the host's UI; none where it cannot load).</summary>
        public object Image { get; set; }

        /// <summary>The large image (an image source of the host's UI; none where it cannot load).</summary>
        public object LargeImage { get; set; }

        public RibbonItemSize Size { get; set; }

        public RibbonToolTip ToolTip { get; set; }
    }

    /// <summary>A button: a click runs its CommandHandler with its CommandParameter.</summary>
    public partial class RibbonButton : RibbonItem
    {
        public ICommand CommandHandler { get; set; }

        public object CommandParameter { get; set; }
    }

    public partial class RibbonToolTip
    {
        public string Title { get; set; }

        public string Content { get; set; }

        public string ExpandedContent { get; set; }
    }
}
