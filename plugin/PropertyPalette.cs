/*
 * Keeps a single property palette whose visibility follows the drawing selection. Create builds
 * the one instance with a 350 x 486 size. The constructor subscribes to the connector's selection
 * changes and to the web app's "appReady" event. Each selection change hides the palette when the
 * selection fails IsSameType, or shows it when the selection passes and differs from the last one
 * shown. Disposing detaches both handlers and clears the static instance.
 */
#region Namespaces Directives

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.Brirono.Data;
using Autodesk.Civil.Brirono.UI;
using Autodesk.Windows;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using static Autodesk.Civil.Brirono.UI.WebInterop;

#endregion Namespaces Directives

namespace Autodesk.Civil.Brirono
{
    public class PropertyPalette : PaletteSetUI
    {
        #region Declarations

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The one instance: Create does nothing while it is set, and Destroy or disposing that
        /// instance resets it.
        /// </summary>
        private static PropertyPalette instance = null;

        /// <summary>
        /// Selection that last opened the palette, kept so that the same selection does not reopen
        /// it after the user closes it.
        /// </summary>
        private SelectionId[] lastSelectedIds = null;
        private bool _disposed = false;

        #endregion Declarations

        #region Public Methods

        public static void Create()
        {
            if (PropertyPalette.instance == null)
            {
                Logger.Debug("Creating property palette.");
                PropertyPalette.instance = new PropertyPalette();
                instance.size = new System.Drawing.Size(350, 486);
            }
        }

        /// <summary>
        /// Gets the <see cref="PropertyPalette" /> instance.
        /// </summary>
        /// <returns>The instance of PropertyPalette.</returns>
        public static PropertyPalette Instance()
        {
            return PropertyPalette.instance;
        }

        /// <summary>
        /// Frees the underlying instance of <see cref="PropertyPalette" />.
        /// </summary>
        public static void Destroy()
        {
            PropertyPalette.instance = null;
        }
        #endregion Public Methods
        private PropertyPalette() : base(Strings.GRADING_PROPERTIES, "property_panel")
        {
            Initialize();
        }

        private void Initialize()
        {
            connector.SelectedIdsChanged += this.SelectedIdsChanged;
            WebInterop.RegisterEvent("appReady", OnAppReady);
        }

        /// <summary>
        /// Re-applies the stored size once the web page reports it is ready, only for the
        /// "property_panel" view and only if the palette exists.
        /// </summary>
        private void OnAppReady(string viewName, JToken message)
        {
            if (viewName != "property_panel")
            {
                return;
            }
            if (this.pset != null)
            {
                // Make sure the panel size is properly applied.
                this.pset.SetSize(
                size.Width,
                size.Height);
            }
        }

        private void Unitialize()
        {
            connector.SelectedIdsChanged -= this.SelectedIdsChanged;
            WebInterop.UnregisterEvent("appReady", OnAppReady);
        }

        protected override void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                Unitialize();
                //if called when this instance is being used, free it.
                if (this == PropertyPalette.instance)
                {
                    Destroy();
                }
            }

            this._disposed = true;
            base.Dispose(disposing); //Calls Dispose method of PaletteSetUI class
        }

    /// <summary>
    /// Equal when both arrays are the same reference, or when both are non-null with equal length
    /// and every new id is found in the last array; order is ignored, so [A,B] matches [B,A].
    /// </summary>
    private bool IsLastSelected(SelectionId[] selectionIds)
    {
        if (selectionIds == lastSelectedIds)
        {
            return true;
        }
        if (selectionIds == null || lastSelectedIds == null)
        {
            return false;
        }
        if (selectionIds.Length != lastSelectedIds.Length)
        {
            return false;
        }
        bool allExisting = true;
        foreach (var id in selectionIds)
        {
            if (Array.Find(lastSelectedIds, _id => _id == id) == default(SelectionId))
            {
                allExisting = false;
                break;
            }
        }
        return allExisting;
    }

    private bool ShouldHide(SelectionId[] selectedIds)
    {
        return !IsSameType(selectedIds);
    }

    private bool ShouldShow(SelectionId[] selectedIds)
    {
        return IsSameType(selectedIds) &&
            !IsLastSelected(selectedIds);
    }

    /// <summary>
    /// Example: selecting A and B of one type while hidden shows the palette and records [A,B]. If
    /// the user closes it and reselects [B,A], IsLastSelected keeps it closed. An empty selection
    /// clears the record, so the next matching selection opens it again.
    /// </summary>
    private void SelectedIdsChanged(SelectionId[] selectedIds)
    {
        if (this.Visible)
        {
            if (ShouldHide(selectedIds))
            {
                // Clearing the record lets the same selection reopen the palette later.
                this.lastSelectedIds = null;
                this.HideUi();
            }
        }
        else
        {
            if (ShouldShow(selectedIds))
            {
                this.lastSelectedIds = selectedIds;
                this.ShowUi();
            }
            else if (selectedIds.Length == 0)
            {
                this.lastSelectedIds = null;
            }
        }
    }
    }
}
