/*
 * Writes grading results into the drawing as Civil 3D feature lines and COGO points, and keeps
 * them in step with earlier runs. The public entry points resolve or create the target site or
 * point group, save the chosen options as model data, and then call the ObjectId overloads. Those
 * overloads match each source item against output recorded in the output dictionary. The match key
 * is a SHA1 hash of the item's reference data, or its guid as a fallback. Matched entities are
 * replaced or moved, unmatched items create new entities, and recorded entities left unmatched are
 * erased. Every method works through the transaction and the output dictionary set up in the
 * constructor, so that transaction must stay open for all calls on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using CivilApp = Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.Civil.Brirono
{
    public partial class GfOutputUpdater
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Holds the record of output entities from earlier runs; the existing-id lookups and the
        /// SetGuid calls below read and write it.
        /// </summary>
        private readonly GfOutputDictionary outputDict;
        private readonly FeatureLineDataSource featureLineSource;
        private readonly PointDataSource pointSource;
        private readonly Document doc;
        /// <summary>
        /// Every GetObject, AddNewlyCreatedDBObject and the dictionary itself work through this one
        /// transaction.
        /// </summary>
        private readonly Transaction t;

        public GfOutputUpdater(FeatureLineDataSource featureLineSource, PointDataSource pointSource, 
            Document doc, Transaction t)
        {
            this.featureLineSource = featureLineSource;
            this.pointSource = pointSource;
            this.doc = doc;
            this.t = t;
            outputDict = new GfOutputDictionary(doc.Database, t, true);
        }

        /// <summary>
        /// An empty site name yields ObjectId.Null, so the feature lines are created without a
        /// site. The method returns false only when a named site is neither found nor created. It
        /// then delegates with an empty name prefix, so matching and naming rely on reference data
        /// alone.
        /// </summary>
        public bool UpdateToSite(string siteName, string styleName, bool addNew, FeatureWeedData weedData)
        {
            ObjectId siteId;
            if (!GetTargetSiteId(siteName, addNew, out siteId))
            {
                return false;
            }
            if (addNew)
            {
                FeatureOptions featureOptions = new FeatureOptions(doc.Database, t);
                featureOptions.SetOptions(FeatureOptions.FeatureType.FeatureLine, siteId, styleName);
            }
            else
            {
                // The site id is stored only when a site name was given, while the style id is
                // stored in both cases.
                if (siteId != ObjectId.Null)
                {
                    GfModelData.SetModelProperty(doc.Database, t, GfModelData.LAST_GO_SITE_ID, siteId);
                }
                GfModelData.SetModelProperty(doc.Database, t, GfModelData.LAST_FL_STYLE_ID,
                    FeatureOptions.GetIdByName(t, styleName, CivilApp.CivilApplication.ActiveDocument.Styles.FeatureLineStyles));
            }
            return UpdateToSite(siteId, styleName, string.Empty, weedData);
        }

        /// <summary>
        /// Used for output with no site, where a name prefix tells this output apart. With addNew,
        /// the prefix joins the stored prefix list and the stored counter moves past every
        /// generated prefix already in that list. For example, if the counter is 1 and the prefixes
        /// for 1 and 2 are both listed, 3 is stored.
        /// </summary>
        public bool UpdateToFeaturelines(string styleName, string featureLineNamePrefx, bool addNew, FeatureWeedData weedData)
        {
            if (addNew)
            {
                List<string> prefixes;
                if (!GfModelData.GetModelProperty(doc.Database, t, GfModelData.GO_NAME_PREFIX_LIST, out prefixes))
                {
                    prefixes = new List<string>();
                }
                prefixes.Add(featureLineNamePrefx);
                GfModelData.SetModelProperty(doc.Database, t, GfModelData.GO_NAME_PREFIX_LIST, prefixes);
                int prefixCounter;     // next counter number
                if (!GfModelData.GetModelProperty(doc.Database, t, GfModelData.GO_NAME_PREFIX_COUNTER, out prefixCounter))
                {
                    // A counter never stored starts at 1.
                    prefixCounter = 1;
                }
                string counterPrefx = FeatureOptions.GetFeatureLineNamePrefix(prefixCounter);
                while (prefixes.Contains(counterPrefx))
                {
                    counterPrefx = FeatureOptions.GetFeatureLineNamePrefix(++prefixCounter);
                }
                GfModelData.SetModelProperty(doc.Database, t, GfModelData.GO_NAME_PREFIX_COUNTER, prefixCounter);
            }
            GfModelData.SetModelProperty(doc.Database, t, GfModelData.LAST_GO_NAME_PREFIX, featureLineNamePrefx);
            GfModelData.SetModelProperty(doc.Database, t, GfModelData.LAST_FL_STYLE_ID, FeatureOptions.GetIdByName(t, styleName, CivilApp.CivilApplication.ActiveDocument.Styles.FeatureLineStyles));
            // ObjectId.Null as the site makes each feature line siteless and sends the prefix on
            // for matching and naming.
            return UpdateToSite(ObjectId.Null, styleName, featureLineNamePrefx, weedData);
        }

        /// <summary>
        /// Matches every subpolyline of every source item against existing output. Each match is
        /// removed from the lookup, so whatever remains after the loop is erased. A failed creation
        /// returns false at once, which skips the erase sweep and CleanGuids while keeping the
        /// changes already made in the transaction.
        /// </summary>
        public bool UpdateToSite(ObjectId siteId, string styleName, string featureLineNamePrefx, FeatureWeedData weedData)
        {
            Database db = doc.Database;

            // Entries are looked up below both by SHA1 hash values and by source guids.
            Dictionary<string, ObjectId> exitingFeatures = outputDict.GetExistingFeatureLineIds(siteId, featureLineNamePrefx);

            // Model space is opened for write because CreateFeatureLineFrom appends a temporary
            // polyline to it.
            var blockTableRecord = t.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite) as BlockTableRecord;

            // The style is resolved once for the whole run rather than once per feature line.
            ObjectId styleId = GetOrAddFeatureLineStyleId(styleName);
            foreach (var featureSource in featureLineSource.Items)
            {
                // A source item may hold several subpolylines, each becoming its own feature line;
                // FlagsCollection is indexed in parallel with them.
                var subpolylines = featureSource.SubPolylines;
                int polysize = subpolylines.Length;
                for (int ipoly = 0; ipoly < polysize; ++ipoly)
                {
                    // Divide produces the PI points, which define the geometry, and the elevation
                    // points that are inserted afterwards.
                    var simplifier = new FeaturePointsProcessor(subpolylines[ipoly],
                        featureSource.FlagsCollection[ipoly], weedData);
                    simplifier.Divide();
                    var newId = CreateFeatureLineFrom(simplifier.PIPoints, simplifier.ElevationPoints, siteId, blockTableRecord);
                    // A null id means zero length or a failure during creation, and the whole
                    // update stops here.
                    if (newId.IsNull)
                    {
                        return false;
                    }
                    FeatureLine featureLine = t.GetObject(newId, OpenMode.ForWrite) as FeatureLine;
                    if (featureLine == null)
                    {
                        return false;
                    }
                    featureLine.StyleId = styleId;      // WARNNG: this does not apply visibility property
                    string suffix = "";
                    // Only split items get a suffix. For example, three pieces give "-3-1", "-3-2"
                    // and "-3-3", while an unsplit item keeps an empty suffix and so an unsuffixed
                    // key.
                    if (polysize > 1)
                    {
                        suffix = String.Format("-{0}-{1}", polysize, ipoly + 1);
                    }
                    ObjectId existingId;
                    // The key joins the prefix, ReferenceId, Category and suffix, so another
                    // category or another split piece of the same reference gets a separate key.
                    var hashValue = BrironoController.GenerateSHA1(featureLineNamePrefx + featureSource.ReferenceId + featureSource.Category + suffix);
                    bool foundByHashValue = exitingFeatures.TryGetValue(hashValue, out existingId);

                    bool foundExEntityByGuid = false;
                    // A guid is one key per source item, so it cannot pick out the individual
                    // pieces of a split item.
                    if (!foundByHashValue && polysize == 1)    // Does not apply to fearures that were split (subpolylines > 1)
                    {
                        foundExEntityByGuid = exitingFeatures.TryGetValue(featureSource.Guid, out existingId);
                    }
                    if (foundByHashValue || foundExEntityByGuid) // On existing entity's name (by hash or guid)
                    {
                        // SwapIdWith, with xdata and extension dictionaries swapped as well, gives
                        // the new geometry the old entity's id and handle. The old entity's name
                        // is read before it is erased and then carried over.
                        FeatureLine exitingFeatureLine = t.GetObject(existingId, OpenMode.ForWrite) as FeatureLine;
                        exitingFeatureLine.SwapIdWith(newId, true, true);
                        string name = exitingFeatureLine.Name;
                        exitingFeatureLine.Erase();
                        // The matched key is removed so the final sweep does not erase this
                        // entity.
                        exitingFeatures.Remove(foundByHashValue ? hashValue : featureSource.Guid);
                        featureLine.Name = name;
                        // A guid match gets re-recorded under the hash, so later runs can match it
                        // by hash; after the swap the handle is the old entity's.
                        if (foundExEntityByGuid)
                        {
                            outputDict.SetGuid(featureLine.Handle.ToString(), hashValue);
                        }
                    }
                    else
                    {
                        // The name at this point is the random guid given at creation. The loop
                        // below uses it to tell whether a name assignment took effect.
                        string oldName = featureLine.Name;

                        // The base is prefix plus ReferenceName, followed by a space and the
                        // Category when the Category is not empty.
                        string newNameBase = featureSource.Category == "" ?
                            featureLineNamePrefx + featureSource.ReferenceName :
                            String.Format(featureLineNamePrefx + featureSource.ReferenceName + " {0}", featureSource.Category);
                        // The loop treats a name that stays equal to oldName as a rejected
                        // assignment and tries "base(1)", "base(2)" and so on, each with the
                        // suffix. For example, "PadA-2-1" is followed by "PadA(1)-2-1".
                        int index = 0;
                        do
                        {
                            var name = index == 0 ? newNameBase : String.Format("{0}({1})", newNameBase, index);
                            name += suffix;
                            featureLine.Name = name;
                            index++;
                        } while (featureLine.Name == oldName);

                        // New entities are recorded under their hash key so the next run finds
                        // them.
                        outputDict.SetGuid(featureLine.Handle.ToString(), hashValue);
                    }
                }
            }

            // These are recorded entities whose source item no longer exists in this run.
            foreach (var existingId in exitingFeatures.Values)
            {
                FeatureLine existingFeatureLine = t.GetObject(existingId, OpenMode.ForWrite) as FeatureLine;
                existingFeatureLine.Erase();
            }

            outputDict.CleanGuids();

            return true;
        }

        // PGDV-757: Creating a style that hides plan and model objects permanently.
        private ObjectId GetOrAddFeatureLineStyleId(string styleName)
        {
            // Returns ObjectId.Null when there is no Civil document or the new style cannot be
            // opened. An existing style is returned as it is, with its visibility left unchanged.
            ObjectId styleId = ObjectId.Null;
            var civilDoc = CivilApp.CivilDocument.GetCivilDocument(doc.Database);
            if (civilDoc != null)
            {
                var styles = civilDoc.Styles.FeatureLineStyles;
                if (styles.Contains(styleName))
                {
                    styleId = styles[styleName];
                }
                else
                {
                    // A newly added style gets its plan and model display hidden.
                    ObjectId newStyleId = styles.Add(styleName);
                    FeatureLineStyle newStyle = t.GetObject(newStyleId, OpenMode.ForWrite) as FeatureLineStyle;
                    if (newStyle != null)
                    {
                        DisplayStyle dStylePlan = newStyle.GetFeatureLineDisplayStylePlan();
                        if (dStylePlan != null)
                        {
                            dStylePlan.Visible = false;
                        }
                        DisplayStyle dStyleModel = newStyle.GetFeatureLineDisplayStyleModel();
                        if (dStyleModel != null)
                        {
                            dStyleModel.Visible = false;
                        }
                        styleId = newStyleId;
                    }
                }
            }
            return styleId;
        }

        // PGDV-757: Creating a style that hides plan and model objects permanently.
        private ObjectId GetOrAddPointStyleId(string styleName)
        {
            // Mirrors GetOrAddFeatureLineStyleId for point styles, hiding only the Symbol display
            // component of a new style.
            ObjectId styleId = ObjectId.Null;
            var civilDoc = CivilApp.CivilDocument.GetCivilDocument(doc.Database);
            if (civilDoc != null)
            {
                var styles = civilDoc.Styles.PointStyles;
                if (styles.Contains(styleName))
                {
                    styleId = styles[styleName];
                }
                else
                {
                    ObjectId newStyleId = styles.Add(styleName);
                    PointStyle newStyle = t.GetObject(newStyleId, OpenMode.ForWrite) as PointStyle;
                    if (newStyle != null)
                    {
                        DisplayStyle dStylePlan = newStyle.GetDisplayStylePlan(PointDisplayStyleType.Symbol);
                        if (dStylePlan != null)
                        {
                            dStylePlan.Visible = false;
                        }
                        DisplayStyle dStyleModel = newStyle.GetDisplayStyleModel(PointDisplayStyleType.Symbol);
                        if (dStyleModel != null)
                        {
                            dStyleModel.Visible = false;
                        }
                        styleId = newStyleId;
                    }
                }
            }
            return styleId;
        }

        /// <summary>
        /// Reads a flat x,y,z array, ignoring one or two trailing values; for example, 7 values
        /// give 2 points. A point whose XY matches the last kept point within 0.0001 is dropped,
        /// whatever its Z.
        /// </summary>
        private static Point3dCollection GetPoint3ds(double[] geomCoords)
        {
            var output = new Point3dCollection();
            int npoints = geomCoords.Length / 3;
            for (int i = 0; i < npoints; ++i)
            {
                var newPoint = new Point3d(geomCoords[i * 3], geomCoords[i * 3 + 1], geomCoords[i * 3 + 2]);

                if (output.Count == 0 || !GradingGeometry.FuzzyEqual2d(output[output.Count - 1], newPoint, 0.0001))
                    output.Add(newPoint);
            }
            return output;
        }

        /// <summary>
        /// Adds up plan (XY) length and returns true as soon as the total exceeds
        /// GfGeTolerance.Point. Fewer than two points, or points that differ only in Z, give false.
        /// </summary>
        private bool IsValidLength(Point3dCollection piPoints)
        {
            double len = 0.0;
            for (int ipt = 0; ipt < piPoints.Count - 1; ipt++)
            {
                var p0 = new Point2d(piPoints[ipt].X, piPoints[ipt].Y);
                var p1 = new Point2d(piPoints[ipt + 1].X, piPoints[ipt + 1].Y);
                len += p0.GetDistanceTo(p1);
                if (len > GfGeTolerance.Point)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a temporary open Polyline3d in model space, creates a feature line from it (in
        /// the site when one is given), and adds the elevation points. The polyline is erased on
        /// every path. An exception is logged rather than rethrown, and the id returned is whatever
        /// FeatureLine.Create had produced before the exception, which may still be null.
        /// </summary>
        private ObjectId CreateFeatureLineFrom(Point3dCollection piPoints, Point3dCollection elPoints, ObjectId siteId, BlockTableRecord blockTr)
        {
            ObjectId newId = ObjectId.Null;

            // PGDV-1507: Skipping the creation of a feature line with zero length.
            if (!IsValidLength(piPoints))
            {
                Logger.Error("Feature line has zero length. Failed to create new feature line.");
                return newId;
            }

            var polyline3d = new Polyline3d(Poly3dType.SimplePoly, piPoints, false);   //false - open. Otherwise, it will be closed when more than 1 points.
            // The polyline must be in the database and known to the transaction before
            // FeatureLine.Create can take its id.
            var idOutput = blockTr.AppendEntity(polyline3d);
            t.AddNewlyCreatedDBObject(polyline3d, true);

            try
            {
                if (siteId.IsNull)
                {
                    // A fresh guid string gives the new feature line a name that no other entity
                    // is already using.
                    newId = FeatureLine.Create(Guid.NewGuid().ToString(), idOutput);
                }
                else
                {
                    newId = FeatureLine.Create(Guid.NewGuid().ToString(), idOutput, siteId);
                }
                if (elPoints.Count > 0)
                {
                    FeatureLine featureLine = t.GetObject(newId, OpenMode.ForWrite) as FeatureLine;
                    featureLine.InsertElevationPoints(elPoints);
                }
            }
            catch (System.Exception e)
            {
                Logger.Error("Exception when creating feature line: " + e.ToString());
            }
            polyline3d.Erase();
            return newId;
        }

        private ObjectId GetSiteByName(string siteName)
        {
            return GetSiteByName(siteName, doc.Database, t);
        }

        /// <summary>
        /// Returns ObjectId.Null when no point group has that name.
        /// </summary>
        private ObjectId GetPointGroupByName(string groupName)
        {
            ObjectId pntGrpId = ObjectId.Null;
            CivilApp.CivilDocument civilDoc = CivilApp.CivilDocument.GetCivilDocument(doc.Database);
            if (civilDoc.PointGroups.Contains(groupName))
            {
                pntGrpId = civilDoc.PointGroups[groupName];
            }
            return pntGrpId;
        }

        /// <summary>
        /// An empty name returns true with ObjectId.Null, meaning no site. Otherwise the site is
        /// looked up by name, created when addNew is set, and the result is true only if an id was
        /// obtained.
        /// </summary>
        private bool GetTargetSiteId(string siteName, bool addNew, out ObjectId siteId)
        {
            siteId = ObjectId.Null;

            if (siteName.Length == 0)    // None
            {
                return true;
            }

            siteId = GetSiteByName(siteName);
            if (addNew && siteId == ObjectId.Null)
            {
                var civilDoc = CivilApp.CivilDocument.GetCivilDocument(doc.Database);
                siteId = Site.Create(civilDoc, siteName);
            }
            return (siteId != ObjectId.Null);
        }

        /// <summary>
        /// Same rule as GetTargetSiteId, applied to point groups.
        /// </summary>
        private bool GetTargetPointGroupId(string groupName, bool addNew, out ObjectId groupId)
        {
            groupId = ObjectId.Null;

            if (groupName.Length == 0)    // None
            {
                return true;
            }

            groupId = GetPointGroupByName(groupName);
            if (addNew && groupId == ObjectId.Null)
            {
                var civilDoc = CivilApp.CivilDocument.GetCivilDocument(doc.Database);
                groupId = civilDoc.PointGroups.Add(groupName);
            }
            return (groupId != ObjectId.Null);
        }

        /// <summary>
        /// Compresses the sorted numbers into the group's include list as comma-separated ranges.
        /// For example, {1,2,3,7,9,10} becomes "1-3,7,9-10". A startNumber of 0 marks that no range
        /// is open yet, and nothing happens for an empty set or a null group.
        /// </summary>
        private void UpdatePointNumbers(PointGroup group, SortedSet<uint> numbers)
        {
            if (numbers.Count > 0 && group != null) 
            {
                uint startNumber = 0;
                uint currNumber = 0;
                string incNum = "";
                foreach (var num in numbers)
                {
                    if (startNumber == 0)
                    {
                        startNumber = num;
                        currNumber = num;
                    }
                    else if (num - currNumber == 1)
                    {
                        currNumber = num;
                    }
                    else
                    {
                        if (incNum.Length != 0)
                        {
                            incNum += ",";
                        }
                        incNum += (currNumber == startNumber) ? string.Format("{0}", startNumber) : string.Format("{0}-{1}", startNumber, currNumber);
                        startNumber = num;
                        currNumber = num;
                    }
                }
                // The last open range is still pending after the loop and is appended here.
                if (incNum.Length != 0)
                {
                    incNum += ",";
                }
                incNum += (currNumber == startNumber) ? string.Format("{0}", startNumber) : string.Format("{0}-{1}", startNumber, currNumber);

                // The include list is replaced as a whole, and Update then refreshes the group's
                // membership from the new query.
                StandardPointGroupQuery pgquery = group.GetQuery() as StandardPointGroupQuery;
                pgquery.IncludeNumbers = incNum;
                group.SetQuery(pgquery);
                group.Update();
            }
        }

        /// <summary>
        /// Point-group counterpart of the string UpdateToSite: it resolves or creates the group and
        /// stores the options. It returns false only when a named group is neither found nor
        /// created.
        /// </summary>
        public bool UpdateToPointGroup(string groupName, string styleName, bool addNew)
        {
            ObjectId groupId;
            if (!GetTargetPointGroupId(groupName, addNew, out groupId))
            {
                return false;
            }
            if (addNew)
            {
                FeatureOptions featureOptions = new FeatureOptions(doc.Database, t);
                featureOptions.SetOptions(FeatureOptions.FeatureType.Point, groupId, styleName);
            }
            else
            {
                if (groupId != ObjectId.Null)
                {
                    GfModelData.SetModelProperty(doc.Database, t, GfModelData.LAST_GO_POINT_GROUP_ID, groupId);
                }
                GfModelData.SetModelProperty(doc.Database, t, GfModelData.LAST_POINT_STYLE_ID,
                    FeatureOptions.GetIdByName(t, styleName, CivilApp.CivilApplication.ActiveDocument.Styles.PointStyles));
            }

            return UpdateToPointGroup(groupId, styleName);
        }

        /// <summary>
        /// Every source point either updates its matched COGO point in place or creates a new one
        /// with a unique name. Unmatched recorded points are erased. When a group exists, its
        /// include list is rewritten to hold its current numbers plus the new ones and minus the
        /// erased ones.
        /// </summary>
        public bool UpdateToPointGroup(ObjectId groupId, string styleName)
        {
            Database db = doc.Database;
            CivilApp.CivilDocument civilDoc = CivilApp.CivilDocument.GetCivilDocument(db);

            // Collects the names of every COGO point in the drawing, not only those in the target
            // group, so new names avoid all of them.
            SortedSet<string> pointNames = new SortedSet<string>();
            foreach (var pointId in civilDoc.CogoPoints)
            {
                string pointName = ((CogoPoint)t.GetObject(pointId, OpenMode.ForRead)).PointName;
                if (pointName.Length > 0)
                {
                    pointNames.Add(pointName);
                }
            }

            PointGroup pg = null;
            var pointNumbers = new SortedSet<uint>();
            if(groupId != ObjectId.Null)
            {
                pg = t.GetObject(groupId, OpenMode.ForWrite) as PointGroup;
                // Starts from the group's current members so that rewriting the include list keeps
                // them.
                foreach (var num in pg.GetPointNumbers())
                {
                    pointNumbers.Add(num);
                }
            }

            var exitigPoints = outputDict.GetExistingPointIds(groupId);

            var styleId = GetOrAddPointStyleId(styleName);

            foreach (var sourceItem in pointSource.Items)
            {
                ObjectId existingId;
                // Unlike the feature line key, this one hashes only the ReferenceId, with no
                // prefix or category.
                var hashValue = BrironoController.GenerateSHA1(sourceItem.ReferenceId);
                bool foundByHashValue = exitigPoints.TryGetValue(hashValue, out existingId);
                bool foundExEntityByGuid = false;
                if (!foundByHashValue)
                {
                    foundExEntityByGuid = exitigPoints.TryGetValue(sourceItem.Guid, out existingId);
                }
                if (foundByHashValue || foundExEntityByGuid)
                {
                    // Matched points keep their identity and number, and only their coordinates
                    // and style change.
                    CogoPoint existingPoint = t.GetObject(existingId, OpenMode.ForWrite) as CogoPoint;
                    existingPoint.Easting = sourceItem.Point.X;
                    existingPoint.Northing = sourceItem.Point.Y;
                    existingPoint.Elevation = sourceItem.Point.Z;
                    existingPoint.StyleId = styleId;
                    exitigPoints.Remove(foundByHashValue ? hashValue : sourceItem.Guid);
                    if (foundExEntityByGuid)
                    {
                        outputDict.SetGuid(existingPoint.Handle.ToString(), hashValue);
                    }
                }
                else
                {
                    ObjectId pointId = CivilApp.CivilDocument.GetCivilDocument(db).CogoPoints.Add(sourceItem.Point, false);
                    CogoPoint newPoint = t.GetObject(pointId, OpenMode.ForWrite) as CogoPoint;
                    string name = sourceItem.ReferenceName;
                    int suffix = 0;
                    // For example, if both "P1" and "P1(1)" are taken, the new point is named
                    // "P1(2)".
                    while (pointNames.Contains(name))
                    {
                        name = string.Format("{0}({1})", sourceItem.ReferenceName, ++suffix);
                    }
                    newPoint.PointName = name;
                    // Adding the name here keeps later items in the same run from reusing it.
                    pointNames.Add(name);   //A new OOCreatedPoint name - it is not in civil yet.
                    newPoint.StyleId = styleId;
                    outputDict.SetGuid(newPoint.Handle.ToString(), hashValue);
                    if(pg != null)
                    {
                        pointNumbers.Add(newPoint.PointNumber);
                    }
                }
            }

            foreach (var pointId in exitigPoints.Values)
            {
                var ooPoint = t.GetObject(pointId, OpenMode.ForWrite) as CogoPoint;
                if (pg != null)
                {
                    // An erased point's number is dropped so the rewritten include list does not
                    // name it.
                    pointNumbers.Remove(ooPoint.PointNumber);
                }
                ooPoint.Erase();
            }

            UpdatePointNumbers(pg, pointNumbers);

            return true;
        }
    }
}
