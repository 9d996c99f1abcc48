#region Namespaces Directives

using NLog;
using System;
using System.Drawing;
using System.Windows.Forms;

#endregion Namespaces Directives

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// A modal dialog of the host showing the view's page in a window. ShowUi returns when the
    /// page's channels end the dialog (EndDialog or HideUi); DialogResult then tells how.
    /// </summary>
    public class FormUI : CommonUI
    {
        #region Declarations

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private Form form;

        #endregion Declarations

        public FormUI(string viewName, Size size) : base(viewName)
        {
            this.size = size;
        }

        #region Public Properties

        public string Title { get; set; }

        public bool Resizable { get; set; }

        public bool BorderLess { get; set; }

        public bool Visible { get; private set; }

        public IntPtr Owner { get; set; }

        public IntPtr WindowHandle => form != null ? form.Handle : IntPtr.Zero;

        public DialogResult DialogResult { get; private set; } = DialogResult.None;

        #endregion Public Properties

        #region Public Methods

        public override void ShowUi()
        {
            if (Visible)
            {
                return;
            }
            DialogResult = DialogResult.None;
            PreShowUi();
            using (form = new Form
            {
                Text = Title,
                ClientSize = size,
                FormBorderStyle = BorderLess ? FormBorderStyle.None : Resizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.CenterParent,
            })
            {
                form.Controls.Add(new WebBrowser { Dock = DockStyle.Fill, Url = PageUri() });
                Visible = true;
                Logger.Debug("Showing dialog {0} ({1})", ViewName, Title);
                DialogResult = Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(Control.FromHandle(Owner), form, false);
                Visible = false;
            }
            form = null;
        }

        /// <summary>
        /// Closes the dialog; without a result it ends as cancelled.
        /// </summary>
        public override void HideUi()
        {
            form?.Close();
        }

        public void EndDialog(DialogResult result)
        {
            if (form != null)
            {
                form.DialogResult = result;
            }
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Sends the page what it shows before the dialog opens.
        /// </summary>
        protected virtual void PreShowUi()
        {
        }

        #endregion Protected Methods
    }
}
