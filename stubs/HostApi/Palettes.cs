// Stand-in for the CAD host's API (Autodesk.AutoCAD.ApplicationServices modal dialogs, Autodesk.Windows ribbon
// items), written from the plug-in's callers.
using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using System.Windows.Input;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public static partial class Application
    {
        /// <summary>
        /// One turn of the host's message loop while a modal dialog is up: the host example sets it to
        /// read and run its next input line (a page's answer); it returns false when there is no
        /// more input. stand-in helper
        /// </summary>
        public static Func<bool> ModalMessageLoop { get; set; }

        /// <summary>
        /// Shows the form as a modal dialog of the host and returns its result. While it is up, a
        /// timer on it runs the host's message loop one line at a time (stopped while a line runs,
        /// so that the line may show a dialog of its own); at the end of input the dialog is closed.
        /// </summary>
        public static DialogResult ShowModalDialog(IWin32Window owner, Form formToShowModal, bool persistSizeAndPosition)
        {
            using (var timer = new Timer { Interval = 1 })
            {
                timer.Tick += (sender, e) =>
                {
                    timer.Stop();
                    if (ModalMessageLoop == null || !ModalMessageLoop())
                    {
                        formToShowModal.Close();
                    }
                    else if (formToShowModal.Visible && formToShowModal.DialogResult == DialogResult.None)
                    {
                        timer.Start();
                    }
                };
                formToShowModal.Shown += (sender, e) => timer.Start();
                return formToShowModal.ShowDialog(owner);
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

    /// <summary>A button: a click runs its CommandHandler.</summary>
    public partial class RibbonButton : RibbonItem
    {
        public ICommand CommandHandler { get; set; }
    }

    public partial class RibbonToolTip
    {
        public string Title { get; set; }

        public string Content { get; set; }

        public string ExpandedContent { get; set; }
    }
}
