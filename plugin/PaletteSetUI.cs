/*
 * Hosts a web view in a dockable palette set that is created lazily on the first ShowUi and reused
 * afterwards. The constructor registers a "resize" handler with WebInterop, and the page's resize
 * events then size the palette. Visibility changes of the palette are re-raised as this object's
 * VisibilityChanged. Dispose unregisters the handler, then hides and disposes the palette, after
 * which Visible and Editable report false.
 */
#region Namespaces Directives

using Autodesk.Civil.Brirono.Data;
using Autodesk.Civil.Brirono.UI;
using Autodesk.Windows;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Drawing;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

#endregion Namespaces Directives

namespace Autodesk.Civil.Brirono
{
    public class PaletteSetUI : CommonUI
    {
        #region Properties

        /// <summary>
        /// Null until ShowUi creates it; every member that touches it checks for null first.
        /// </summary>
        protected HtmlPaletteSet pset = null;
        private string uiName;
        private bool _disposed = false;

        /// <summary>
        /// Copied to the palette only when it is created, so changes after the first successful
        /// ShowUi have no effect.
        /// </summary>
        public DockSides DockEnabled { get; set; } = DockSides.Left | DockSides.Right;

        #endregion Properties

        #region Public Constructors

        /// <param name="uiName">
        /// The name of PaletteSet.
        /// </param>
        /// <param name="viewName">
        /// The name of VIEWs.
        /// </param>
        public PaletteSetUI(string uiName, string viewName) : base(viewName)
        {
            this.uiName = uiName;
            this.Initialize();
        }

        #endregion Public Constructors

        #region Public Methods

        private void Initialize()
        {
            WebInterop.RegisterEvent("resize", OnResize);
        }

        private void Uninitialize()
        {
            WebInterop.UnregisterEvent("resize", OnResize);
            if (this.pset != null)
            {
                this.pset.Visible = false;
                this.pset.VisibilityChanged -= new EventHandler(OnPaletteSetVisibilityChanged);
                this.pset.Dispose();
                this.pset = null;
            }
        }

        #endregion Public Methods

        #region Protected Methods
        protected override IntPtr GetBrowserWindowHandle()
        {
            if (this.pset != null)
            {
                return this.pset.GetBrowserWindow();
            }
            return base.GetBrowserWindowHandle();
        }

        private void OnPaletteSetVisibilityChanged(object sender, EventArgs args)
        {
            VisibilityChanged?.Invoke(this, args);
        }

        protected void OnResize(string viewName, JToken payload)
        {
            // WebInterop events are shared by name, so resize events raised by other views are
            // ignored here.
            if (viewName != ViewName)
            {
                return;
            }
            if (this.pset != null && this.pset.Visible)
            {
                ResizeActionPayload resizeAction = payload.ToObject<ResizeActionPayload>();

                // The width gets 6 extra units and the height is kept; e.g. a reported 300 x 480
                // becomes SetSize(306, 480), with fractional values truncated by the int casts.
                System.Windows.Size windowSize = new System.Windows.Size(resizeAction.width + 5 + 1, resizeAction.height);
                this.pset.SetSize((int)windowSize.Width, (int)windowSize.Height);
            }
        }
        #endregion Protected Methods

        #region Public Properties

        public bool Visible
        {
            get
            {
                return this.pset == null ? false : this.pset.Visible;
            }
            set
            {
                if (value)
                {
                    ShowUi();
                }
                else
                {
                    HideUi();
                }
            }
        }

        /// <summary>
        /// Setting has no effect before the palette exists; otherwise it updates the palette and
        /// tells the page through "editableChange".
        /// </summary>
        public bool Editable
        {
            get
            {
                return this.pset == null ? false : this.pset.Editable;
            }
            set
            {
                if (this.pset != null)
                {
                    this.pset.Editable = value;
                    SetEditable(value);
                }
            }
        }

        private void SetEditable(bool editable)
        {
            WebInterop.EmitJavaScriptEvent("editableChange", editable);
        }

        public DockSides InitialDock { get; set; }

        public void Dock(DockSides side)
        {
            if (this.pset != null)
                this.pset.Dock(side);
        }

        #endregion Public Properties

        #region Public Events

        public event EventHandler VisibilityChanged = null;

        #endregion Public Events

        #region Public Methods

        public override void ShowUi()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            // Without an active document, or when IsIncompatibleGoVersion reports true, nothing is
            // created or shown.
            if (doc == null || doc.IsIncompatibleGoVersion())
            {
                return;
            }

            if (this.pset == null)
            {
                this.pset = new HtmlPaletteSet(uiName, PageUri(), this.size.Width, this.size.Height);
                // Configured once at creation: the allowed dock sides first, then the initial
                // side, then the visibility forwarding.
                this.pset.DockEnabled = this.DockEnabled;
                Dock(InitialDock);
                this.pset.VisibilityChanged += new EventHandler(OnPaletteSetVisibilityChanged);
            }
            // VisibilityChanged is raised here only on a real hidden-to-visible change, whereas
            // HideUi raises it whenever a palette exists, even if it was already hidden.
            if (!this.pset.Visible)
            {
                this.pset.Visible = true;
                VisibilityChanged?.Invoke(this, null);
            }
        }

        public override void HideUi()
        {
            if (this.pset != null)
            {
                this.pset.Visible = false;
                VisibilityChanged?.Invoke(this, null);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            // Managed cleanup runs only on an explicit Dispose, and the flag makes repeated calls
            // return early.
            if (disposing)
            {
                Uninitialize();
            }

            this._disposed = true;
            base.Dispose(disposing); //Calls Dispose of CommonUI class
        }

        #endregion Public Methods
    }
}
