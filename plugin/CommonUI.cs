#region Namespaces Directives

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Civil.Brirono.Data;
using Autodesk.Civil.Brirono.UI;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.IO;
using System.Linq;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

#endregion Namespaces Directives

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Base of the plug-in's HTML views, the palettes and the dialogs. Its statics join the one
    /// <see cref="DwgConnector"/> to the pages: the Object Browser's and the property panel's
    /// channels, and the drawing's changes pushed to every page.
    /// </summary>
    public abstract class CommonUI : IDisposable
    {
        #region Declarations

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        internal static readonly DwgConnector connector = new DwgConnector();

        private bool _disposed = false;

        #endregion Declarations

        static CommonUI()
        {
            connector.ElementRefreshed += categories => WebInterop.EmitJavaScriptEvent("elementRefreshed", categories);
            connector.SelectedIdsChanged += selectedIds => WebInterop.EmitJavaScriptEvent("selectedIdsChanged", selectedIds);
            connector.ModelDataChanged += modelData => WebInterop.EmitJavaScriptEvent("modelDataChanged", modelData);

            WebInterop.RegisterCallback("getState", OnGetState);
            WebInterop.RegisterEvent("select", OnSelectInAcad);
            WebInterop.RegisterEvent("changeProperty", OnChangeProperty);
            WebInterop.RegisterEvent("multiChangeProperty", OnMultiChangeProperty);
            WebInterop.RegisterEvent("multiChangeSpecificProperty", OnMultiChangeSpecificProperty);
            WebInterop.RegisterEvent("changeColor", OnChangeColor);
            WebInterop.RegisterEvent("showToolTip", OnShowToolTip);
            WebInterop.RegisterEvent("hideToolTip", OnHideToolTip);

            connector.ConnectToApp();
        }

        protected CommonUI(string viewName)
        {
            ViewName = viewName;
            Application.DocumentManager.DocumentToBeDeactivated += OnDocumentToBeDestroyedOrDeactivated;
            Application.DocumentManager.DocumentToBeDestroyed += OnDocumentToBeDestroyedOrDeactivated;
        }

        #region Properties

        /// <summary>
        /// The page's name: the viewName its messages carry, and its file under Views.
        /// </summary>
        public string ViewName { get; }

        public System.Drawing.Size size { get; set; }

        /// <summary>
        /// Keeps the selection chosen in the pages while the drawing's selection changes; dispose it
        /// (a using block) to let the drawing's selection lead again.
        /// </summary>
        public static IDisposable KeepSelectedItems => new KeepSelectedItemsState(connector);

        /// <summary>
        /// The tooltip a page asked to show, null when none.
        /// </summary>
        internal static ToolTipPayload ToolTip { get; private set; }

        #endregion Properties

        #region Public Methods

        public Uri PageUri()
        {
            string folder = Path.GetDirectoryName(typeof(CommonUI).Assembly.Location);
            return new Uri(Path.Combine(folder, "Views", ViewName + ".html"));
        }

        public abstract void ShowUi();

        public abstract void HideUi();

        /// <summary>
        /// Applies the drawing's pending changes now and pushes them to the pages.
        /// </summary>
        public static void SyncStateChanges()
        {
            connector.HandleStateChanges(true);
        }

        public static void SelectInUI(SelectionId selectedId)
        {
            connector.SelectInUI(selectedId);
        }

        /// <summary>
        /// True for a non-empty selection of one category, all elements or all reveals.
        /// </summary>
        public static bool IsSameType(SelectionId[] selectedIds)
        {
            if (selectedIds == null || selectedIds.Length == 0)
            {
                return false;
            }
            var first = selectedIds[0];
            return selectedIds.All(id => id.type == first.type && (id.childIndex >= 0) == (first.childIndex >= 0));
        }

        public static void OnSelectInAcad(string viewName, JToken message)
        {
            var payload = message.ToObject<SelectActionPayload>();
            connector.SelectInDwg(payload.selectedIds ?? new SelectionId[0]);
        }

        public static void OnMultiChangeProperty(string viewName, JToken message)
        {
            var payload = message.ToObject<MultiChangePropertyActionPayload>();
            ChangeProperties(payload.elementIds.Select(id => new ChangePropertyActionPayload
            {
                elementId = id,
                propertyChanges = payload.propertyChanges
            }).ToArray());
        }

        #endregion Public Methods

        #region Protected Methods

        protected virtual IntPtr GetBrowserWindowHandle()
        {
            return IntPtr.Zero;
        }

        /// <summary>
        /// A view shows the active drawing and follows it to the next one; it closes with the last drawing.
        /// </summary>
        protected virtual void OnDocumentToBeDestroyedOrDeactivated(object sender, DocumentCollectionEventArgs e)
        {
            if (!Application.DocumentManager.Cast<Document>().Any(doc => doc != e.Document))
            {
                HideUi();
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                Application.DocumentManager.DocumentToBeDeactivated -= OnDocumentToBeDestroyedOrDeactivated;
                Application.DocumentManager.DocumentToBeDestroyed -= OnDocumentToBeDestroyedOrDeactivated;
            }
            this._disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion Protected Methods

        #region Channels

        private static object OnGetState(string viewName, JToken message)
        {
            if (Application.DocumentManager.MdiActiveDocument == null)
            {
                return null;
            }
            SyncStateChanges();
            return connector.State;
        }

        private static void OnChangeProperty(string viewName, JToken message)
        {
            ChangeProperties(new[] { message.ToObject<ChangePropertyActionPayload>() });
        }

        private static void OnMultiChangeSpecificProperty(string viewName, JToken message)
        {
            ChangeProperties(message.ToObject<MultiChangeSpecificPropertyActionPayload>().elementSpecificProperties);
        }

        private static void ChangeProperties(ChangePropertyActionPayload[] changes)
        {
            bool needRegen = false;
            foreach (var change in changes)
            {
                connector.ChangeProperty(change, ref needRegen);
            }
            if (needRegen)
            {
                RegenUtils.UpdateDisplay();
            }
            SyncStateChanges();
        }

        /// <summary>
        /// The colour picked in a page goes to the selected elements.
        /// </summary>
        private static void OnChangeColor(string viewName, JToken message)
        {
            var options = message.ToObject<ColorPickerOptions>();
            connector.changeColorPickerState(options);
            var color = AcColor.FromRgb((byte)options.color.r, (byte)options.color.g, (byte)options.color.b);
            bool needRegen = false;
            foreach (var id in connector.State.selectedItems)
            {
                connector.ChangeColor(id, color, options.id, ref needRegen);
            }
            if (needRegen)
            {
                RegenUtils.UpdateDisplay();
            }
            SyncStateChanges();
        }

        private static void OnShowToolTip(string viewName, JToken message)
        {
            ToolTip = message.ToObject<ToolTipPayload>();
            Logger.Debug("Tooltip of {0}: {1}", viewName, ToolTip.Tip);
        }

        private static void OnHideToolTip(string viewName, JToken message)
        {
            ToolTip = null;
        }

        #endregion Channels
    }
}
