/*
 * Hosts a web-based dialog in which the user picks one style from a list, kept as a single static
 * instance. The caller sets StyleList before the dialog is shown, PreShowUi pushes it to the page,
 * and the page can also fetch it through the getStyleList callback. Finish or cancel events from
 * the page store the returned list or null and close the dialog with OK or Cancel. The constructor
 * registers handlers with WebInterop, and disposing removes them and clears the static instance.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.Brirono.Platform;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace Autodesk.Civil.Brirono.UI
{
    /// <summary>
    /// Serialized to and from the page's JSON, with the field names as JSON keys; type picks the
    /// dialog title and selectedIndex starts at 0.
    /// </summary>
    public class StyleListItems
    {
        public string type;
        public string[] items;
        public int selectedIndex = 0;
    }

    public class StyleSelectorUI : FormUI
    {
        #region memeber variable

        private static StyleSelectorUI instance;
        private StyleListItems styleListItems = null;
        #endregion

        /// <summary>
        /// Creates at most one instance; later calls keep the existing one until Destroy clears it.
        /// </summary>
        public static void Create()
        {
            if (instance == null)
                instance = new StyleSelectorUI();
        }

        public static StyleSelectorUI Instance()
        {
            return instance;
        }

        /// <summary>
        /// Drops only the static reference and does not dispose the form.
        /// </summary>
        public static void Destroy()
        {
            instance = null;
        }

        #region construction function
        public StyleSelectorUI() : base("style_selector", new System.Drawing.Size(310, 360))
        {
            Initialize();
            Title = Strings.TITLE_STYLE_SELECTOR;
            Resizable = true;
        }
        #endregion


        private void Initialize()
        {
            // The callback table uses Dictionary.Add, so registering getStyleList a second time
            // before the earlier instance is disposed throws ArgumentException.
            WebInterop.RegisterCallback("getStyleList", OnGetStyleList);
            WebInterop.RegisterEvent("cancel", OnCancel);
            WebInterop.RegisterEvent("finish", OnFinish);
        }

        private void Uninitialize()
        {
            WebInterop.UnregisterCallback("getStyleList", OnGetStyleList);
            WebInterop.UnregisterEvent("cancel", OnCancel);
            WebInterop.UnregisterEvent("finish", OnFinish);
        }

        public StyleListItems StyleList
        {
            get
            {
                return (styleListItems);
            }

            // Setting a list also sets the title from its type, with unknown types getting the
            // generic selector title; setting null leaves the title as it was.
            set
            {
                this.styleListItems = value;

                if (value != null)
                {
                    switch (styleListItems.type)
                    {
                        case "surface":
                            Title = Strings.TITLE_SURFACE_STYLES;
                            break;
                        case "featureline":
                            Title = Strings.TITLE_FEATURE_LINE_STYLES;
                            break;
                        case "point":
                            Title = Strings.TITLE_POINT_STYLES;
                            break;
                        default:
                            Title = Strings.TITLE_STYLE_SELECTOR;
                            break;
                    }
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                // Handlers are unregistered only on an explicit Dispose, not during finalization.
                if (disposing)
                {
                    Uninitialize();
                    // 'Dispose' may be called more than once.
                    if (this == instance)
                        Destroy();
                }
            }
            _disposed = true;
            // Call base class Dispose().
            base.Dispose(disposing);
        }

        private bool _disposed;

        public void OnCancel(string viewName, JToken token)
        {
            // Event channels are shared across views, so each handler checks the view name and
            // ignores messages meant for other dialogs.
            if (viewName == ViewName)
            {
                // After a cancel StyleList reads null, which tells callers that no selection was
                // made.
                StyleList = null;
                EndDialog(DialogResult.Cancel);
            }
        }

        public void OnFinish(string viewName, JToken jsonPayload)
        {
            if (viewName == ViewName)
            {
                // The page's payload replaces the whole list, including selectedIndex, and that is
                // how the chosen style comes back.
                StyleList = jsonPayload.ToObject<StyleListItems>();
                EndDialog(DialogResult.OK);
            }
        }

        protected override void PreShowUi()
        {
            WebInterop.EmitJavaScriptEvent("refreshStyleSelector", StyleList);
        }

        /// <summary>
        /// Returns a new item holding the current type, index and same items array. It returns null
        /// for other views, which makes WebInterop fall through to any event handlers on the
        /// channel.
        /// </summary>
        private object OnGetStyleList(string viewName, JToken jsonPayload)
        {
            if (viewName == ViewName)
            {
                return new StyleListItems
                {
                    type = this.StyleList.type,
                    items = this.StyleList.items,
                    selectedIndex = this.StyleList.selectedIndex
                };
            }
            return null;
        }
    }
}
