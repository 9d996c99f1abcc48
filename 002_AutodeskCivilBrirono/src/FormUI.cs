#region Namespaces Directives

using NLog;
using System;
using System.Drawing;
using System.Windows.Forms;

#endregion Namespaces Directives

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// A modal dialog of the host showing the view's page. ShowUi returns when the page's channels
    /// end the dialog (EndDialog or HideUi); DialogResult then tells how.
    /// </summary>
    public class FormUI : CommonUI
    {
        #region Declarations

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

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

        public IntPtr WindowHandle => GetBrowserWindowHandle();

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
            Visible = true;
            Logger.Debug("Showing dialog {0} ({1})", ViewName, Title);
            Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(Owner, () => !Visible);
            // The host closed the dialog itself.
            HideUi();
        }

        public override void HideUi()
        {
            if (Visible && DialogResult == DialogResult.None)
            {
                DialogResult = DialogResult.Cancel;
            }
            Visible = false;
        }

        public void EndDialog(DialogResult result)
        {
            DialogResult = result;
            HideUi();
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
