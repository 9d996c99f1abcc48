/*
 * Reports whether the feature lines just produced would overlap feature lines already in the
 * drawing for which the output dictionary holds no guid. Each such line's 2D geometry is rebuilt
 * as points at elevation 0 and tested with FeatureLineDataSource.OverlapWith. The check stops at
 * the first overlap.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono
{
    public class GfFeatureLineOverlapChecker
    {
        private readonly FeatureLineDataSource featureLineSource;
        private readonly Document doc;
        public GfFeatureLineOverlapChecker(FeatureLineDataSource featureLineSource, Document doc)
        {
            this.featureLineSource = featureLineSource;
            this.doc = doc;
        }

        public bool OverlapWithExistingSite(string siteName)
        {
            using (SafeTransaction t = SafeTransaction.GetTransaction(doc.Database, true))
            {
                GfOutputDictionary outputDictionary = new GfOutputDictionary(doc.Database, t.Trans, false);

                ObjectId siteId = ObjectId.Null;
                // An empty name leaves siteId null; a given name that matches no site ends the
                // check with false.
                if (siteName.Length > 0)
                {
                    siteId = GfOutputUpdater.GetSiteByName(siteName, doc.Database, t.Trans);
                    if (siteId == ObjectId.Null)
                    {
                        return false;
                    }
                }

                var featureLineIds = outputDictionary.GetAllFeaureLineIds(siteId);
                foreach (ObjectId id in featureLineIds)
                {
                    DBObject dBObject = t.GetObject(id, OpenMode.ForRead);
                    if (dBObject is not null)
                    {
                        string guid;
                        // Lines whose handle already has a guid in the dictionary are skipped;
                        // only lines without one are compared.
                        if (outputDictionary.GetGuid(dBObject.Handle.ToString(), out guid) == false)
                        {
                            double[] doubs = GradingGeometry.GetGeometry(dBObject);
                            // Geometry comes as x,y pairs, so the point count is half the array
                            // length.
                            int ptNbr = doubs.Length / 2;
                            Point3dCollection points = new Point3dCollection();
                            for (int i = 0; i < ptNbr; i++)
                            {
                                points.Add(new Point3d(doubs[i * 2], doubs[i * 2 + 1], 0));
                            }
                            if (featureLineSource.OverlapWith(points))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            // Reached when no compared line overlaps.
            return false;
        }
    }
}
