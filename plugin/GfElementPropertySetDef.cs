/*
 * Defines, stores and upgrades the per-tool property set definitions that hold grading element
 * data in an AutoCAD drawing. UpgradeData reads the schema version stored in the drawing and
 * compares it with CURRENT_VERSION. For an older drawing it rebuilds each stored definition from a
 * fresh template through UpgradePropertySetDefinitions, then runs a chain of data fixes, each
 * gated on that originally stored version and each in its own transaction.
 * FillPropertySetDefinition builds the templates by reflecting over the matching tool class, and
 * CreatePropertySetDefinition uses the same builder for drawings that have no definition yet. The
 * definitions live in one custom dictionary under the named objects dictionary, keyed by
 * PropertySetDefinitionName.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.Civil.Brirono;
using Autodesk.Civil.Brirono.Data;
using Dictionary = Autodesk.Aec.DatabaseServices.Dictionary;
using DictionaryRecord = Autodesk.Aec.DatabaseServices.DictionaryRecord;
using DataType = Autodesk.Aec.PropertyData.DataType;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Holds only static members, so it keeps no instance state; what it shares lives in the static
    /// fields below and in the drawing's own dictionaries.
    /// </summary>
    public class GfElementPropertySetDef
    {
        /// <summary>
        /// Class-wide NLog logger: upgrade progress goes out at Debug, removals at Info or Warn,
        /// and caught exceptions at Error.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Key of the custom dictionary in the drawing's named objects dictionary; every definition
        /// lookup, creation and removal below goes through this one key.
        /// </summary>
        private static readonly string CUSTOM_PSET_DICT_NAME = "GFPROPERTYSETDEFS";

        // Schema Version
        static SemVersion BUILTIN_PSET_VERSION = new SemVersion(0, 0, 1, 0);
        /// <summary>
        /// These versions are compared with &lt;, &lt;= and &gt; in UpgradeData and
        /// UpgradePropertySetDefinitions, so each new step needs a value ordered above every
        /// existing one.
        /// </summary>
        static SemVersion CUSTOM_PSET_VERSION = new SemVersion(0, 0, 1, 1);
        static SemVersion ACTIVE_VISIBLE_VERSION = new SemVersion(0, 0, 1, 2);
        static SemVersion BETA_11_VERSION = new SemVersion(0, 0, 1, 3); // beta 11
        static SemVersion FIX_APPLIES_VERSION = new SemVersion(0, 0, 1, 4);
        static SemVersion ADD_NAME_VERSION = new SemVersion(0, 0, 1, 5);
        static SemVersion ADD_ZONE_DEPTH = new SemVersion(0, 0, 1, 6);
        static SemVersion TERRA_V98_MAJOR_PERFORMANCE_FIX = new SemVersion(0, 0, 1, 7);
        static SemVersion ADD_POND_VERSION = new SemVersion(0, 0, 1, 8);
        static SemVersion ADD_ALLOW_BOUNDARY_CHANGE_FOR_POND = new SemVersion(0, 0, 1, 9);
        static SemVersion ADD_SAFETY_BENCH_TOGGLE_FOR_POND = new SemVersion(0, 0, 1, 10);
        static SemVersion ADD_UNITS = new SemVersion(0, 0, 1, 11);
        static SemVersion ADD_BREAKLINE = new SemVersion(0, 0, 1, 12);
        static SemVersion TERRA_V106_MULTI_COMPONENT = new SemVersion(0, 0, 1, 13);
        static SemVersion BUILDING_PAD_REVEALS = new SemVersion(0, 0, 1, 14);
        static SemVersion BUILDING_PAD_REVEALS_MORE = new SemVersion(0, 0, 1, 15);
        static SemVersion NAME_EDIT = new SemVersion(0, 0, 1, 16);
        static SemVersion SET_DEFAULT_NAME = new SemVersion(0, 0, 1, 17);
        static SemVersion HIDE_NAME_EDIT = new SemVersion(0, 0, 1, 18);
        static SemVersion ADD_UNIT_TO_ZONE_MATERIAL_DEPTH = new SemVersion(0, 0, 1, 19);
        static SemVersion MOVE_TO_CUSTOM_PSET_DICT = new SemVersion(0, 0, 1, 20);
        static SemVersion ADD_EXCLUSION_ZONE = new SemVersion(0, 0, 1, 21);
        static SemVersion HIDE_ALL_PROPERTIES = new SemVersion(0, 0, 1, 22);
        static SemVersion REPLACE_SKIP_OBJECTIVES = new SemVersion(0, 0, 1, 23);
        static SemVersion ZONE_SLOPE_CONSTRAINTS = new SemVersion(0, 0, 1, 24);
        /// <summary>
        /// An alias rather than a new value: drawings at or below this point lose the whole custom
        /// dictionary in UpgradeData.
        /// </summary>
        static SemVersion VERSION_2022_0 = ZONE_SLOPE_CONSTRAINTS;

        static SemVersion TRITON_MESH_SUPPORT_IN_TERRA = new SemVersion(1, 0, 0, 0);
        static SemVersion TERRA_v14 = new SemVersion(1, 0, 0, 1);
        static SemVersion REMOVE_LEADING_TRAILING_WHITESPACE = new SemVersion(1, 0, 0, 2);
        static SemVersion UNIQUE_PRIORITY_FOR_ZONE = new SemVersion(1, 0, 0, 3);
        /// <summary>
        /// Entries whose last component is -1 sit at release points; RELEASE_1_1_4 shares its first
        /// three components with the steps just above it.
        /// </summary>
        static SemVersion RELEASE_1_1_4 = new SemVersion(1, 0, 0, -1);

        static SemVersion ADD_CURB_REVERSE = new SemVersion(1, 0, 1, 0);
        static SemVersion RELEASE_1_3_0 = new SemVersion(1, 0, 1, -1);

        static SemVersion GRADING_LIMIT_BREAKLINE_ON_ALWAYS = new SemVersion(1, 0, 2, 0);
        static SemVersion PROTOBUF_SECURITY_FIX = new SemVersion(1, 0, 2, 1);
        static SemVersion RELEASE_2_1_0 = new SemVersion(1, 0, 2, -1);

        static SemVersion ADD_PATHWAY = new SemVersion(1, 0, 3, 1);
        static SemVersion ADD_DRAIN_AWAY = new SemVersion(1, 0, 3, 2);
        static SemVersion REMOVE_PATHWAY_BREAKLINE = new SemVersion(1, 0, 3, 3);
        static SemVersion ADD_HIDE_DRAINAGE_ELEMENT = new SemVersion(1, 0, 3, 4);
        static SemVersion PATHWAY_PROFILE_OPTIMIZATION = new SemVersion(1, 0, 3, 5);
        static SemVersion RELEASE_2_2_0 = new SemVersion(1, 0, 3, -1);

        static SemVersion ADD_FEATURE_LINE_NAME_PREFIX = new SemVersion(2, 0, 0, 0);
        static SemVersion ADD_VOLUME_CONSTRAINT = new SemVersion(2, 0, 0, 1);
        static SemVersion RELEASE_3_1_0 = new SemVersion(2, 0, 0, -1);

        static SemVersion REMOVE_GRADING_OBJECT_FOR_INVALID_GEOMETRY = new SemVersion(2, 0, 1, 0);
        /// <summary>
        /// The latest release marker; CURRENT_VERSION is set to it, and UpdateDrawingVersion writes
        /// that value into upgraded drawings.
        /// </summary>
        static SemVersion RELEASE_4_1_0 = new SemVersion(2, 0, 1, -1);

        // KEEP CURRENT VERSION AS LATEST RELEASE VERSION
        static SemVersion CURRENT_VERSION = RELEASE_4_1_0;

        /// <summary>
        /// Returns one status per outcome: NoUpgradeNeede when the drawing has no stored version or
        /// is already current, IncompatibleVersion for a higher major, CompatibleNewVersion for a
        /// newer version of the same major, and UpgradeFailure for a null document or any
        /// exception. It returns UpgradeSuccess once the upgrade path has run, even if some steps
        /// found nothing to commit.
        /// </summary>
        public static UpgradeStatus UpgradeData(Document doc)
        {
            // Check that the document is valid
            if (doc == null)
            {
                // If not, we cannot upgrade it
                return UpgradeStatus.UpgradeFailure;
            }

            try
            {
                // The document lock is held across every transaction below and is released by the
                // using block, also when an exception leads to the catch.
                using (var docLock = Data.SafeDocLock.LockDocument(doc))
                {
                    // Do upgrade for ground forest property set 
                    GfElementPropertiesUpgrader gfElemPropertiesUpgrader = new GfElementPropertiesUpgrader();
                    // Read once, before anything changes. Every later step compares against this
                    // original value, even after UpdateDrawingVersion has stored CURRENT_VERSION
                    // in the drawing.
                    SemVersion modelSchemaVer = CURRENT_VERSION;
                    // This first transaction covers both the version read and the definition
                    // rebuild; the early returns leave it without calling Commit.
                    using (var t = SafeTransaction.GetTransaction(doc.Database, true))
                    {
                        Database db = doc.Database;

                        // Get the current schema version in the drawing
                        modelSchemaVer = GfModelData.GetModelVersion(db, t.Trans);
                        // returns NO_GO_VERSION if there is no version stored

                        if (modelSchemaVer == SemVersion.NO_GO_VERSION)
                        {
                            // No upgrade is necessary
                            return UpgradeStatus.NoUpgradeNeede;
                        }

                        // Equality is tested first. The major comparison then rejects drawings
                        // from a later major, so the next test only sees drawings of the same or
                        // an older major.
                        if (modelSchemaVer != CURRENT_VERSION)
                        {
                            // We've got an incompatible minor release
                            if (modelSchemaVer.major > CURRENT_VERSION.major)
                            {
                                // We don't know how to read this!
                                return UpgradeStatus.IncompatibleVersion;
                            }
                            // Check for a schema _downgrade_
                            else if (modelSchemaVer > CURRENT_VERSION)
                            {
                                // We don't know yet how to write down
                                return UpgradeStatus.CompatibleNewVersion;
                            }
                            else
                            {
                                // Upgrade from an earlier version
                                // March 2020 has HIDE_ALL_PROPERTIES step, need to run this upgrade section
                                Logger.Debug("Upgrade drawing of version {0} to {1}", modelSchemaVer, CURRENT_VERSION);

                                // For versions before major upgrade, we use new version of property set def and migrate the
                                // old property set to new schema.
                                if (UpgradePropertySetDefinitions(db, t.Trans, modelSchemaVer, gfElemPropertiesUpgrader))
                                {
                                    // Commit comes before the space removal, so the space is
                                    // removed only once the rebuilt definitions and the new
                                    // drawing version are stored.
                                    t.Commit();
                                    Logger.Debug("Upgrade succeed");
                                    // Remove corresponding space so it not window does not open after upgrade
                                    string spaceUri = BrironoController.GetGfSpaceUri(doc);
                                    Logger.Debug("Removing old space at {0}", spaceUri);
                                    Space.RemoveSpace(spaceUri);
                                }
                            }
                        }
                        else
                        {
                            Logger.Debug("Drawing is at current version");
                            return UpgradeStatus.NoUpgradeNeede;
                        }
                    }

                    // This gets its own transaction after the definition rebuild has been
                    // committed. The same upgrader object carries the zone data gathered by
                    // CollectData in the first transaction, and the transaction commits only when
                    // Upgrade returns true.
                    using (var t = SafeTransaction.GetTransaction(doc.Database, true))
                    {
                        if (gfElemPropertiesUpgrader.Upgrade(t.Trans))
                        {
                            Logger.Debug("Upgrade properties succeed.");
                            t.Commit();
                        }
                    }

                    // Additional upgrades applied later will go here, e.g.
                    if (modelSchemaVer < SET_DEFAULT_NAME)
                    {
                        // Set default name
                        Logger.Debug("Setting default name for elements.");
                        // Each fix below runs in its own transaction and commits only when its
                        // helper returns true, so a failing or no-op step discards only its own
                        // changes.
                        using (var t = SafeTransaction.GetTransaction(doc.Database, true))
                        {
                            if (SetDefaultName(doc.Database, t.Trans))
                            {
                                t.Commit();
                            }
                        }
                    }

                    if (modelSchemaVer < REMOVE_LEADING_TRAILING_WHITESPACE)
                    {
                        // Remove leading and trailing whitespace by default
                        Logger.Debug("Removing leading and trailing whitespace of name for elements.");
                        using (var t = SafeTransaction.GetTransaction(doc.Database, true))
                        {
                            if (RemoveLeadingTrailingWhitespace(doc.Database, t.Trans))
                            {
                                t.Commit();
                            }
                        }
                    }

                    if (modelSchemaVer < UNIQUE_PRIORITY_FOR_ZONE)
                    {
                        // Make sure unique priority for zone
                        Logger.Debug("Setting unique priority for all zones.");
                        // These steps use the document's transaction manager directly; disposing
                        // such a transaction without Commit aborts it.
                        using (var t = doc.TransactionManager.StartTransaction())
                        {
                            if (SetUniquePriorityForZone(doc.Database, t))
                            {
                                t.Commit();
                            }
                        }
                    }

                    if (modelSchemaVer < GRADING_LIMIT_BREAKLINE_ON_ALWAYS)
                    {
                        // Set break line on for all grading limit
                        Logger.Debug("Setting break line on for all grading limits.");
                        using (var t = doc.TransactionManager.StartTransaction())
                        {
                            if (SetBreakLineOnForGradingLimit(doc.Database, t))
                            {
                                t.Commit();
                            }
                        }
                    }

                    // The test is inclusive, so a drawing stored exactly at ZONE_SLOPE_CONSTRAINTS
                    // also loses the custom dictionary. Every property set attached from it goes
                    // too, and this runs after the steps above, which worked on those same
                    // definitions.
                    if (modelSchemaVer <= VERSION_2022_0)
                    {
                        // Uses its own transaction and commits only when the dictionary key
                        // exists; GetOrCreatePropertySetDefinition can rebuild a definition later
                        // through FillPropertySetDefinition.
                        RemoveGfPropertySetDefinitions(doc.Database);
                        string logMsg =
                            $"Current dwg version is \"{modelSchemaVer}\" which is less than or equal to beta \"{VERSION_2022_0}\", we remove \"{CUSTOM_PSET_DICT_NAME}\" dictionary.";
                        Logger.Info(logMsg);
                    }

                    // Runs for every drawing stored before this step and drops property sets from
                    // entities whose grading geometry cannot be read.
                    if (modelSchemaVer < REMOVE_GRADING_OBJECT_FOR_INVALID_GEOMETRY)
                    {
                        RemoveGfPropertySetForInvalidGeometry(doc.Database);
                    }
                }
                // Reached whenever no exception occurred, whether or not the gated steps committed
                // anything.
                return UpgradeStatus.UpgradeSuccess;
            }
            catch (System.Exception ex)
            {
                // Any exception ends here, including NotSupportedException from
                // UpgradePropertySetDefinition on an incompatible type change. Transactions not
                // yet committed are left by their using blocks without Commit.
                Logger.Error(ex, "Upgrade failed with exception.");
                return UpgradeStatus.UpgradeFailure;
            }
        }

        // Upgrade for grading tool
        public static bool UpgradePropertySetDefinitions(Database db, Transaction t,
            SemVersion schemaVersion, GfElementPropertiesUpgrader propertiesUpgrader)
        {
            // res records whether at least one definition was rebuilt and gates the move between
            // dictionaries and the version write. The method itself returns true on every path
            // that does not throw, so UpgradeData always commits after it.
            bool res = false;
            bool wasBuiltinDict = false;

            // The property sets of SlopeConstraint and SkipObjective of Zone are read only
            // in Terrain 20. Should not remove the builtin dictionary.
            Dictionary customDict;
            // Picks where the stored definitions live. Below CUSTOM_PSET_VERSION, or strictly
            // between ACTIVE_VISIBLE_VERSION and MOVE_TO_CUSTOM_PSET_DICT, they are read from the
            // built-in dictionary. For example, a drawing at FIX_APPLIES_VERSION reads the
            // built-in one, while a drawing at ACTIVE_VISIBLE_VERSION or MOVE_TO_CUSTOM_PSET_DICT
            // reads the custom one.
            if (schemaVersion < CUSTOM_PSET_VERSION || (schemaVersion > ACTIVE_VISIBLE_VERSION && schemaVersion < MOVE_TO_CUSTOM_PSET_DICT))
            {
                customDict = GfBuiltinPropertySetDefinitions(db);
                wasBuiltinDict = true;
            }
            else
            {
                // Passing true returns the wrapper even when the drawing has no custom dictionary
                // yet, so customDict is non-null on both branches.
                customDict = GetCustomPropertySetDefinitions(db, true);
            }

            // Upgrade the list and formats, if needed
            // This leaves these items in their proper latest version
            PropertyLists.UpgradeAll(db, t);
            // Lists and formats are brought up to date before GetAll, so the templates below refer
            // to the latest list and format ids.
            PropertyFormats.UpgradeAll(db, t);

            // Get the lists and formats
            var lists = PropertyLists.GetAll(db);
            var formats = PropertyFormats.GetAll(db);

            // Iterate through the tool types and upgrade the
            // corresponding property set definitions:
            foreach (var toolType in Types)
            {
                // Only tool types whose definition already exists under this key are upgraded;
                // missing ones are left for GetOrCreatePropertySetDefinition.
                string propertyName = PropertySetDefinitionName(toolType);
                if (customDict.Has(propertyName, t))
                {
                    ObjectId propertyId = customDict.GetAt(propertyName);
                    if (propertyId.IsValid)
                    {
                        PropertySetDefinition existingPropertyDef =
                            t.GetObject(propertyId, OpenMode.ForWrite) as PropertySetDefinition;
                        // The template is built in memory and disposed at the end of the block.
                        // UpgradePropertySetDefinition copies its settings and clones its new
                        // properties into the existing definition, so the template itself is never
                        // stored.
                        using (PropertySetDefinition newPropertyDef =
                            new PropertySetDefinition())
                        {
                            // This is where we fill in and expand the property set
                            // definition based on the current release version
                            GfElementPropertySetDef.FillPropertySetDefinition(
                                newPropertyDef, lists, formats,
                                toolType);

                            // Zone data is collected before UpgradePropertySetDefinition changes
                            // the existing definition, so CollectData still sees the old layout
                            // and values.
                            if (schemaVersion < ZONE_SLOPE_CONSTRAINTS && toolType == ToolType.Zone)
                            {
                                // We only upgrade properties for zone and there are 2 read-only properties changed for version 0.0.1.24.
                                // Zone will still shows read-only properties but with value computed by Terrain Kernel.
                                var propertyToUpgrade = ZoneUpgradeItems.SlopeConstraint;
                                // The flags accumulate. A drawing older than
                                // REPLACE_SKIP_OBJECTIVES asks for both SlopeConstraint and
                                // SkipObjectives, while one from REPLACE_SKIP_OBJECTIVES up to
                                // just below ZONE_SLOPE_CONSTRAINTS asks for SlopeConstraint only.
                                if (schemaVersion < REPLACE_SKIP_OBJECTIVES)
                                {
                                    propertyToUpgrade |= ZoneUpgradeItems.SkipObjectives;
                                }
                                propertiesUpgrader.CollectData(db, t, toolType, existingPropertyDef, (int)propertyToUpgrade);
                            }
                            GfElementPropertySetDef.UpgradePropertySetDefinition(existingPropertyDef, newPropertyDef);

                            res = true;
                        }
                    }
                }
            }

            if (res)
            {
                // Definitions read from the built-in dictionary are moved, not copied, into the
                // custom one, which is created here if absent. Later lookups through
                // GfPropertySetDefinitions then find them under the same keys.
                if (wasBuiltinDict)
                {
                    // Another dictionary has to be populated
                    using (var propertySetDefinitionsDictionary = GfPropertySetDefinitions(db, true))
                    {
                        DBDictionary dict = t.GetObject(propertySetDefinitionsDictionary.DictionaryId, OpenMode.ForWrite) as DBDictionary;
                        foreach (var toolType in Types)
                        {
                            var key = PropertySetDefinitionName(toolType);
                            // The built-in dictionary is reopened on each pass. Remove detaches
                            // the record and returns its id, and SetAt then adds that same object
                            // to the custom dictionary.
                            DBDictionary builtinSetDef = t.GetObject(customDict.DictionaryId, OpenMode.ForWrite) as DBDictionary;
                            if (builtinSetDef != null && builtinSetDef.Contains(key))
                            {
                                var objectId = builtinSetDef.Remove(key);
                                DBObject builtinObj = t.GetObject(objectId, OpenMode.ForWrite);
                                dict.SetAt(key, builtinObj);
                            }
                        }
                    }
                }
                // Stores CURRENT_VERSION in the caller's transaction, so the version changes only
                // when the caller commits.
                UpdateDrawingVersion(db, t);
            }

            // The caller never sees this wrapper, so it is released here on both branches.
            if (customDict != null)
            {
                customDict.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Raises each tool type's stored name counter past every numbered name already in model
        /// space, then gives blank-named elements an initial name. Returns false only when storing
        /// a counter fails. UpgradeData then drops the whole transaction, including changes already
        /// made for earlier tool types.
        /// </summary>
        private static bool SetDefaultName(Database db, Transaction t)
        {
            ObjectId current = SymbolUtilityServices.GetBlockModelSpaceId(db);
            foreach (var toolType in Types)
            {
                // Get all property set using this property set definition
                ObjectId id = GetPropertySetDefinition(db, t, toolType);
                if (id.IsValid)
                {
                    PropertySetDefinition psDef = t.GetObject(id, OpenMode.ForRead) as PropertySetDefinition;
                    // Get name index for this property set def.
                    int nameIndex = -1;
                    // The Name property is found by its GlobalName, and its Id, not its position,
                    // is what GetAt and SetAt take.
                    foreach (var definition in psDef.Definitions)
                    {
                        if (definition.GlobalName == "Name")
                        {
                            nameIndex = definition.Id;
                            break;
                        }
                    }

                    if (nameIndex >= 0)
                    {
                        ObjectIdCollection ids = PropertyDataServices.GetAllPropertySetsUsingDefinition(id, false);
                        var propName = GfModelData.CounterPropertyName(toolType);

                        int counter = 1; // Counter/index starts with 1.
                        // A missing counter starts at 1. The reset is needed because a failed call
                        // still assigns the out parameter.
                        if (!GfModelData.GetModelProperty(db, t, propName, out counter))
                        {
                            counter = 1;
                        }

                        // maxCounter only grows from the stored value, so the counter never
                        // decreases; it is written back only when some name raised it.
                        int maxCounter = counter;

                        // Will record index of empty name property set and set name later, so we can avoid
                        // changing counter when iterating any.
                        var emptyNameIdCol = new ObjectIdCollection();
                        var displayName = ToolTypeExtension.GetDisplayName(toolType);
                        var globName = ToolTypeExtension.GetGlobName(toolType);
                        foreach (var objectId in ids)
                        {
                            PropertySet ps = t.GetObject(objectId, OpenMode.ForRead) as PropertySet;
                            Entity ent = t.GetObject(ps.ObjectAttachedTo, OpenMode.ForRead) as Entity;
                            // Entities owned by other blocks or layouts are skipped, so only
                            // model-space elements affect the counter or get new names.
                            if (ent != null && ent.OwnerId == current)
                            {
                                // get name
                                var name = ps.GetAt(nameIndex) as string;
                                // Blank or whitespace-only names are deferred to the loop below
                                // and handled after the counter has been raised.
                                if (name.Trim().Length == 0)
                                {
                                    emptyNameIdCol.Add(objectId);
                                    continue;
                                }
                                // The display-name prefix is tried before the global name, and
                                // names matching neither are left out of the counter entirely.
                                var fullPattern = displayName;
                                if (name.StartsWith(fullPattern))
                                {
                                    name = name.Substring(fullPattern.Length);
                                }
                                else if (name.StartsWith(globName))
                                {
                                    name = name.Substring(globName.Length);
                                }
                                else
                                {
                                    continue;
                                }
                                // Example: a name made of the display name followed by " (12)"
                                // leaves " (12)" after the prefix and "12" after stripping and
                                // trimming, so maxCounter becomes at least 13. A name of the form
                                // prefix "-5" gives 6.
                                name = name.Replace("-", "");
                                name = name.Replace("(", "");
                                name = name.Replace(")", "").Trim();
                                try {
                                    // A remainder that is not a plain integer, or is too large for
                                    // an int, throws here; the exception is ignored, so that name
                                    // leaves the counter unchanged.
                                    maxCounter = Math.Max(maxCounter, Convert.ToInt32(name) + 1);
                                }
                                catch (FormatException) {
                                }
                                catch (OverflowException) {
                                }
                            }
                        }
                    
                        if (maxCounter != counter)
                        {
                            if (!GfModelData.SetModelProperty(db, t, propName, maxCounter))
                            {
                                return false;
                            }
                        }

                        // Names are assigned only now, after the counter update, and each property
                        // set is reopened for write because the scan opened it for read.
                        foreach (var emptyNameProId in emptyNameIdCol)
                        {
                            PropertySet ps = t.GetObject(emptyNameProId, OpenMode.ForWrite) as PropertySet;
                            Entity ent = t.GetObject(ps.ObjectAttachedTo, OpenMode.ForRead) as Entity;
                            ps.SetAt(nameIndex, GradingObject.GetInitialName(ent, t, toolType));
                        }
                        continue;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Trims names with leading or trailing whitespace on model-space elements of every tool
        /// type, and returns true only when at least one name changed, so UpgradeData commits only
        /// then. Example: " Pad 1 " becomes "Pad 1", while "Pad 1" with only an inner space is
        /// untouched.
        /// </summary>
        private static bool RemoveLeadingTrailingWhitespace(Database db, Transaction t)
        {
            int count = 0;
            ObjectId current = SymbolUtilityServices.GetBlockModelSpaceId(db);
            foreach (var toolType in Types)
            {
                // Get all property set using this property set definition
                ObjectId id = GetPropertySetDefinition(db, t, toolType);
                if (id.IsValid)
                {
                    PropertySetDefinition psDef = t.GetObject(id, OpenMode.ForRead) as PropertySetDefinition;
                    // Get name index for this property set def.
                    int nameIndex = -1;
                    foreach (var definition in psDef.Definitions)
                    {
                        if (definition.GlobalName == "Name")
                        {
                            nameIndex = definition.Id;
                            break;
                        }
                    }

                    if (nameIndex >= 0)
                    {
                        ObjectIdCollection ids = PropertyDataServices.GetAllPropertySetsUsingDefinition(id, false);
                        var leadingOrTrailingSpPropSetCol = new ObjectIdCollection();
                        foreach (var objectId in ids)
                        {
                            PropertySet ps = t.GetObject(objectId, OpenMode.ForRead) as PropertySet;
                            Entity ent = t.GetObject(ps.ObjectAttachedTo, OpenMode.ForRead) as Entity;
                            if (ent != null && ent.OwnerId == current)
                            {
                                // get name
                                var name = ps.GetAt(nameIndex) as string;
                                // The two patterns test the first character and the tail
                                // separately; an empty name matches neither and is kept as is.
                                if (Regex.IsMatch(name, @"^\s") || Regex.IsMatch(name, @"\s+$"))
                                {
                                    leadingOrTrailingSpPropSetCol.Add(objectId);
                                }
                            }
                        }

                        // Writes happen in a second pass over the collected ids, after the scan
                        // that opened everything for read has finished.
                        foreach (var objectId in leadingOrTrailingSpPropSetCol)
                        {
                            ++count;
                            PropertySet ps = t.GetObject(objectId, OpenMode.ForWrite) as PropertySet;
                            var name = ps.GetAt(nameIndex) as string;
                            ps.SetAt(nameIndex, name.Trim());
                        }
                        continue;
                    }
                }
            }
            return count > 0;
        }

        // Make sure unique priority for zone
        private static bool SetUniquePriorityForZone(Database db, Transaction t)
        {
            // Reads GradingLimit and Priority for every model-space zone and sorts the zones with
            // PriorityComparerUpgrade. If its RequirePriorityReset is set after sorting,
            // priorities are renumbered in sorted order. Returns false only when the id is not a
            // property set definition, so UpgradeData otherwise commits even when nothing changed.
            const string priorityName = "Priority";
            const string glimitName = "GradingLimit";
            ObjectId current = SymbolUtilityServices.GetBlockModelSpaceId(db);
            ObjectId id = GetPropertySetDefinition(db, t, ToolType.Zone);
            if (id.IsValid)
            {
                if (!(t.GetObject(id, OpenMode.ForRead) is PropertySetDefinition))
                {
                    return false;
                }

                ObjectIdCollection ids = PropertyDataServices.GetAllPropertySetsUsingDefinition(id, false);
                var priorityInfoList = new List<GradingPriorityInfo>();
                foreach (var objectId in ids)
                {
                    PropertySet ps = t.GetObject(objectId, OpenMode.ForRead) as PropertySet;
                    Entity ent = t.GetObject(ps.ObjectAttachedTo, OpenMode.ForRead) as Entity;
                    if(ent != null && ent.OwnerId == current)
                    {
                        var priorityInfo = new GradingPriorityInfo();
                        object obj = GfElementProperties.Get(t, id, ent, glimitName);
                        // Missing values read as false for GradingLimit and 0 for Priority.
                        priorityInfo.IsLimit = obj != null ? (bool) obj : false;
                        obj = GfElementProperties.Get(t, id, ent, priorityName);
                        priorityInfo.Priority = obj != null ? (int) obj : 0;
                        priorityInfo.PropertySetId = objectId;
                        priorityInfoList.Add(priorityInfo);
                    }
                }

                // A single zone, or none, cannot collide, so sorting is skipped.
                if (priorityInfoList.Count > 1)
                {
                    var zoneComparer = new PriorityComparerUpgrade();
                    priorityInfoList.Sort(zoneComparer);
                    if (zoneComparer.RequirePriorityReset)
                    {
                        Logger.Debug("Reset priority to make sure unique priority for " + ToolType.Zone);
                        int index = 0;
                        foreach (var priorityInfo in priorityInfoList)
                        {
                            // Pre-increment numbers from 1: three zones sorted as A, B and C get
                            // 1, 2 and 3, whatever their old values were.
                            GfElementProperties.Set(t, id, priorityInfo.PropertySetId, priorityName, ++index);
                        }

                    }
                }
            }

            return true;
        }

        // Set break line on for all grading limit
        private static bool SetBreakLineOnForGradingLimit(Database db, Transaction t)
        {
            // Turns Breakline on for every model-space zone flagged as a grading limit whose
            // Breakline is false or unset. Returns true only if at least one was changed, so an
            // untouched drawing is not committed.
            const string glimitName = "GradingLimit";
            const string breakLineName = "Breakline";
            ObjectId current = SymbolUtilityServices.GetBlockModelSpaceId(db);
            bool res = false;

            ObjectId id = GetPropertySetDefinition(db, t, ToolType.Zone); // Only zone has break line property
            if (id.IsValid)
            {
                if (!(t.GetObject(id, OpenMode.ForRead) is PropertySetDefinition))
                {
                    return false;
                }

                ObjectIdCollection ids = PropertyDataServices.GetAllPropertySetsUsingDefinition(id, false);
                var idsForGradingLimits = new ObjectIdCollection();
                foreach (var objectId in ids)
                {
                    PropertySet ps = t.GetObject(objectId, OpenMode.ForRead) as PropertySet;
                    Entity ent = t.GetObject(ps.ObjectAttachedTo, OpenMode.ForRead) as Entity;
                    if(ent != null && ent.OwnerId == current)
                    {
                        var glimit = GfElementProperties.Get(t, id, ent, glimitName);
                        bool isGradingLimit = glimit != null ? (bool)glimit : false;
                        if (isGradingLimit)
                        {
                            var breakLine = GfElementProperties.Get(t, id, ent, breakLineName);
                            // A missing Breakline value counts as off and is switched on too.
                            if (!(breakLine != null ? (bool)breakLine : false))
                            {
                                idsForGradingLimits.Add(objectId);
                            }
                        }
                    }
                }

                if (idsForGradingLimits.Count > 0)
                {
                    Logger.Debug("Reset break line on for grading limit");
                    foreach (ObjectId objectId in idsForGradingLimits)
                    {
                        GfElementProperties.Set(t, id, objectId, breakLineName, true);
                    }
                    res = true;
                }
            }

            return res;
        }

        /// <summary>
        /// Returns the lowest Priority among model-space zones on the same side of the
        /// grading-limit split as isGradingLimit, or 0 for any other tool type. The search starts
        /// at 0, so the result is never positive: priorities 3 and 5 give 0, while -2 and 4 give
        /// -2. Property sets with no GradingLimit value count for either side.
        /// </summary>
        public static int GetMinPriority(Document doc, Transaction t, ObjectId psDefId, ToolType toolType, bool isGradingLimit)
        {
            if (toolType != ToolType.Zone)
            {
                return 0; // Don't care
            }

            int minPriority = 0;
            // doc is used only to find model space; the property sets come from psDefId, which the
            // caller must pass for the zone definition.
            ObjectId current = SymbolUtilityServices.GetBlockModelSpaceId(doc.Database);

            foreach (ObjectId objectId in PropertyDataServices.GetAllPropertySetsUsingDefinition(psDefId, false))
            {
                PropertySet propertySet =
                    t.GetObject(objectId, OpenMode.ForRead) as PropertySet;
                DBObject obect = t.GetObject(propertySet.ObjectAttachedTo, OpenMode.ForRead);

                if (obect.OwnerId != current)
                {
                    continue;
                }
                object obj = GfElementProperties.Get(t, psDefId, obect,
                    PropNames.GradingLimit);
                if (obj != null &&
                    isGradingLimit != (bool)obj)
                {
                    continue;
                }
                obj = GfElementProperties.Get(t, psDefId, obect,
                    PropNames.Priority);
                if (obj != null)
                {
                    int p = (int)obj;
                    if (p < minPriority)
                    {
                        minPriority = p;
                    }
                }
            }

            return minPriority;
        }

        /// <summary>
        /// Writes CURRENT_VERSION into the model data through the given transaction; it takes
        /// effect only when that transaction is committed.
        /// </summary>
        public static void UpdateDrawingVersion(Database db, Transaction t)
        {
            GfModelData.SetModelVersion(db, t, CURRENT_VERSION);
        }

        // Name for custom dictionary
        public static string PropertySetDefinitionName(ToolType toolType)
        {
            // Example: a tool type whose global name is Zone gets the key "Grading-Zone". Both
            // TryGetPropertySetDefToolType overloads depend on this exact format to map keys back
            // to tool types.
            return "Grading-" + toolType.GetGlobName();
        }

        /// <summary>
        /// Builds a new array on each access from every ToolType value except Unclassified, in
        /// Enum.GetValues order, so loops over it visit each remaining tool type once.
        /// </summary>
        public static ToolType[] Types => Array.FindAll(Enum.GetValues(typeof(ToolType)) as ToolType[], delegate(ToolType type) { return type != ToolType.Unclassified; });

        /// <summary>
        /// A linear match of a definition name against every generated key; an unknown name yields
        /// Unclassified and false.
        /// </summary>
        public static bool TryGetPropertySetDefToolType(string psetDefName, out ToolType toolType)
        {
            foreach (ToolType type in Types)
            {
                if (psetDefName == PropertySetDefinitionName(type))
                {
                    toolType = type;
                    return true;
                }
            }

            toolType = ToolType.Unclassified;
            return false;
        }

        /// <summary>
        /// Compares the id with each tool type's stored definition, looking the definition up once
        /// per type in the id's own database.
        /// </summary>
        public static bool TryGetPropertySetDefToolType(ObjectId psetDefId, Transaction t, out ToolType toolType)
        {
            foreach (ToolType type in Types)
            {
                if (psetDefId == GetPropertySetDefinition(psetDefId.Database, t, type))
                {
                    toolType = type;
                    return true;
                }
            }

            toolType = ToolType.Unclassified;
            return false;
        }

        /// <summary>
        /// Reading PropertySetDefinitionName can throw an AutoCAD runtime exception; that case is
        /// reported as no match instead of propagating.
        /// </summary>
        public static bool TryGetPropertySetToolType(PropertySet propertySet, out ToolType toolType)
        {
            toolType = ToolType.Unclassified;

            string psetDefName = "";
            try
            {
                psetDefName = propertySet.PropertySetDefinitionName;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }
            return TryGetPropertySetDefToolType(psetDefName, out toolType);
        }

        /// <summary>
        /// Returns ObjectId.Null when the custom dictionary or the key is absent. It never creates
        /// the dictionary, and the using statement accepts the null wrapper.
        /// </summary>
        public static ObjectId GetPropertySetDefinition(Database db, Transaction t, ToolType toolType)
        {
            string pdName = PropertySetDefinitionName(toolType);
            using (Dictionary propertySetDefinitionsDictionary = GfPropertySetDefinitions(db, false))
            {
                if (propertySetDefinitionsDictionary != null &&
                    propertySetDefinitionsDictionary.Has(pdName, t))
                {
                    return propertySetDefinitionsDictionary.GetAt(pdName);
                }
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Creation happens only when the lookup finds nothing, so repeated calls return the same
        /// definition.
        /// </summary>
        public static ObjectId GetOrCreatePropertySetDefinition(Database db, Transaction t, ToolType toolType)
        {
            ObjectId id = GetPropertySetDefinition(db, t, toolType);
            if (!id.IsValid)
            {
                id = CreatePropertySetDefinition(db, t, toolType);
            }
            return id;
        }

        /// <summary>
        /// Any exception is logged and reported as ObjectId.Null instead of being thrown to the
        /// caller.
        /// </summary>
        public static ObjectId GetElementPropertySetId(DBObject dbObject, Transaction t, ToolType toolType)
        {
            try
            {
                ObjectId propertySetDefinitionId =
                    GetPropertySetDefinition(dbObject.Database, t, toolType);
                return
                    PropertyDataServices.GetPropertySet(dbObject, propertySetDefinitionId);
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex);
            }
            return ObjectId.Null;
        }

        /// <summary>
        /// Looks for the tool class named "&lt;namespace&gt;.&lt;GlobName&gt;Tool" in this class's
        /// namespace. Type.GetType with a namespace-qualified name searches only the calling
        /// assembly and the core library, and returns null when nothing matches.
        /// </summary>
        private static System.Type GetToolType(ToolType toolType)
        {
            string typeName = toolType.GetGlobName();
            string nameSpace = typeof(GfElementPropertySetDef).Namespace;
            return System.Type.GetType(string.Format("{0}.{1}Tool", nameSpace,
                typeName));
        }

        // Property Sets
        private static Dictionary GfBuiltinPropertySetDefinitions(Database db)
        {
            // Wraps the built-in property set definitions dictionary; the caller owns the returned
            // wrapper and disposes it.
            return new DictionaryPropertySetDefinitions(db);
        }

        // Getter for the custom dictionary
        // The function return null in case of error or if there is no custom dictionary.
        private static Dictionary GetCustomPropertySetDefinitions(Database db, bool createDictIfNotFound)
        {
            // Only the lookup path checks first. With createDictIfNotFound true the wrapper is
            // built unconditionally, and every caller that adds entries passes true.
            if (createDictIfNotFound == false)
            {
                // Ask if something created the GF dictionary
                using (SafeTransaction t = SafeTransaction.GetTransaction(db, false))
                {
                    DBDictionary nod = t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                    if (nod.Contains(CUSTOM_PSET_DICT_NAME) == false)
                    {
                        // There is no dict with the GF property sets
                        return null; // It is not a problem: the GF dict is created when needed
                    }
                }
            }
            // Now create a dictionary with the proper params.
            Dictionary dict =
                new Dictionary(CUSTOM_PSET_DICT_NAME,
                RXObject.GetClass(typeof(PropertySetDefinition)),
                RXObject.GetClass(typeof(PropertySetDefinition)), false, db);

            // The caller owns this wrapper and disposes it, as every caller here does with a using
            // block or an explicit Dispose.
            return dict;
        }

        public static Dictionary GfPropertySetDefinitions(Database db, bool createDictIfNotFound)
        {
            return GetCustomPropertySetDefinitions(db, createDictIfNotFound);
        }

        /// <summary>
        /// Deletes the custom dictionary. It first detaches, from each attached entity, every
        /// property set that uses one of its definitions, then removes the definitions and the
        /// dictionary key, and commits in its own transaction. When the key is absent, nothing is
        /// changed or committed.
        /// </summary>
        private static void RemoveGfPropertySetDefinitions(Database db)
        {
            using (SafeTransaction t = SafeTransaction.GetTransaction(db, true))
            {
                DBDictionary nod = t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForWrite) as DBDictionary;
                if (nod != null && nod.Contains(CUSTOM_PSET_DICT_NAME))
                {
                    DBDictionary dict = t.GetObject(nod.GetAt(CUSTOM_PSET_DICT_NAME), OpenMode.ForWrite) as DBDictionary;
                    if (dict != null)
                    {
                        var removedKeys = new List<string>();
                        foreach (var entry in dict)
                        {
                            // Remove pset def, by the way, we need to remove all associated property sets too.
                            removedKeys.Add(entry.Key);
                            var id = entry.Value;
                            foreach (ObjectId associateSetId in PropertyDataServices.GetAllPropertySetsUsingDefinition(id, false))
                            {
                                PropertySet ps = t.GetObject(associateSetId, OpenMode.ForWrite) as PropertySet;
                                PropertyDataServices.RemovePropertySet(t.GetObject(ps.ObjectAttachedTo, OpenMode.ForWrite) as Entity,
                                    id);
                            }
                        }
            
                        // Keys are removed only after the enumeration over dict has finished.
                        foreach (var key in removedKeys)
                        {
                            dict.Remove(key);
                        }
                    }
                    // Runs even if the entry was not a DBDictionary, so the key is removed
                    // whenever it is found.
                    nod.Remove(CUSTOM_PSET_DICT_NAME);
                    t.Commit();
                }
            }
        }

        /// <summary>
        /// For each entity with no readable grading geometry, removes the property set of every
        /// custom definition. Logs one warning if any were removed, and commits whenever the custom
        /// dictionary key exists.
        /// </summary>
        private static void RemoveGfPropertySetForInvalidGeometry(Database db)
        {
            using (SafeTransaction t = SafeTransaction.GetTransaction(db, true))
            {
                DBDictionary nod = t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary;
                if (nod != null && nod.Contains(CUSTOM_PSET_DICT_NAME))
                {
                    DBDictionary dict = t.GetObject(nod.GetAt(CUSTOM_PSET_DICT_NAME), OpenMode.ForRead) as DBDictionary;
                    if (dict != null)
                    {
                        bool hasInvalid = false;
                        foreach (var entry in dict)
                        {
                            // Remove the property sets attached to objects whose geometry is invalid.
                            var id = entry.Value;
                            foreach (ObjectId associateSetId in PropertyDataServices.GetAllPropertySetsUsingDefinition(id, false))
                            {
                                PropertySet ps = t.GetObject(associateSetId, OpenMode.ForRead) as PropertySet;
                                // The entity is opened for write up front, because
                                // RemovePropertySet changes it when the geometry check fails.
                                var dbObj = t.GetObject(ps.ObjectAttachedTo, OpenMode.ForWrite) as Entity;
                                if (GradingGeometry.GetGeometry(dbObj) == null)
                                {
                                    hasInvalid = true;
                                    PropertyDataServices.RemovePropertySet(dbObj, id);
                                }
                            }
                        }

                        if (hasInvalid)
                        {
                            Logger.Warn(
                                "There are some grading objects contain invalid geometry in the current drawing. " +
                                "The grading property sets with invalid geometry have been removed from the drawing.");
                        }
                    }
                    t.Commit();
                }
            }
        }

        /// <summary>
        /// Creates the custom dictionary if needed and adds a filled definition under the tool
        /// type's key. When the key already exists, nothing is added and the existing id is
        /// returned.
        /// </summary>
        private static ObjectId CreatePropertySetDefinition(Database db, Transaction t, ToolType toolType)
        {
            var lists = PropertyLists.GetAll(db);
            var formats = PropertyFormats.GetAll(db);

            // Create PS definition
            string propertyName = PropertySetDefinitionName(toolType);
            using (Dictionary dict = GfPropertySetDefinitions(db, true))
            {
                if (dict.Has(propertyName, t) == false)
                {
                    // Create a new PropertySetDefinition
                    using (DictionaryRecord record = dict.NewEntry())
                    {
                        // Need to add the record to the dyctionary in order to initialize
                        if (record != null)
                        {
                            // FillPropertySetDefinition runs after AddNewRecord, on the record
                            // that is already in the dictionary.
                            dict.AddNewRecord(propertyName, record);
                            // Let's make it possible to fill in the content of the newly created record
                            FillPropertySetDefinition(record as PropertySetDefinition, lists, formats, toolType);
                        }
                    }
                }
                return dict.GetAt(propertyName);
            }
        }

        /// <summary>
        /// Maps each GlobalName to its position in Definitions, which UpgradePropertySetDefinition
        /// uses as an index into the same collection; a repeated GlobalName keeps its last
        /// position.
        /// </summary>
        public static Dictionary<string, int> GetGlobalNameIndices(PropertySetDefinition psDef)
        {
            var indices = new Dictionary<string, int>();
            var index = 0;
            // index same as id.
            foreach (var definition in psDef.Definitions)
            {
                indices[definition.GlobalName] = index;
                ++index;
            }
            return indices;
        }

        /// <summary>
        /// Only a change away from Text or List is limited: such a value may go only to Text or
        /// List. Integer to Real, Integer to Text and Text to List pass, while Text to Integer and
        /// List to TrueFalse fail.
        /// </summary>
        private static bool IsCompatibleType(DataType typeFrom, DataType typeTo)
        {
            return (typeFrom != DataType.Text && typeFrom != DataType.List) ||
                   (typeTo == DataType.List || typeTo == DataType.Text);
        }

        /// <summary>
        /// Reshapes the stored definition to match the template by GlobalName. Matching properties
        /// keep their slot, and so their values, while taking the template's type, default, flags,
        /// order, format and list. New ones are cloned in and unmatched old ones are removed.
        /// Example: old [Type, Name, Foo] with new [Type, Name, Bar] ends as [Type, Name, Bar],
        /// with Bar appended and Foo dropped.
        /// </summary>
        private static void UpgradePropertySetDefinition(PropertySetDefinition oldDef, PropertySetDefinition newDef)
        {
            // We'll keep track of the items in the original PSDef that get upgraded,
            // so we can clean up unwatned ones afterwards
            var oldGlobalNameIndices = GetGlobalNameIndices(oldDef);
            HashSet<int> upgradedIndices = new HashSet<int>();
            
            // Captured before anything is appended, so the removal loop below visits only original
            // entries and never the clones added here.
            int oldDefSize = oldDef.Definitions.Count;
            // Add the new properties
            foreach (PropertyDefinition pdef in newDef.Definitions)
            {
                // Look for the definition by GlobalName
                int index = -1;

                // Check whether there is a corresponding pdef in the old property definition
                if (!oldGlobalNameIndices.TryGetValue(pdef.GlobalName, out index))
                {
                    // Add missing entries
                    var sameNameIndex = oldDef.Definitions.IndexOf(pdef.Name);
                    // A display-name clash is resolved on the old entry. It keeps its GlobalName,
                    // gains a "-1" suffix, and is removed below unless some template property
                    // matches it.
                    if (sameNameIndex >= 0)
                    {
                        // Append "-1" if there's another property with same display name.
                        oldDef.Definitions[sameNameIndex].Name =
                            oldDef.Definitions[sameNameIndex].Name + "-1";
                    }

                    // Then add the new property definition.
                    var newDefCopy = pdef.Clone() as PropertyDefinition;
                    // A clone is added rather than the template's own object, which the caller
                    // disposes after this returns.
                    oldDef.Definitions.Add(newDefCopy);
                    oldDef.SetDisplayOrder(newDefCopy, pdef.DisplayOrder);
                }
                else // Update entries
                {
                    // Marks the slot as still in use so the removal loop keeps it.
                    upgradedIndices.Add(index);
                    // Update the existing definition, preserving the name and
                    // therefore any assigned values
                    PropertyDefinition existingDef = oldDef.Definitions[index];

                    // Check if the data type of the property has changed
                    if (existingDef.DataType != pdef.DataType)
                    {
                        // Data type changed
                        Logger.Info("Change data type for {0} from {1} to {2}",
                                existingDef.Name, existingDef.DataType, pdef.DataType);
                        // Try to convert the old value to the data type of the new definition
                        // If conversion is not possible, because the values are out of limits, we'll
                        // have to use the default value from the new definition
                        if (IsCompatibleType(existingDef.DataType, pdef.DataType))
                        {
                            existingDef.DataType = pdef.DataType;
                        }
                        else
                        {
                            // This propagates out of the upgrade: UpgradeData catches it, reports
                            // UpgradeFailure, and never commits the rebuilt definitions.
                            throw new NotSupportedException("Data type change requires major upgrade");
                        }
                    }
                    existingDef.DefaultData = pdef.DefaultData;
                    existingDef.IsVisible = pdef.IsVisible;
                    existingDef.IsLocked = pdef.IsLocked;
                    existingDef.IsReadOnly = pdef.IsReadOnly;
                    // The order may have changed too
                    oldDef.SetDisplayOrder(existingDef, pdef.DisplayOrder);
                    existingDef.FormatId = pdef.FormatId;
                    existingDef.ListDefinitionId = pdef.ListDefinitionId;
                }
            } 


            // Remove obsolete properties
            for (int index = oldDefSize - 1; index >= 0; --index)
            {
                // Walks the original slots from the end so RemoveAt never shifts an index still to
                // be checked. Example: with five original entries and slots 0, 1 and 3 kept, slot
                // 4 goes first, then slot 2.
                if (!upgradedIndices.Contains(index))
                {
                    // The message is formatted before RemoveAt, while the entry can still be read.
                    var msg = string.Format(@"Removed property ""{0}"" from property set definition ""{1}"".",
                        oldDef.Definitions[index].GlobalName, ((DictionaryRecord)oldDef).Name);
                    oldDef.Definitions.RemoveAt(index);
                    Logger.Info(msg);
                }
            }

            // Update other properties
            oldDef.SetAppliesToFilter(newDef.AppliesToFilter,
                newDef.IsStyleBased);
            // Applies-to settings and the record lock are copied whole from the template, which
            // FillPropertySetDefinition sets to a "None" filter, AppliesToAll false and locked.
            oldDef.AppliesToAll = newDef.AppliesToAll;
            ((DictionaryRecord)oldDef).IsLocked = ((DictionaryRecord)newDef).IsLocked;
        }

        /// <summary>
        /// Builds one property with GlobalName and Name both set to name, and callers may overwrite
        /// Name afterwards. The list id is applied only for List data, so a list id passed with any
        /// other type is dropped. The flag arguments come in the order visible, read-only, locked.
        /// </summary>
        private static PropertyDefinition CreatePropertyDefinition(
            string name, DataType dataType, ObjectId listId, ObjectId formatId,
            object defaultData,
            bool isVisisble, bool isReadOnly, bool isLocked)
        {
            PropertyDefinition pDef = new PropertyDefinition();
            pDef.GlobalName = name;
            pDef.Name = name;
            pDef.DataType = dataType;
            if (dataType == DataType.List)
            {
                pDef.ListDefinitionId = listId;
            }
            pDef.DefaultData = defaultData;
            pDef.FormatId = formatId;
            pDef.IsVisible = isVisisble;
            pDef.IsReadOnly = isReadOnly;
            pDef.IsLocked = isLocked;
            return pDef;
        }


        // We are switching from saving pset using numeric id to just name
        private static void FillPropertySetDefinition(PropertySetDefinition propertySetDef,
            Dictionary<PropertyListType, ObjectId> lists, Dictionary<PropertyFormatType, ObjectId> formats, ToolType toolType)
        {
            // Builds the template for one tool type in a fixed layout: Type, Name, Active and
            // Visible first, then one property for each property declared directly on the tool
            // class, then GUID, and Priority for zones only. Display order counts from 1 and is
            // set only for Type, Name and the reflected properties.
            int order = 1;
            string typeName = toolType.GetGlobName();
            PropertyDefinition pdef;
            PropertyDefinition visibleDef;

            // Type is a hidden, read-only, locked list entry whose default is the tool's global
            // name; the lists indexer throws KeyNotFoundException if the GradingType list is not
            // in the drawing.
            pdef = CreatePropertyDefinition("Type", DataType.List,
                lists[PropertyListType.GradingType],
                formats[PropertyFormatType.Standard],
                typeName, false, true, true);
            propertySetDef.Definitions.Add(pdef);
            propertySetDef.SetDisplayOrder(pdef, order++);

            // Name starts empty; during an upgrade, SetDefaultName later fills blank names on
            // model-space elements.
            pdef = CreatePropertyDefinition("Name", DataType.Text,
                ObjectId.Null,
                formats[PropertyFormatType.Standard],
                "", false, true, true);
            propertySetDef.Definitions.Add(pdef);
            propertySetDef.SetDisplayOrder(pdef, order++);

            // Active and Visible are hidden but writable toggles that default to true.
            pdef = CreatePropertyDefinition("Active", DataType.TrueFalse, ObjectId.Null,
                formats[PropertyFormatType.Toggle],
                true, false, false, true);
            propertySetDef.Definitions.Add(pdef);
            // purpose-specific and hidden
            
            visibleDef = CreatePropertyDefinition("Visible", DataType.TrueFalse, ObjectId.Null,
                formats[PropertyFormatType.Toggle],
                true, false, false, true);
            propertySetDef.Definitions.Add(visibleDef);

            System.Type type = GetToolType(toolType);
            TypeInfo ti = type.GetTypeInfo();
            // The tool class needs a public parameterless constructor, and this fresh instance
            // supplies each property's default value; a tool type with no matching class has
            // already failed at GetTypeInfo.
            object obj = Activator.CreateInstance(type);
            foreach (var property in ti.DeclaredProperties)
            {
                DataType valueType = DataType.Text;
                // Type.GetTypeCode reports an enum by its underlying type, so an int-backed enum
                // maps to Integer unless a list attribute turns it into a List below. Float,
                // decimal, string and all other types fall back to Text.
                switch (System.Type.GetTypeCode(property.PropertyType))
                {
                    case TypeCode.Int32:
                    case TypeCode.Int64:
                    case TypeCode.UInt32:
                    case TypeCode.UInt64:
                        valueType = DataType.Integer;
                        break;
                    case TypeCode.Double:
                        valueType = DataType.Real;
                        break;
                    case TypeCode.Boolean:
                        valueType = DataType.TrueFalse;
                        break;
                    default:
                        break;
                }

                object defaultData = property.GetValue(obj);
                // static List?
                PropertyDataList list = property.GetCustomAttribute<PropertyDataList>();
                ObjectId listId = ObjectId.Null;
                // A PropertyDataList attribute only makes the property a List when that list
                // exists in the drawing. Its default then becomes the enum name of the default value.
                if (list != null && lists.TryGetValue(list.Type, out listId))
                {
                    valueType = DataType.List;
                    System.Type listType = PropertyLists.GetType(list.Type);
                    if (listType != null)
                    {
                        // Enum.GetName gives null when the value matches no member of the list's
                        // enum, and the default then becomes null.
                        defaultData = Enum.GetName(listType, defaultData);
                    }
                }

                // Standard is used when the property has no format attribute, or when its
                // attribute names a format missing from the drawing.
                var formatId = GetFormatId(property, formats);

                // flags
                bool isReadOnly = !property.CanWrite || !property.SetMethod.IsPublic;

                // Reflected properties are always locked and created hidden; read-only is set when
                // the property lacks a public setter.
                bool isLocked = true;

                PropertyDefinition def = CreatePropertyDefinition(
                    property.Name, valueType,
                    listId,
                    formatId,
                    defaultData,
                    false, 
                    isReadOnly,
                    isLocked);
                // GlobalName stays the C# property name, which UpgradePropertySetDefinition
                // matches on, while Name becomes the label from GetPropertyDisplayName.
                def.Name = GetPropertyDisplayName(property);

                propertySetDef.Definitions.Add(def);
                propertySetDef.SetDisplayOrder(def, order++);
            }

            // Internal properties that are not exposed through PropertyInfo.
            // Property "GUID"
            var guidDef = CreatePropertyDefinition("GUID", DataType.Text, ObjectId.Null,
                formats[PropertyFormatType.Standard],
                "", false, true, true);
            // GUID is hidden, read-only and locked, and gets no display order.
            propertySetDef.Definitions.Add(guidDef);

            // Property "Priority"
            if (toolType == ToolType.Zone)
            {
                // Only zones get Priority. It starts at 0, read-only and hidden, and
                // SetUniquePriorityForZone and GetMinPriority read it by name.
                var priorityDef = CreatePropertyDefinition(PropNames.Priority, DataType.Integer, ObjectId.Null, formats[PropertyFormatType.Standard],
                    0, false, true, true);
                propertySetDef.Definitions.Add(priorityDef);
            }

            // Set Applies to all gf types as None, no applies to.
            var strings = new StringCollection {"None"};
            // UpgradePropertySetDefinition copies this filter and the AppliesToAll value onto
            // stored definitions as well.
            propertySetDef.SetAppliesToFilter(strings, false);
            propertySetDef.AppliesToAll = false;

            // Take record ownership
            ((DictionaryRecord)propertySetDef).IsLocked = true;
        }

        /// <summary>
        /// Uses the Display attribute's Name when one is set, read through GetName, which also
        /// resolves a localized name when the attribute has a ResourceType; otherwise it uses the
        /// C# property name.
        /// </summary>
        public static string GetPropertyDisplayName(PropertyInfo info)
        {
            DisplayAttribute displayAttribute = info.GetCustomAttribute<DisplayAttribute>();
            if (displayAttribute != null && displayAttribute.Name != null)
            {
                return displayAttribute.GetName();
            }
            return info.Name;
        }

        /// <summary>
        /// Falls back to Standard for a property without a PropertyDataFormat attribute, or one
        /// whose format is not among the drawing's formats; if Standard itself is missing, the
        /// final lookup throws KeyNotFoundException.
        /// </summary>
        private static ObjectId GetFormatId(PropertyInfo info, Dictionary<PropertyFormatType, ObjectId> formats)
        {
            PropertyFormatType formatType = PropertyFormatType.Standard;
            PropertyDataFormat customFormat = info.GetCustomAttribute<PropertyDataFormat>();
            if (customFormat != null)
            {
                // Use format provided by property
                formatType = customFormat.Type;
                if (!formats.ContainsKey(formatType))
                {
                    // don't know how to support this one, fallback to normal
                    formatType = PropertyFormatType.Standard;
                }
            }
            return formats[formatType];
        }
    }

}
