/*
 * Places the add-in's ribbon panel on the Civil 3D Analyze tab, keeps it off the Manage tab, and
 * loads theme-matched PNG icons from embedded resources. Initialize subscribes to ribbon creation
 * and to document activation. Once the ribbon palette set exists and is loaded, every ribbon tab
 * gets an Activated handler, and activating a tab goes through OnTabActivated to add or remove the
 * panel. Workspace unloading and Uninitialize detach the tab handlers and clear
 * workspaceProcessed. The icon indexer reads the current colour theme on each lookup, so an image
 * must be looked up again after a theme change.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal.Windows;
using Autodesk.AutoCAD.Ribbon;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.Brirono.UI;
using Autodesk.Windows;
using NLog;
using System;
using System.IO;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Turns GDI+ bitmaps, embedded PNG resources and theme-suffixed image names into WPF image
    /// sources for the ribbon.
    /// </summary>
    internal class ThemedResourceImageSource
    {
        internal static System.Windows.Media.ImageSource ToImageSource(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap allocates a GDI bitmap handle that the garbage collector does not track;
            // it is released through DeleteObject once the WPF source has been built from it.
            IntPtr hBitmap = bitmap.GetHbitmap();
            System.Windows.Media.ImageSource result = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                 hBitmap,
                 IntPtr.Zero,
                 Int32Rect.Empty,
                 System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            DeleteObject(hBitmap);
            return result;

        }

        internal static System.Windows.Media.ImageSource ToImageSource(string resourceName)
        {
            // Any exception, such as a resource name that yields no stream, is swallowed and the
            // method falls through to return null, so callers must accept a null image.
            try
            {
                // Callers pass only the part of the manifest name after
                // "Autodesk.Civil.Brirono.Resources.", e.g. "icon_dark.png".
                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    "Autodesk.Civil.Brirono.Resources." + resourceName))
                {
                    using (System.Drawing.Bitmap bitmap = System.Drawing.Bitmap.FromStream(stream) as System.Drawing.Bitmap)
                    {
                        return ToImageSource(bitmap);
                    }
                }
            }
            catch
            {

            }
            return null;
        }

        public System.Windows.Media.ImageSource this[string value]
        {
            get
            {
                string imageName = value;
                // LastIndexOf targets the final ".png", so "icon.png" becomes "icon_dark.png" in
                // the dark theme and "icon_light.png" otherwise; names without ".png" are looked
                // up unchanged.
                int pos = imageName.LastIndexOf(".png");
                if (pos >= 0)
                {
                    // CurrentTheme reports Dark for every COLORTHEME value other than Light, so
                    // only the light theme picks the "_light" images.
                    bool isDarkTheme = ObservableThemedResourceImageSource.Instance.CurrentTheme == Autodesk.AutoCAD.Internal.ColorThemeEnum.Dark;
                    // insert "_dark" or "_light" before ".png"
                    imageName = imageName.Insert(
                        pos,
                        isDarkTheme ? "_dark" : "_light");
                }
                return ToImageSource(imageName);
            }
        }

        /// <summary>
        /// The gdi32 export used to free the handles created by GetHbitmap.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(IntPtr hObject);
    }

    /// <summary>
    /// Helper to add the panel buttons to the Civil3D ribbon.
    ///
    /// The IDs of the Civil3D tabs and of our ribbon panel are hardcoded.
    /// </summary>
    public static partial class GfRibbon
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Reset to false whenever a workspace unloads or the ribbon is uninitialized.
        /// </summary>
        private static bool workspaceProcessed;

        /// <summary>
        /// Tab from which the panel is removed whenever that tab is activated.
        /// </summary>
        private const string DeprecatedTabID = "ID_Civil3DManage"; // "Civil3D Manage" tab
        private const string DestinationTabID = "ID_Civil3DAnalyze"; // "Civil3D Analyze" tab
        private const string BrironoPanelUID = "ID_GP_UID_1_0_0";
        private const string BrironoPanelID = "ID_Addins_BrironoPanel";
        private const string BrironoButtonID = "ID_Addins_BrironoPanel_LauchBrironoButton";
        private const string VisibilityButtonID = "ID_Addins_BrironoPanel_UIVisibility";
        private const string ObjectBrowserButtonID = "ID_Addins_BrironoPanel_ObjectBrowserButton";
        private const string ToolPaletteButtonID = "ID_Addins_BrironoPanel_ToolPaletteButton";
        private const string HelpButtonID = "ID_Addins_BrironoPanel_HelpButton";

        /// <summary>
        /// Calling the created handler directly covers a ribbon palette set that already exists
        /// before this subscription is made.
        /// </summary>
        public static void Initialize()
        {
            Logger.Debug("Initializing ribbon.");
            RibbonButtonState.State.Initialize();

            RibbonServices.RibbonPaletteSetCreated += RibbonPaletteSet_Created;
            RibbonPaletteSet ribbon = RibbonServices.RibbonPaletteSet;
            if (ribbon != null)
            {
                RibbonPaletteSet_Created(ribbon, new System.EventArgs());
            }
            // Each document switch re-raises the UI-enabled state so its listeners re-evaluate it
            // for the newly active document.
            Application.DocumentManager.DocumentActivated += DocumentActivated;
        }

        /// <summary>
        /// Reverses Initialize: detaches the document and ribbon events, then runs the unloading
        /// handler directly so tab Activated handlers are removed and workspaceProcessed is cleared
        /// even though no workspace is unloading.
        /// </summary>
        public static void Uninitialize()
        {
            Logger.Debug("Uninitializing ribbon.");
            RibbonButtonState.State.Uninitialize();

            Application.DocumentManager.DocumentActivated -= DocumentActivated;
            RibbonServices.RibbonPaletteSetCreated -= RibbonPaletteSet_Created;
            RibbonPaletteSet ribbon = RibbonServices.RibbonPaletteSet;
            if (ribbon != null)
            {
                ribbon.WorkspaceLoaded -= RibbonPaletteSet_Loaded;
                ribbon.WorkspaceUnloading -= RibbonPaletteSet_Unloading;
                RibbonPaletteSet_Unloading(ribbon, System.EventArgs.Empty);
            }
        }

        private static void DocumentActivated(object sender, DocumentCollectionEventArgs args)
        {
            RibbonButtonState.State.FireUIEnabledChanged();
        }

        private static void RibbonPaletteSet_Created(object sender, System.EventArgs e)
        {
            RibbonPaletteSet ribbon = RibbonServices.RibbonPaletteSet;
            if (ribbon != null)
            {
                // If the control is already loaded, the tabs are hooked now; WorkspaceLoaded then
                // covers later workspace loads.
                if (ribbon.RibbonControl.IsLoaded)
                {
                    // When the ribbon palette was already loaded, hook into the tab events now.
                    OnRibbonPaletteSetLoaded(RibbonServices.RibbonPaletteSet);
                }
                ribbon.WorkspaceLoaded += RibbonPaletteSet_Loaded;
                ribbon.WorkspaceUnloading += RibbonPaletteSet_Unloading;
            }
        }

        private static void RibbonPaletteSet_Loaded(object sender, System.EventArgs e)
        {
            OnRibbonPaletteSetLoaded(sender as RibbonPaletteSet);
        }

        /// <summary>
        /// Attaches Tab_Activated to every non-null tab and handles the currently active tab at
        /// once, because its activation happened before the handler existed.
        /// </summary>
        private static void OnRibbonPaletteSetLoaded(RibbonPaletteSet ribbon)
        {
            foreach (RibbonTab tab in ribbon.RibbonControl.Tabs)
            {
                if (tab == null) continue;
                tab.Activated += Tab_Activated;
                if (tab.IsActive)
                {
                    OnTabActivated(tab);
                }
            }
        }

        private static void RibbonPaletteSet_Unloading(object sender, System.EventArgs e)
        {
            RibbonPaletteSet ribbon = sender as RibbonPaletteSet;
            if (ribbon != null)
            {
                foreach (RibbonTab tab in ribbon.RibbonControl.Tabs)
                {
                    tab.Activated -= Tab_Activated;
                }
            }
            // Cleared even when sender is not a RibbonPaletteSet.
            workspaceProcessed = false;
        }

        private static void Tab_Activated(object sender, System.EventArgs e)
        {
            RibbonTab tab = sender as RibbonTab;
            if (tab != null)
            {
                OnTabActivated(tab);
            }
        }

        /// <summary>
        /// Ids are matched by suffix, so any tab Id ending in the constant counts; the Analyze tab
        /// gets the buttons and the Manage tab loses any panel still placed there.
        /// </summary>
        private static void OnTabActivated(RibbonTab tab)
        {
            if (tab.Id.EndsWith(DestinationTabID))
            {
                AddBrironoButtons(tab);
            }
            else if (tab.Id.EndsWith(DeprecatedTabID))
            {
                RemoveBrironoPanel(tab);
            }
        }

        /// <summary>
        /// Does nothing when the tab holds no panel with BrironoPanelID.
        /// </summary>
        private static void RemoveBrironoPanel(RibbonTab tab)
        {
            RibbonPanel brironoPanel = tab.FindPanel(BrironoPanelID);
            if (brironoPanel != null)
            {
                tab.Panels.Remove(brironoPanel);
            }
        }

        private static WSRibbonRoot ReadRibbonWorkspaceData()
        {
            // WSCURRENT holds the current workspace name, which keys the stored ribbon XML; a null
            // or empty XML yields null.
            string csId = (string)Application.GetSystemVariable("WSCURRENT");
            string ribbonXml = RibbonData.LoadXml("WSRibbonRoot", csId);
            if (string.IsNullOrEmpty(ribbonXml))
            {
                return null;
            }
            return RibbonUtil.ReadRibbonWorkspaceData(ribbonXml);
        }

        /// <summary>
        /// Returns true only when the current workspace lists the Brirono panel under the Analyze
        /// tab with Show off; with no workspace data, no such tab or no such panel it returns
        /// false. Ids here are compared exactly, unlike the suffix match in OnTabActivated.
        /// </summary>
        private static bool IsBrironoPanelHiddenInProfile()
        {
            var ribbonData = ReadRibbonWorkspaceData();
            if (ribbonData != null)
            {
                foreach (WSRibbonTabSourceReference tab in ribbonData.WorkspaceTabs)
                {
                    if (tab.TabId == DestinationTabID)
                    {
                        foreach (WSRibbonPanelSourceReference panel in tab.Panels)
                        {
                            if (panel.PanelId == BrironoPanelID)
                            {
                                return !panel.Show;
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
