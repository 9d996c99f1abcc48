/*
 * Drives the modal dialog in which the user chooses how optimization results are saved as
 * surfaces, feature lines and points. The plain classes with lower-case fields are the JSON shape
 * exchanged with the web page. Before showing, and when the page asks through "getResultOptions",
 * OnGetResultOptions reads styles, groups and names from the active drawing, builds default
 * options and keeps them in ResultOptions. Finish stores the page's answer in UserResultOptions,
 * runs FinishCallback and closes with OK; Cancel clears the answer and closes. LogADP then records
 * how the answer differs from the defaults.
 */
#region Namespaces Directives
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Brirono.Data;
using Autodesk.Civil.Brirono.UI;
using Autodesk.Windows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
#endregion Namespaces Directives

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// A list of choices plus the index of the chosen one, as sent to the page and read back from
    /// it.
    /// </summary>
    public class ComboBoxItems
    {
        public string[] items;
        public int selectedIndex;

        public string SelectedItem
        {
            get
            {
                // Any index outside the array, e.g. -1 for no selection, gives an empty string
                // instead of throwing.
                if (selectedIndex < 0 || selectedIndex >= items.Length)
                {
                    return string.Empty;
                }
                return items[selectedIndex];
            }
        }
    }

    /// <summary>
    /// count is the number of results of this kind on offer; save and saveTo say whether they are
    /// written and whether to a new or an existing target.
    /// </summary>
    public class BaseOptions
    {
        public int count;
        public bool save;
        public SaveTo saveTo;
    }

    public class SurfaceOptions: BaseOptions
    {
        public string newSurfaceName;
        public ComboBoxItems surfaces;
        public ComboBoxItems surfaceStyles;
        /// <summary>
        /// Every existing surface name, used to make newSurfaceName unique.
        /// </summary>
        public string[] allSurfaces;
    }

    public class FeatureLineOptions : BaseOptions
    {
        public string siteName;
        public string newNamePrefix;
        public ComboBoxItems namePrefixes;
        public ComboBoxItems featureLineStyles;
        public string[] allNamePrefixes;
        /// <summary>
        /// grade and length are read back from the user's answer and logged by LogADP.
        /// </summary>
        public double grade;
        public double length;
    }

    public class PointOptions : BaseOptions
    {
        /// <summary>
        /// When false with save set, points are saved without a group and logged as "Standalone".
        /// </summary>
        public bool saveToPointGroup;
        public string newPointGroupName;
        public ComboBoxItems pointGroups;
        public ComboBoxItems pointStyles;
        public string[] allPointGroups;
    }

    public class ResultOptionsUIState
    {
        public bool showProgressRing;
    }

    public class ResultOptions
    {
        public SurfaceOptions surface;
        public FeatureLineOptions featureLine;
        public PointOptions point;
        public ResultOptionsUIState state;
    }

    public class WindowSize
    {
        public double width;
        public double height;
    }

    /// <summary>
    /// A single modal instance made by Create; OnFinish and OnCancel end the dialog with OK or
    /// Cancel.
    /// </summary>
    public class ResultOptionsUI : FormUI
    {
        public delegate void OnFinishCallback();

        private static ResultOptionsUI instance = null;
        private bool _disposed = false;

        public static void Create()
        {
            if (ResultOptionsUI.instance == null)
            {
                ResultOptionsUI.instance = new ResultOptionsUI();
            }
        }

        public static ResultOptionsUI Instance()
        {
            return ResultOptionsUI.instance;
        }

        public static void Destroy()
        {
            ResultOptionsUI.instance = null;
        }

        public ResultOptionsUI() : base("result_options", new System.Drawing.Size(550, 360))
        {
            this.Initialize();
            this.Title = Strings.TITLE_SAVE_OPTIMIZATION_RESULT;
        }

        private void Initialize()
        {
            // Callbacks return a value to the page and events do not; each registration is matched
            // in Uninitialize, which Dispose calls.
            WebInterop.RegisterCallback("getResultOptions", OnGetResultOptions);
            WebInterop.RegisterCallback("getFeatureOverlap", OnGetFeatureOverlap);
            WebInterop.RegisterEvent("cancel", OnCancel);
            WebInterop.RegisterEvent("finish", OnFinish);
            WebInterop.RegisterEvent("showStyleSelector", OnShowStyleSelector);
        }

        private void Uninitialize()
        {
            WebInterop.UnregisterCallback("getResultOptions", OnGetResultOptions);
            WebInterop.UnregisterCallback("getFeatureOverlap", OnGetFeatureOverlap);
            WebInterop.UnregisterEvent("cancel", OnCancel);
            WebInterop.UnregisterEvent("finish", OnFinish);
            WebInterop.UnregisterEvent("showStyleSelector", OnShowStyleSelector);
        }

        /// <summary>
        /// Defaults last sent to the page, which LogADP compares with UserResultOptions.
        /// </summary>
        public ResultOptions ResultOptions { get; set; }

        /// <summary>
        /// The page's answer on Finish, or null after Cancel.
        /// </summary>
        public ResultOptions UserResultOptions { get; set; }

        public int FeatureLineCount { get; set; }

        public int PointCount { get; set; }

        public GfFeatureLineOverlapChecker OutputPrechecker { get; set; }

        protected override void PreShowUi()
        {
            // Passes "refreshResultOptions" as the payload so that OnGetResultOptions answers even
            // though the form is not visible yet.
            WebInterop.EmitJavaScriptEvent("refreshResultOptions", OnGetResultOptions(ViewName, "refreshResultOptions"));
        }

        public OnFinishCallback FinishCallback
        {
            get;
            set;
        }

        protected override void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            if (disposing)
            {
                Uninitialize();
                //if called when this instance is being used, free it.
                if (this == ResultOptionsUI.instance)
                {
                    Destroy();
                }
            }

            this._disposed = true;
            base.Dispose(disposing); //Calls Dispose method of FormUI class
        }

        /// <summary>
        /// Appends (1), (2), ... until the name is unused, comparing without case: with existing
        /// "Surface" and "surface(1)" and the reference "Surface", the result is "Surface(2)".
        /// </summary>
        private static string GetDefaultName(string[] allNames, string defaultNameReference)
        {
            var allNamesSet = new SortedSet<string>(allNames, StringComparer.CurrentCultureIgnoreCase);
            var defaultName = defaultNameReference;
            int cnt = 0;
            while(allNamesSet.Contains(defaultName))
            {
                defaultName = $"{defaultNameReference}({++cnt})";
            }
            return defaultName;
        }

        private object OnGetResultOptions(string viewName, JToken jsonPayload)
        {
            // Requests for other views are ignored, and so are requests while hidden, except the
            // refresh sent by PreShowUi.
            if (viewName != ViewName || (!Visible && jsonPayload.ToString() != "refreshResultOptions"))
            {
                return null;
            }
            var db = Application.DocumentManager.MdiActiveDocument.Database;
            // All the lookups share one transaction on the active drawing's database.
            using (SafeTransaction tr = SafeTransaction.GetTransaction(db, useTransaction: true))
            {
                _ = CivilApplication.ActiveDocument;
                var settings = new FeatureOptions(db, tr.Trans);
                SaveTo surfaceSaveTo;
                ComboBoxItems surfaceOpts;
                ComboBoxItems surfaceStyleOpts;
                string[] allSurfaces;
                settings.GetOptions(FeatureOptions.FeatureType.Surface, out surfaceSaveTo, out surfaceOpts, out surfaceStyleOpts, out allSurfaces);
                SaveTo pointSaveTo;
                ComboBoxItems pointOpts;
                ComboBoxItems pointStyleOpts;
                string[] allPointGroups;
                settings.GetOptions(FeatureOptions.FeatureType.Point, out pointSaveTo, out pointOpts, out pointStyleOpts, out allPointGroups);
                SaveTo flSaveTo;
                ComboBoxItems flOpts;
                ComboBoxItems flStyleOpts;
                string[] allFlPrefixes;
                settings.GetFeatureLineOptionsWithNamePrefix(out flSaveTo, out flOpts, out flStyleOpts, out allFlPrefixes);
                // Only the selected site is taken from this call; its other outputs are discarded.
                settings.GetOptions(FeatureOptions.FeatureType.FeatureLine, out _, out ComboBoxItems sites, out _, out _);

                // Surface saving is on by default with one result, while feature lines and points
                // are switched on only when there is at least one to save.
                var ro = new ResultOptions
                {
                    surface = new SurfaceOptions
                    {
                        count = 1,
                        save = true,
                        saveTo = surfaceSaveTo,
                        newSurfaceName = GetDefaultName(allSurfaces, Strings.NEW_SURFACE_NAME),
                        surfaces = surfaceOpts,
                        surfaceStyles = surfaceStyleOpts,
                        allSurfaces = allSurfaces
                    },
                    featureLine = new FeatureLineOptions
                    {
                        count = FeatureLineCount,
                        save = FeatureLineCount > 0,
                        saveTo = flSaveTo,
                        siteName = sites.SelectedItem,
                        newNamePrefix = GetDefaultName(allFlPrefixes, settings.getDefaultFeatureLineNamePrefix()),
                        namePrefixes = flOpts,
                        featureLineStyles = flStyleOpts,
                        allNamePrefixes = allFlPrefixes
                    },
                    point = new PointOptions
                    {
                        count = PointCount,
                        save = PointCount > 0,
                        saveTo = pointSaveTo,
                        saveToPointGroup = true,
                        newPointGroupName = GetDefaultName(allPointGroups, Strings.NEW_POINT_GROUP_NAME),
                        pointGroups = pointOpts,
                        pointStyles = pointStyleOpts,
                        allPointGroups = allPointGroups
                    },
                    state = new ResultOptionsUIState
                    {
                        showProgressRing = false
                    }
                };
                // Kept for LogADP, so it holds the most recent defaults sent to the page.
                ResultOptions = ro;
                return ro;
            }
        }

        public void OnCancel(string viewName, JToken token)
        {
            if (viewName == ViewName)
            {
                UserResultOptions = null;
                EndDialog(DialogResult.Cancel);
            }
        }

        public void OnFinish(string viewName, JToken jsonPayload)
        {
            if (viewName == ViewName)
            {
                // FinishCallback runs before EndDialog, so it sees UserResultOptions while the
                // dialog is still open.
                UserResultOptions = jsonPayload.ToObject<ResultOptions>();
                FinishCallback();
                EndDialog(DialogResult.OK);
            }
        }

        /// <summary>
        /// Not filtered by view name. The selector is owned by this window, and its result is read
        /// once ShowUi returns; the edited list is sent back only on OK.
        /// </summary>
        public void OnShowStyleSelector(string viewName, JToken jsonPayload)
        {
            StyleSelectorUI.Create();
            StyleSelectorUI.Instance().StyleList = jsonPayload.ToObject<StyleListItems>();
            StyleSelectorUI.Instance().Owner = this.WindowHandle;
            StyleSelectorUI.Instance().ShowUi();
            if (StyleSelectorUI.Instance().DialogResult == DialogResult.OK)
            {
                StyleListItems ret = StyleSelectorUI.Instance().StyleList;
                WebInterop.EmitJavaScriptEvent("updateGradingElementStyle", ret);
            }
        }

        /// <summary>
        /// Example: save with a group and SaveTo.New gives "New", and with any other target
        /// "Update"; save without a group gives "Standalone"; no save gives "No".
        /// </summary>
        private static string GetOp(bool save, bool saveToGroup, SaveTo saveTo)
        {
            string op = "No";
            if (save)
                if (saveToGroup)
                    op = (saveTo == SaveTo.New) ? "New" : "Update";
                else
                    op = "Standalone";
            return op;
        }

        /// <summary>
        /// Joins the default and user operations with an underscore only when they differ: "No" and
        /// "New" give "No_New", while "New" and "New" give "New".
        /// </summary>
        private static string GetOps(
            bool save1, bool saveToGroup1, SaveTo saveTo1,
            bool save2, bool saveToGroup2, SaveTo saveTo2)
        {
            var op1 = GetOp(save1, saveToGroup1, saveTo1);
            var op2 = GetOp(save2, saveToGroup2, saveTo2);
            if (op1 != op2)
                return op1 + "_" + op2;
            return op1;
        }

        internal void LogADP()
        {
            Autodesk.Civil.Internal.AdpWaypoint w = new("CIV3D.GFResultOptionsUI");
            if (this.UserResultOptions != null && this.ResultOptions != null)
            {
                // Surfaces and feature lines always pass true for the group flag, so their
                // operation is never "Standalone".
                string SurfaceOption = GetOps(
                    this.ResultOptions.surface.save, true, this.ResultOptions.surface.saveTo,
                    this.UserResultOptions.surface.save, true, this.UserResultOptions.surface.saveTo
                    );
                string FeaturelineOption = GetOps(
                    this.ResultOptions.featureLine.save, true, this.ResultOptions.featureLine.saveTo,
                    this.UserResultOptions.featureLine.save, true, this.UserResultOptions.featureLine.saveTo
                    );
                string PointOption = GetOps(
                    this.ResultOptions.point.save, this.ResultOptions.point.saveToPointGroup, this.ResultOptions.point.saveTo,
                    this.UserResultOptions.point.save, this.UserResultOptions.point.saveToPointGroup, this.UserResultOptions.point.saveTo
                    );
                w.addAttribute("SurfaceOp", SurfaceOption, false);
                w.addAttribute("FeatureLineOp", FeaturelineOption, false);
                w.addAttribute("WeedGrade", this.UserResultOptions.featureLine.grade.ToString(), false);
                w.addAttribute("WeedLength", this.UserResultOptions.featureLine.length.ToString(), false);
                w.addAttribute("PointOp", PointOption, false);
            }
            // CloseBy is recorded in every case, the other attributes only when both the defaults
            // and the answer exist.
            w.addAttribute("CloseBy", this.UserResultOptions != null ? "Finish" : "Cancel", false);
            w.reached();
        }

        /// <summary>
        /// Returns false when there is no precheck object or no site name; otherwise it returns the
        /// checker's answer for that site.
        /// </summary>
        private object OnGetFeatureOverlap(string viewName, JToken message)
        {
            FeatureOverlapActionPayload payload = message.ToObject<FeatureOverlapActionPayload>();
            if (this.OutputPrechecker != null && payload.siteName != null)
            {
                return this.OutputPrechecker.OverlapWithExistingSite(payload.siteName);
            }
            return false;
        }
    }
}
