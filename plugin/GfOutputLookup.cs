using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;

namespace Autodesk.Civil.Brirono
{
    public static partial class GfModelData
    {
        /// <summary>
        /// The name of a civil object or style; empty, never null, for anything else.
        /// </summary>
        public static string GetCivilObjectName(Transaction t, ObjectId id)
        {
            if (!id.IsValid || id.IsErased)
                return string.Empty;
            DBObject obj = t.GetObject(id, OpenMode.ForRead);
            string name = obj switch
            {
                Autodesk.Civil.DatabaseServices.Entity entity => entity.Name,
                StyleBase style => style.Name,
                Site site => site.Name,
                PointGroup group => group.Name,
                _ => null,
            };
            return name ?? string.Empty;
        }
    }

    public partial class GfOutputDictionary
    {
        /// <summary>
        /// The feature lines of a site, or the siteless ones for a null site.
        /// </summary>
        public ObjectIdCollection GetAllFeaureLineIds(ObjectId siteId)
        {
            if (siteId.IsNull)
            {
                return CivilDocument.GetCivilDocument(db).GetSitelessFeatureLineIds();
            }
            var site = t.GetObject(siteId, OpenMode.ForRead) as Site;
            return site != null ? site.GetFeatureLineIds() : new ObjectIdCollection();
        }
    }

    public partial class GfOutputUpdater
    {
        /// <summary>
        /// The site of that name, ObjectId.Null when there is none.
        /// </summary>
        public static ObjectId GetSiteByName(string siteName, Database db, Transaction t)
        {
            foreach (ObjectId siteId in CivilDocument.GetCivilDocument(db).GetSiteIds())
            {
                if (GfModelData.GetCivilObjectName(t, siteId) == siteName)
                    return siteId;
            }
            return ObjectId.Null;
        }
    }
}
