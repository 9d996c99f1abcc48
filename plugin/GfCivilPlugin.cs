/*
 * Loads the grading plugin into the AutoCAD/Civil host and prepares the data that its feature and
 * point tools use. Initialize upgrades stored data in the active drawing and in each later-created
 * drawing, then registers a schema folder, palettes, grip overrules, context menus and the ribbon.
 * It also hooks QuitWillStart so that TerminatePlugin can undo those registrations, using the same
 * overrule and menu instances kept in fields. FeatureOptions reads, prunes and writes the
 * per-drawing remembered choices (last feature, feature list, last style) through GfModelData
 * inside a caller's transaction, to fill combo boxes. FeaturePointsProcessor splits a feature's
 * point list into PI points and elevation points, with optional weeding.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Brirono;
using Autodesk.Civil.Brirono.Data;
using Autodesk.Civil.Brirono.UI;
using Autodesk.Civil.Settings;
using NLog;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// The class implements IExtensionApplication and perform Grading Optimization plugin initialization and termination.
    /// </summary>
    public class GfCivilPlugin : IExtensionApplication
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static string s_version;
        public static string GetVersion()
        {
            // The version is read once, from the ProductVersion of the assembly's file on disk,
            // and later calls return the cached string.
            if (s_version == null)
            {
                s_version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            }
            return s_version;
        }
        
        /// <summary>
        /// Kept as fields so that the same instances given to AddOverrule at load can be given to
        /// RemoveOverrule in TerminatePlugin.
        /// </summary>
        private readonly RevealGripOverrule revealGripOverrule = new RevealGripOverrule();
        private readonly RetainingWallGripOverrule retainingWallGripOverrule = new RetainingWallGripOverrule();
        private readonly CurbGripOverrule curbGripOverrule = new CurbGripOverrule();
        private readonly PathwayGripOverrule pathwayGripOverrule = new PathwayGripOverrule();
        /// <summary>
        /// Records the exact menu instance registered for each class, so teardown removes the same
        /// objects that were added.
        /// </summary>
        private readonly Dictionary<RXClass, RevealContextMenu> revealContextMenus = new Dictionary<RXClass, RevealContextMenu>();
        private readonly Dictionary<RXClass, RemoveObjectContextMenu> removeContextMenus = new Dictionary<RXClass, RemoveObjectContextMenu>();
        

        /// <summary>
        /// Initialize Grading Optimization
        /// </summary>
        public void Initialize()
        {
            // Set the culture used by resources
            Strings.Culture = Thread.CurrentThread.CurrentUICulture;
            // MdiActiveDocument can be null when no drawing is open; in that case the load message
            // and the upgrade of an active document are both skipped.
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                Logger.Info("Loading Grading Optimization plugin");
                doc.Editor.WriteMessage(Strings.LOADING_BRIRONO_PLUGIN + "\n");
            }
            // Subscribing here means that every drawing created or opened after load also goes
            // through UpgradeDocument.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated +=
                new DocumentCollectionEventHandler(DocumentCreated);

            // upgrade existing Brirono data for the active document, if there is one
            if (doc != null)
            {
                UpgradeDocument(doc);
            }

            // Register other Brirono schema if exists
            var path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "schemas");
            // The schemas folder next to the plugin assembly is optional, and registration happens
            // only when it exists.
            if (Directory.Exists(path))
            {
                Logger.Debug("Register schema path at {0}", path);
                Space.RegisterSchemaPath(path);
            }
            
            // Register Object Browser 
            ObjectBrowser.Create();
            
            PropertyPalette.Create();
            
            // Register the Help Center UI
            HelpCenterUI.Create();

            // Add GO grip overrule
            foreach (RXClass rxclass in GradingElementTool.GetAppliedClasses(ToolType.BuildingPad))
            {
                // The true argument appends this overrule after any overrules already registered
                // for the class.
                Overrule.AddOverrule(rxclass, revealGripOverrule, true);

                // Only building-pad classes get a reveal context menu as well as the grip
                // overrule.
                RevealContextMenu revealContextMenu = new RevealContextMenu();
                Autodesk.AutoCAD.ApplicationServices.Application.AddObjectContextMenuExtension(rxclass, revealContextMenu);
                // Dictionary.Add throws ArgumentException if GetAppliedClasses yields the same
                // class twice for building pads.
                revealContextMenus.Add(rxclass, revealContextMenu);
            }
            
            foreach (RXClass rxclass in GradingElementTool.GetAppliedClasses(ToolType.RetainingWall))
            {
                Overrule.AddOverrule(rxclass, retainingWallGripOverrule, true);
            }
            foreach (RXClass rxclass in GradingElementTool.GetAppliedClasses(ToolType.Curb))
            {
                Overrule.AddOverrule(rxclass, curbGripOverrule, true);
            }
            foreach (RXClass rxclass in GradingElementTool.GetAppliedClasses(ToolType.Pathway))
            {
                Overrule.AddOverrule(rxclass, pathwayGripOverrule, true);
            }

            // Always add for check of related go object
            RemoveObjectContextMenu removeObjectContextMenu = new RemoveObjectContextMenu();
            // Attaching the menu to the Entity base class makes it apply to any selected entity,
            // not only to grading classes.
            RXClass entityClass = RXObject.GetClass(typeof(Entity));
            Autodesk.AutoCAD.ApplicationServices.Application.AddObjectContextMenuExtension(entityClass, removeObjectContextMenu);
            removeContextMenus.Add(entityClass, removeObjectContextMenu);

            GfRibbon.Initialize();

            // Teardown runs from this QuitWillStart handler. Terminate itself has an empty body.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.QuitWillStart += new EventHandler(TerminatePlugin);

            Logger.Info("Grading Optimization Plugin loaded successfully.");
        }

        /// <summary>
        /// Terminate Grading Optimization
        /// </summary>
        private void TerminatePlugin(object sender, EventArgs e)
        {
            // Undoes the Initialize registrations. Overrules are removed by calling
            // GetAppliedClasses again, so each RemoveOverrule matches an AddOverrule only if that
            // call returns the same classes it returned at load.
            Logger.Info("Terminating Grading Optimization plugin.");
            foreach (KeyValuePair<RXClass, RemoveObjectContextMenu> removeObjectContextMenu in removeContextMenus)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.RemoveObjectContextMenuExtension(removeObjectContextMenu.Key, removeObjectContextMenu.Value);
            }
            
            // Remove GF grip overrule
            foreach (RXClass rxclass in GradingElementTool.GetAppliedClasses(ToolType.BuildingPad))
            {
                Overrule.RemoveOverrule(rxclass, revealGripOverrule);
            }
            foreach (RXClass rxclass in GradingElementTool.GetAppliedClasses(ToolType.RetainingWall))
            {
                Overrule.RemoveOverrule(rxclass, retainingWallGripOverrule);
            }
            foreach (RXClass rxclass in GradingElementTool.GetAppliedClasses(ToolType.Curb))
            {
                Overrule.RemoveOverrule(rxclass, curbGripOverrule);
            }
            foreach (RXClass rxclass in GradingElementTool.GetAppliedClasses(ToolType.Pathway))
            {
                Overrule.RemoveOverrule(rxclass, pathwayGripOverrule);
            }
            foreach (KeyValuePair<RXClass, RevealContextMenu> revealContextMenu in revealContextMenus)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.RemoveObjectContextMenuExtension(revealContextMenu.Key, revealContextMenu.Value);
            }

            GfRibbon.Uninitialize();

            // The null-conditional calls skip any UI singleton whose Instance() returns null, so a
            // palette that was never created is not touched.
            PropertyPalette.Instance()?.Dispose();
            ObjectBrowser.Instance()?.Dispose();
            ResultOptionsUI.Instance()?.Dispose();
            HelpCenterUI.Instance()?.Dispose();
            
            // A new delegate instance still unsubscribes, because delegate equality compares the
            // target and the method, and DocumentCreated is static.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated -=
                new DocumentCollectionEventHandler(DocumentCreated);
            // The handler removes itself so that a second QuitWillStart cannot run the teardown
            // twice.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.QuitWillStart -= new EventHandler(TerminatePlugin);

            // Terminate the BrironoController
            BrironoController.Exit();

        }

        /// <summary>
        /// Terminate Grading Optimization
        /// </summary>
        public void Terminate()
        {
        }

        /// <summary>
        /// Null guards on the arguments and on the document keep UpgradeDocument from receiving a
        /// null document.
        /// </summary>
        private static void DocumentCreated(object sender, DocumentCollectionEventArgs e)
        {
            if (e != null && e.Document != null)
            {
                UpgradeDocument(e.Document);
            }
        }

        /// <summary>
        /// Shared by the load path for the active document and by the DocumentCreated handler for
        /// each later drawing. The status returned by GfElementPropertySetDef.UpgradeData decides
        /// which modal message box, if any, is shown.
        /// </summary>
        private static void UpgradeDocument(Document doc)
        {
            // NoUpgradeNeede and any unlisted status are silent. Incompatible or failed upgrades flag
            // the document before the user is told.
            switch (GfElementPropertySetDef.UpgradeData(doc))
            {
                case UpgradeStatus.NoUpgradeNeede:
                default:
                    break;
                case UpgradeStatus.CompatibleNewVersion:
                    MessageBox.Show(Strings.COMPATIBLE_NEW_VERSION, Strings.GRADING_OPTIMIZATION_MESSAGE_TITLE);
                    break;
                case UpgradeStatus.IncompatibleVersion:
                    doc.SetIsIncompatibleGoVersion(true);
                    MessageBox.Show(Strings.INCOMPATIBLE_VERSION, Strings.GRADING_OPTIMIZATION_MESSAGE_TITLE);
                    break;
                case UpgradeStatus.UpgradeFailure:
                    doc.SetIsIncompatibleGoVersion(true);
                    MessageBox.Show(Strings.FAILED_TO_UPGRADE_DATA, Strings.GRADING_OPTIMIZATION_MESSAGE_TITLE);
                    break;
            }
        }
    }

    /// <summary>
    /// Holds a database, a transaction and the Civil document that is active at construction time.
    /// Every read and write of model properties goes through that transaction, so changes last only
    /// if the caller commits it.
    /// </summary>
    class FeatureOptions
    {
        public enum FeatureType
        {
            Surface,
            FeatureLine,
            Point
        }

        public FeatureOptions(Database db, Transaction t)
        {
            this.db = db;
            this.t = t;
            this.civilDoc = CivilApplication.ActiveDocument;
        }

        /// <summary>
        /// The index is substituted as argument 0 of the NEW_FEATURE_LINE_PREFIX_NAME resource
        /// format string.
        /// </summary>
        public static string GetFeatureLineNamePrefix(int index)
        {
            return string.Format(Strings.NEW_FEATURE_LINE_PREFIX_NAME, index);
        }

        /// <summary>
        /// The stored counter is only read here, never incremented. When it is absent, index 1 is
        /// used.
        /// </summary>
        public string getDefaultFeatureLineNamePrefix()
        {
            int index = 1, value;
            if (GfModelData.GetModelProperty(db, t, GfModelData.GO_NAME_PREFIX_COUNTER, out value))
            {
                index = value;
            }
            return GetFeatureLineNamePrefix(index);
        }

        /// <summary>
        /// Fills the name-prefix and style combo boxes for feature lines. A stored prefix survives
        /// only if some siteless feature line's name starts with it. The stored list and
        /// last-prefix properties are pruned to match, and saveTo becomes UpdateExisting only when
        /// at least one prefix survives.
        /// </summary>
        public void GetFeatureLineOptionsWithNamePrefix(out SaveTo saveTo, out ComboBoxItems namePrefixes, out ComboBoxItems styleList, out string[] allNamePrefixes)
        {
            string nPListProp = GfModelData.GO_NAME_PREFIX_LIST, lastNPProp = GfModelData.LAST_GO_NAME_PREFIX, lastStyleProp = GfModelData.LAST_FL_STYLE_ID;
            FeatureLineStyleCollection styleIds = civilDoc.Styles.FeatureLineStyles;
            ObjectId defaultStyleId = civilDoc.Settings.GetSettings<SettingsGrading>().Styles.FeatureLineStyleId.Value;

            saveTo = SaveTo.New;
            namePrefixes = new ComboBoxItems { items = new string[0], selectedIndex = -1 };
            List<string> nameList;
            List<string> fixedNameList = new List<string>();
            string lastNamePrefix;
            // Both the last prefix and the prefix list must be stored; if either is missing, the
            // prefix combo stays empty with selectedIndex -1.
            if (GfModelData.GetModelProperty<string>(db, t, lastNPProp, out lastNamePrefix) &&
                GfModelData.GetModelProperty(db, t, nPListProp, out nameList))
            {
                ObjectIdCollection existFL = civilDoc.GetSitelessFeatureLineIds();
                string[] existNames = GetNames(existFL);
                // Example: stored prefixes [A, B] and existing names [A1, C2] leave fixedNameList
                // [A], so B is dropped from the stored list.
                foreach (string name in nameList)
                {
                    foreach (string existName in existNames)
                    {
                        if (existName.StartsWith(name))
                        {
                            fixedNameList.Add(name);
                            break;
                        }
                    }
                }

                // The list is written back only when pruning changed it, and an emptied list
                // removes the property instead of storing an empty list.
                if (fixedNameList.Count != nameList.Count)
                {
                    if (fixedNameList.Count > 0)
                    {
                        GfModelData.SetModelProperty(db, t, nPListProp, fixedNameList);
                    }
                    else
                    {
                        GfModelData.RemoveModelProperty(db, t, nPListProp);
                    }
                }

                if (fixedNameList.Count > 0)
                {
                    saveTo = SaveTo.UpdateExisting;
                    namePrefixes.items = fixedNameList.ToArray();
                    // If the remembered prefix no longer survives, its property is removed and the
                    // first prefix is selected instead.
                    int index = fixedNameList.IndexOf(lastNamePrefix);
                    if (index == -1)
                    {
                        GfModelData.RemoveModelProperty(db, t, lastNPProp);
                    }
                    namePrefixes.selectedIndex = index == -1 ? 0 : index;
                }
                else
                {
                    // With no surviving prefixes, the last-prefix property is removed too and
                    // saveTo stays New.
                    GfModelData.RemoveModelProperty(db, t, lastNPProp);
                }
            }
            // This is empty whenever either stored property was missing or every prefix was
            // pruned.
            allNamePrefixes = fixedNameList.ToArray();

            styleList = new ComboBoxItems { items = GetNames(styleIds), selectedIndex = 0};
            ObjectId lastStyleId;
            // When no last style is stored, the grading settings' default feature line style is
            // looked up instead.
            if (!GfModelData.GetModelProperty(db, t, lastStyleProp, out lastStyleId))
            {
                lastStyleId = defaultStyleId;
            }
            int styleIndex = GetIndex(styleIds, lastStyleId);
            // A stored style that is no longer in the collection is removed from the model, and
            // index 0 is selected.
            if (styleIndex == -1)
            {
                GfModelData.RemoveModelProperty(db, t, lastStyleProp);
            }
            styleList.selectedIndex = styleIndex == -1 ? 0 : styleIndex;
        }

        /// <summary>
        /// The same remember-and-prune pattern as the name-prefix version, but keyed by ObjectId.
        /// Stored feature ids that have been erased are dropped, and the property keys and style
        /// collection are chosen by type through GetFeatureParamaters.
        /// </summary>
        public void GetOptions(FeatureType type, out SaveTo saveTo, out ComboBoxItems featureList, out ComboBoxItems styleList, out string[] allFeatures)
        {
            string featureListProp, lastFeatureProp, lastStyleProp;
            StyleCollectionBase styleIds;
            ObjectId defaultStyleId;
            GetFeatureParamaters(type, out featureListProp, out lastFeatureProp, out lastStyleProp, out styleIds, out defaultStyleId);
            
            saveTo = SaveTo.New;
            featureList = new ComboBoxItems { items = new string[0], selectedIndex = -1 };
            ObjectIdCollection featureIds;
            ObjectId lastFeatureId;
            if (GfModelData.GetModelProperty(db, t, lastFeatureProp, out lastFeatureId) &&
                GfModelData.GetModelProperty(db, t, featureListProp, out featureIds))
            {
                ObjectIdCollection fixedfeatureIds = new ObjectIdCollection();
                foreach (ObjectId featureId in featureIds)
                {
                    // Erased ids are the only ones pruned; ids that are still live are kept in
                    // their stored order.
                    if (!featureId.IsErased)
                    {
                        fixedfeatureIds.Add(featureId);
                    }
                }
                if (fixedfeatureIds.Count != featureIds.Count)
                {
                    if (fixedfeatureIds.Count > 0)
                    {
                        GfModelData.SetModelProperty(db, t, featureListProp, fixedfeatureIds);
                    }
                    else
                    {
                        GfModelData.RemoveModelProperty(db, t, featureListProp);
                    }
                }

                if (fixedfeatureIds.Count > 0)
                {
                    saveTo = SaveTo.UpdateExisting;
                    featureList.items = GetNames(fixedfeatureIds);
                    // The selected index is the position of the last feature among the live ids.
                    // That position matches the names list only while GetNames drops no entry.
                    int index = fixedfeatureIds.IndexOf(lastFeatureId);
                    if (index == -1)
                    {
                        GfModelData.RemoveModelProperty(db, t, lastFeatureProp);
                    }
                    featureList.selectedIndex = index == -1 ? 0 : index;
                }
                else
                {
                    GfModelData.RemoveModelProperty(db, t, lastFeatureProp);
                }
            }

            styleList = new ComboBoxItems { items = GetNames(styleIds), selectedIndex = 0};
            ObjectId lastStyleId;
            if (!GfModelData.GetModelProperty(db, t, lastStyleProp, out lastStyleId))
            {
                lastStyleId = defaultStyleId;
            }
            int styleIndex = GetIndex(styleIds, lastStyleId);
            if (styleIndex == -1)
            {
                GfModelData.RemoveModelProperty(db, t, lastStyleProp);
            }
            styleList.selectedIndex = styleIndex == -1 ? 0 : styleIndex;

            // Lists the names of all surfaces, sites or point groups in the document, not just the
            // stored ones.
            allFeatures = GetAllNames(type);
        }

        /// <summary>
        /// Appends featureId to the stored list without checking for an existing entry, then writes
        /// the last feature, the list and the last style in that order. It returns false at the
        /// first failed write, and the writes made before it remain in the transaction.
        /// </summary>
        public bool SetOptions(FeatureType type, ObjectId featureId, string styleName)
        {
            bool done = false;
            string featureListProp, lastFeatureProp, lastStyleProp;
            StyleCollectionBase styleIds;
            ObjectId defaultStyleId;
            GetFeatureParamaters(type, out featureListProp, out lastFeatureProp, out lastStyleProp, out styleIds, out defaultStyleId);
            ObjectIdCollection allFeatures;
            if (!GfModelData.GetModelProperty(db, t, featureListProp, out allFeatures))
            {
                allFeatures = new ObjectIdCollection();
            }
            allFeatures.Add(featureId);
            if (GfModelData.SetModelProperty(db, t, lastFeatureProp, featureId))
            {
                if (GfModelData.SetModelProperty(db, t, featureListProp, allFeatures))
                {
                    // The style name is turned into an id by GetIdByName, so an unmatched name
                    // stores ObjectId.Null.
                    if (GfModelData.SetModelProperty(db, t, lastStyleProp, GetIdByName(t, styleName, styleIds)))
                    {
                        done = true;
                    }
                }
            }
            return done;
        }

        /// <summary>
        /// Maps each feature type to its three model property keys, its style collection and the
        /// default style from the matching Civil settings. An unknown type yields null keys and
        /// ObjectId.Null.
        /// </summary>
        void GetFeatureParamaters(FeatureType type, out string featureListProp, out string lastFeatureProp, out string lastStyleProp, out StyleCollectionBase styleIds, out ObjectId defaultStyleId)
        {
            switch (type)
            {
                case FeatureType.Surface:
                    featureListProp = GfModelData.PROPOSED_GROUND_IDS;
                    lastFeatureProp = GfModelData.PROPOSED_GROUND_ID;
                    lastStyleProp = GfModelData.LAST_PG_STYLE_ID;
                    styleIds = civilDoc.Styles.SurfaceStyles;
                    defaultStyleId = civilDoc.Settings.GetSettings<SettingsSurface>().Styles.SurfaceStyleId.Value;
                    break;
                case FeatureType.FeatureLine:
                    featureListProp = GfModelData.GO_SITE_IDS;
                    lastFeatureProp = GfModelData.LAST_GO_SITE_ID;
                    lastStyleProp = GfModelData.LAST_FL_STYLE_ID;
                    styleIds = civilDoc.Styles.FeatureLineStyles;
                    defaultStyleId = civilDoc.Settings.GetSettings<SettingsGrading>().Styles.FeatureLineStyleId.Value;
                    break;
                case FeatureType.Point:
                    featureListProp = GfModelData.GO_POINT_GROUP_IDS;
                    lastFeatureProp = GfModelData.LAST_GO_POINT_GROUP_ID;
                    lastStyleProp = GfModelData.LAST_POINT_STYLE_ID;
                    styleIds = civilDoc.Styles.PointStyles;
                    defaultStyleId = civilDoc.Settings.GetSettings<SettingsPoint>().Styles.PointStyleId.Value;
                    break;
                default:
                    featureListProp = null;
                    lastFeatureProp = null;
                    lastStyleProp = null;
                    styleIds = null;
                    defaultStyleId = ObjectId.Null;
                    break;
            }
        }

        /// <summary>
        /// A linear search that returns the zero-based position of the first equal id, or -1.
        /// Example: for [a, b, c] and c it returns 2.
        /// </summary>
        public static int GetIndex(IEnumerable<ObjectId> ids, ObjectId id)
        {
            int index = 0;
            foreach (ObjectId curId in ids)
            {
                if (curId == id)
                {
                    return index;
                }
                index++;
            }
            return -1;
        }

        string[] GetAllNames(FeatureType type)
        {
            switch (type)
            {
                case FeatureType.Surface:
                    return GetNames(civilDoc.GetSurfaceIds());
                case FeatureType.FeatureLine:
                    return GetNames(civilDoc.GetSiteIds());
                case FeatureType.Point:
                    return GetNames(civilDoc.PointGroups);
                default:
                    return new string[0];
            }
        }

        /// <summary>
        /// Each element is cast to ObjectId by the foreach, so a non-ObjectId element throws
        /// InvalidCastException. Ids whose name comes back empty are skipped, so the result can be
        /// shorter than the input.
        /// </summary>
        public string[] GetNames(IEnumerable ids)
        {
            List<string> names = new List<string>();
            foreach (ObjectId extId in ids)
            {
                string name = GfModelData.GetCivilObjectName(t, extId);
                if (name.Length != 0)
                {
                    names.Add(name);
                }
            }
            return names.ToArray();
        }

        /// <summary>
        /// Returns the first id whose Civil object name equals name exactly (ordinal,
        /// case-sensitive), or ObjectId.Null when none matches.
        /// </summary>
        public static ObjectId GetIdByName(Transaction t, string name, IEnumerable ids)
        {
            ObjectId id = ObjectId.Null;
            foreach (ObjectId curId in ids)
            {
                if (GfModelData.GetCivilObjectName(t, curId).Equals(name))
                {
                    id = curId;
                    break;
                }
            }
            return id;
        }

        readonly Database db;
        readonly Autodesk.Civil.ApplicationServices.CivilDocument civilDoc;
        readonly Transaction t;
    }
    
    /// <summary>
    /// This class holds the grade and length thresholds used to weed feature points
    /// </summary>
    public class FeatureWeedData
    {
        /// <summary>
        /// In FeaturePointsProcessor, a zero or negative value turns off that value's test, and
        /// weeding is off altogether when both are non-positive.
        /// </summary>
        public FeatureWeedData(double grade, double length)
        {
            Grade = grade;
            Length = length;
        }

        public double Grade { get; set; }
        public double Length { get; set; }
    }
    
    /// <summary>
    /// This class helps to handle the point division process
    /// </summary>
    public class FeaturePointsProcessor
    {
        public FeaturePointsProcessor(Point3dCollection sourcePoints, IntegerCollection flags, FeatureWeedData weedData)
        {
            this.sourcePoints = sourcePoints;
            this.flags = flags;
            this.weedData = weedData;
            // Weeding needs weedData and at least one positive threshold. Without it, every
            // collinear point is kept as an elevation point.
            doWeeding = this.weedData != null && (this.weedData.Grade > 0 || this.weedData.Length > 0);
        }

        /// <summary>
        /// Both outputs are cleared first, so Divide can be rerun. The first and last source points
        /// always become PI points. An interior point becomes a PI when its flag bit 0 is set or
        /// when it is not on the line through its two neighbours. Runs of collinear points between
        /// PIs are passed to AddPoints.
        /// </summary>
        public void Divide()
        {
            piPoints.Clear();
            elPoints.Clear();
            int count = sourcePoints.Count;
            // With two or fewer points there is no interior point to classify, so the points are
            // copied as PIs.
            if (count <= 2)
            {
                // just copy the source to PIPoints and don't do any weeding
                foreach (Point3d p in sourcePoints)
                {
                    piPoints.Add(p);
                }
                return;
            }

            // firstly, copy the first point as the first PIPoint
            piPoints.Add(sourcePoints[0]);

            Point3dCollection collinearPoints = new Point3dCollection();
            // secondly, check if other points are PI points, which not collinear or special flag is set
            // if yes, then previous collinearPoints are processed to PI and EL points, with options of weeding
            // otherwise, collect the collinearPoints until find the new PI point
            // Notes: it is assumed the first and last points of Feature are PI points
            for (int i = 1; i < count - 1; i++)
            {
                Point3d p = sourcePoints[i];
                // Example: if point 1 is on the line through points 0 and 2, it is collected. If
                // point 2 then fails the test, AddPoints handles the span from PI 0 to point 2
                // with [point 1] collected.
                if (!IsPIFlag(i) && GradingGeometry.IsPointOnLine(sourcePoints[i-1], sourcePoints[i+1], p, GfGeTolerance.ElevationPoint))
                {
                    // collect all collinearPoints and skip this one
                    collinearPoints.Add(p);
                    continue;
                }

                // find a new PI point, then process feature from previous PI to this point
                AddPoints(piPoints[piPoints.Count - 1], p, collinearPoints, 0, collinearPoints.Count - 1);
                // Cleared so that the next span starts collecting from the PI just added.
                collinearPoints.Clear();
            }

            // Thirdly, process the last point
            AddPoints(piPoints[piPoints.Count - 1], sourcePoints[count-1], collinearPoints, 0, collinearPoints.Count-1);
        }

        bool IsPIFlag(int index)
        {
            // When flags is non-null, it must have at least as many entries as sourcePoints, or
            // the indexer goes out of range.
            return flags != null && ((flags[index] & 0x01) != 0);
        }

        /// <summary>
        /// Both properties return the live collections, so the next Divide call clears what a
        /// caller still holds.
        /// </summary>
        public Point3dCollection PIPoints { get { return piPoints; } }
        public Point3dCollection ElevationPoints { get { return elPoints; } }

        /// <summary>
        /// Recursive split. It finds the first point in the range that is off the chord from
        /// startPI to endPI, then processes the left range up to it (which appends it as a PI) and
        /// the right range after it. A range with startIndex greater than endIndex only appends
        /// endPI.
        /// </summary>
        void AddPoints(Point3d startPI, Point3d endPI, Point3dCollection inElPoints, int startIndex, int endIndex)
        {
            for (int i = startIndex; i <= endIndex; i++)
            {
                Point3d elPoint = inElPoints[i];
                if (!GradingGeometry.IsPointOnLine(startPI, endPI, elPoint, GfGeTolerance.ElevationPoint))
                {
                    AddPoints(startPI, elPoint, inElPoints, startIndex, i-1);
                    AddPoints(elPoint, endPI, inElPoints, i+1, endIndex);
                    return;
                }
            }

            // the elevation points are collinear to start and end PI points
            if (doWeeding)
            {
                // add the left points after to remove the collinear points based on weed grade (must check first) or weed length
                foreach (Point3d p in FilterElevationPoints(startPI, endPI, inElPoints, startIndex, endIndex))
                {
                    elPoints.Add(p);
                }
            }
            else
            {
                for (int i = startIndex; i <= endIndex; i++)
                {
                    elPoints.Add(inElPoints[i]);
                }
            }

            // endPI is appended after its elevation points, so both lists stay in source order.
            piPoints.Add(endPI);
        }

        /// <summary>
        /// Keeps only the points that weeding must retain, and measures from the last kept point,
        /// so dropped points widen the span checked next. Example: last (0,0,0), point (10,0,1),
        /// next (20,0,1) give slopes 0.1 and 0.0. With Grade 0.05 the point is kept.
        /// </summary>
        Point3dCollection FilterElevationPoints(Point3d startPI, Point3d endPI, Point3dCollection inElPoints, int startIndex, int endIndex)
        {
            Point3dCollection filteredPoints = new Point3dCollection();
            Point3d lastPoint = startPI;
            for (int i = startIndex; i <= endIndex; i++)
            {
                Point3d pPoint = inElPoints[i];
                Point3d nPoint = (i == endIndex) ? endPI : inElPoints[i + 1]; // next point of investigation

                bool saveIt = true; // cleared when the grade or length criteria require keeping this point
                if (saveIt && weedData.Grade > 0)
                {
                    Autodesk.AutoCAD.Geometry.Vector2d prevVector = new Autodesk.AutoCAD.Geometry.Vector2d(pPoint.X - lastPoint.X, pPoint.Y - lastPoint.Y);
                    Autodesk.AutoCAD.Geometry.Vector2d nvector = new Autodesk.AutoCAD.Geometry.Vector2d(nPoint.X - pPoint.X, nPoint.Y - pPoint.Y);
                    double prevLength = prevVector.Length;
                    double nLength = nvector.Length;
                    // A zero horizontal length on either side skips the grade test, which avoids
                    // dividing by zero.
                    if(prevLength > 0 && nLength > 0)
                    {
                        double prevSlope = (pPoint.Z - lastPoint.Z) / prevLength;
                        double nSlope = (nPoint.Z - pPoint.Z) / nLength;
                        if(Math.Abs(prevSlope - nSlope) > weedData.Grade)
                        {
                            saveIt = false;
                        }
                    }
                }

                if (saveIt && weedData.Length > 0)
                {
                    // This is the 3D distance from the last kept point to the next point. Example:
                    // (0,0,0) to (20,0,1) is about 20.02, so with Length 15 the point is kept.
                    if ((nPoint - lastPoint).Length > weedData.Length)
                    {
                        saveIt = false;
                    }
                }

                if (!saveIt)
                {
                    // save this pPoint and adjust the lastPoint to be this one
                    filteredPoints.Add(pPoint);
                    lastPoint = pPoint;
                }
            }
            return filteredPoints;
        }

        readonly Point3dCollection sourcePoints;
        readonly IntegerCollection flags;
        readonly Point3dCollection piPoints = new Point3dCollection();
        readonly Point3dCollection elPoints = new Point3dCollection();
        readonly FeatureWeedData weedData;
        readonly bool doWeeding;
    }
    
    /// <summary>
    /// A mutable holder with public fields and no behaviour. propertySetDatas starts null until
    /// assigned, and upgradeItems starts at zero.
    /// </summary>
    internal class GfToolElementsData
    {
        public ToolType toolType;
        public ObjectId pSetDefId;
        public int upgradeItems = 0;

        public Dictionary<ObjectId, Dictionary<string, object>> propertySetDatas;
    }
}
