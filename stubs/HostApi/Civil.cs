// Stand-in for the CAD host's API (Autodesk.Civil, Autodesk.Civil.ApplicationServices, Autodesk.Civil.DatabaseServices[.Styles], Autodesk.Civil.Settings), written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.DatabaseServices.Styles;
using Autodesk.Civil.Settings;

namespace Autodesk.Civil
{
    /// <summary>Thrown when a location is not on the entity (e.g. outside a surface).</summary>
    public partial class PointNotOnEntityException : ArgumentException
    {
        public PointNotOnEntityException()
            : base("The point is not on the entity.")
        {
        }
    }

    /// <summary>Shared plumbing of the civil stand-ins: opening, appending and finding objects.</summary>
    internal static partial class CivilStore
    {
        /// <summary>Appends an entity to model space (tracked by the active transaction, if any).</summary>
        internal static ObjectId AppendToModelSpace(Database db, Autodesk.AutoCAD.DatabaseServices.Entity entity)
        {
            var ms = (BlockTableRecord)db.GetDBObject(SymbolUtilityServices.GetBlockModelSpaceId(db));
            return ms.AppendEntity(entity);
        }

        /// <summary>Adds a non-graphical civil object (site, point group, style) to the drawing.</summary>
        internal static ObjectId AddObject(Database db, DBObject obj)
        {
            return db.AddObject(obj, db.NamedObjectsDictionaryId);
        }

        /// <summary>The drawing's live objects of a type, in handle order.</summary>
        internal static IEnumerable<T> All<T>(Database db) where T : DBObject
        {
            if (db == null)
            {
                return Enumerable.Empty<T>();
            }
            return db.AllObjects.OfType<T>().Where(o => !o.IsErased).ToList();
        }

        internal static ObjectIdCollection Ids<T>(IEnumerable<T> objects) where T : DBObject
        {
            var ids = new ObjectIdCollection();
            foreach (T o in objects)
            {
                ids.Add(o.ObjectId);
            }
            return ids;
        }

        internal static Point3dCollection ToCollection(IEnumerable<Point3d> points)
        {
            var c = new Point3dCollection();
            foreach (Point3d p in points)
            {
                c.Add(p);
            }
            return c;
        }
    }
}

namespace Autodesk.Civil.ApplicationServices
{
    public static partial class CivilApplication
    {
        /// <summary>The civil document of the host's active drawing (null when none).</summary>
        public static CivilDocument ActiveDocument
        {
            get
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                return doc == null ? null : CivilDocument.GetCivilDocument(doc.Database);
            }
        }
    }

    /// <summary>The civil side of one drawing (one per Database).</summary>
    public partial class CivilDocument
    {
        private static readonly ConditionalWeakTable<Database, CivilDocument> s_documents =
            new ConditionalWeakTable<Database, CivilDocument>();

        private readonly Database m_db;

        private CivilDocument(Database db)
        {
            m_db = db;
            CogoPoints = new CogoPointCollection(db);
            PointGroups = new PointGroupCollection(db);
            Styles = new StylesRoot(db);
            Settings = new SettingsRoot(this);
        }

        public static CivilDocument GetCivilDocument(Database db)
        {
            if (db == null)
            {
                return null;
            }
            return s_documents.GetValue(db, d => new CivilDocument(d));
        }

        internal Database Database
        {
            get { return m_db; }
        }

        public CogoPointCollection CogoPoints { get; }

        public PointGroupCollection PointGroups { get; }

        public StylesRoot Styles { get; }

        public SettingsRoot Settings { get; }

        public ObjectIdCollection GetSiteIds()
        {
            return CivilStore.Ids(CivilStore.All<Site>(m_db));
        }

        public ObjectIdCollection GetSitelessFeatureLineIds()
        {
            return CivilStore.Ids(CivilStore.All<FeatureLine>(m_db).Where(f => f.SiteId.IsNull));
        }

        public ObjectIdCollection GetSurfaceIds()
        {
            return CivilStore.Ids(CivilStore.All<TinSurface>(m_db));
        }
    }

    public partial class StylesRoot
    {
        internal StylesRoot(Database db)
        {
            FeatureLineStyles = new FeatureLineStyleCollection(db);
            PointStyles = new PointStyleCollection(db);
            SurfaceStyles = new SurfaceStyleCollection(db);
        }

        public FeatureLineStyleCollection FeatureLineStyles { get; }

        public PointStyleCollection PointStyles { get; }

        public SurfaceStyleCollection SurfaceStyles { get; }
    }
}

namespace Autodesk.Civil.Settings
{
    /// <summary>A setting's value; until set it follows its default.</summary>
    public partial class Property<T>
    {
        private readonly Func<T> m_default;
        private bool m_isSet;
        private T m_value;

        internal Property(Func<T> defaultValue)
        {
            m_default = defaultValue;
        }

        public T Value
        {
            get { return m_isSet ? m_value : (m_default != null ? m_default() : default(T)); }
            set
            {
                m_value = value;
                m_isSet = true;
            }
        }
    }

    public partial class SettingsRoot
    {
        private readonly CivilDocument m_doc;
        private readonly Dictionary<Type, object> m_settings = new Dictionary<Type, object>();

        internal SettingsRoot(CivilDocument doc)
        {
            m_doc = doc;
        }

        public T GetSettings<T>() where T : class
        {
            object settings;
            if (!m_settings.TryGetValue(typeof(T), out settings))
            {
                if (typeof(T) == typeof(SettingsGrading))
                {
                    settings = new SettingsGrading(m_doc);
                }
                else if (typeof(T) == typeof(SettingsPoint))
                {
                    settings = new SettingsPoint(m_doc);
                }
                else if (typeof(T) == typeof(SettingsSurface))
                {
                    settings = new SettingsSurface(m_doc);
                }
                else
                {
                    // Only grading, point and surface settings exist in this stub, so any other
                    // settings type throws here, though Civil 3D offers many more.
                    throw new ArgumentException("No settings of type " + typeof(T).Name);
                }
                m_settings[typeof(T)] = settings;
            }
            return (T)settings;
        }
    }

    public partial class SettingsGrading
    {
        internal SettingsGrading(CivilDocument doc)
        {
            Styles = new SettingsStyles(doc);
        }

        public SettingsStyles Styles { get; }

        public partial class SettingsStyles
        {
            internal SettingsStyles(CivilDocument doc)
            {
                FeatureLineStyleId = new Property<ObjectId>(() => doc.Styles.FeatureLineStyles.StandardId());
            }

            public Property<ObjectId> FeatureLineStyleId { get; }
        }
    }

    public partial class SettingsPoint
    {
        internal SettingsPoint(CivilDocument doc)
        {
            Styles = new SettingsStyles(doc);
        }

        public SettingsStyles Styles { get; }

        public partial class SettingsStyles
        {
            internal SettingsStyles(CivilDocument doc)
            {
                PointStyleId = new Property<ObjectId>(() => doc.Styles.PointStyles.StandardId());
            }

            public Property<ObjectId> PointStyleId { get; }
        }
    }

    public partial class SettingsSurface
    {
        internal SettingsSurface(CivilDocument doc)
        {
            Styles = new SettingsStyles(doc);
        }

        public SettingsStyles Styles { get; }

        public partial class SettingsStyles
        {
            internal SettingsStyles(CivilDocument doc)
            {
                SurfaceStyleId = new Property<ObjectId>(() => doc.Styles.SurfaceStyles.StandardId());
            }

            public Property<ObjectId> SurfaceStyleId { get; }
        }
    }
}

namespace Autodesk.Civil.DatabaseServices.Styles
{
    /// <summary>
    /// Only Symbol is defined in this stub; the Civil 3D enum has further point components, such as
    /// labels.
    /// </summary>
    public enum PointDisplayStyleType
    {
        Symbol
    }

    /// <summary>How one component of a style is drawn.</summary>
    public partial class DisplayStyle
    {
        /// <summary>
        /// Only visibility is modelled; Civil 3D display styles also carry layer, color, linetype
        /// and lineweight.
        /// </summary>
        public bool Visible { get; set; } = true;

        internal DisplayStyle Copy()
        {
            return (DisplayStyle)MemberwiseClone();
        }
    }

    /// <summary>A named style of the drawing.</summary>
    public abstract partial class StyleBase : DBObject
    {
        private string m_name = "";

        public string Name
        {
            get { return m_name; }
            set { m_name = value ?? ""; }
        }
    }

    public partial class FeatureLineStyle : StyleBase
    {
        private DisplayStyle m_plan = new DisplayStyle();
        private DisplayStyle m_model = new DisplayStyle();

        public DisplayStyle GetFeatureLineDisplayStylePlan()
        {
            return m_plan;
        }

        public DisplayStyle GetFeatureLineDisplayStyleModel()
        {
            return m_model;
        }

        protected internal override void CopyStateFrom(DBObject other)
        {
            base.CopyStateFrom(other);
            var o = (FeatureLineStyle)other;
            m_plan = o.m_plan.Copy();
            m_model = o.m_model.Copy();
        }
    }

    public partial class PointStyle : StyleBase
    {
        private Dictionary<PointDisplayStyleType, DisplayStyle> m_plan = new Dictionary<PointDisplayStyleType, DisplayStyle>();
        private Dictionary<PointDisplayStyleType, DisplayStyle> m_model = new Dictionary<PointDisplayStyleType, DisplayStyle>();

        public DisplayStyle GetDisplayStylePlan(PointDisplayStyleType type)
        {
            return Get(m_plan, type);
        }

        public DisplayStyle GetDisplayStyleModel(PointDisplayStyleType type)
        {
            return Get(m_model, type);
        }

        private static DisplayStyle Get(Dictionary<PointDisplayStyleType, DisplayStyle> styles, PointDisplayStyleType type)
        {
            DisplayStyle style;
            if (!styles.TryGetValue(type, out style))
            {
                style = new DisplayStyle();
                styles[type] = style;
            }
            return style;
        }

        protected internal override void CopyStateFrom(DBObject other)
        {
            base.CopyStateFrom(other);
            var o = (PointStyle)other;
            m_plan = o.m_plan.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
            m_model = o.m_model.ToDictionary(kv => kv.Key, kv => kv.Value.Copy());
        }
    }

    public partial class SurfaceStyle : StyleBase
    {
    }

    /// <summary>The drawing's styles of one kind, by name. A drawing always has a "Standard" one.</summary>
    public abstract partial class StyleCollectionBase : IEnumerable<ObjectId>
    {
        internal const string StandardName = "Standard";

        private readonly Database m_db;

        internal StyleCollectionBase(Database db)
        {
            m_db = db;
        }

        protected abstract StyleBase NewStyle();

        protected abstract IEnumerable<StyleBase> Styles(Database db);

        public bool Contains(string name)
        {
            return Find(name) != null;
        }

        public ObjectId this[string name]
        {
            get
            {
                StyleBase style = Find(name);
                if (style == null)
                {
                    throw new ArgumentException("No style named " + name);
                }
                return style.ObjectId;
            }
        }

        public ObjectId Add(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A style needs a name.");
            }
            EnsureStandard();
            if (Find(name) != null)
            {
                throw new ArgumentException("A style named " + name + " already exists.");
            }
            StyleBase style = NewStyle();
            style.Name = name;
            return CivilStore.AddObject(m_db, style);
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return List().Select(s => s.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal ObjectId StandardId()
        {
            EnsureStandard();
            StyleBase style = Find(StandardName);
            return style != null ? style.ObjectId : (List().Count > 0 ? List()[0].ObjectId : ObjectId.Null);
        }

        private List<StyleBase> List()
        {
            EnsureStandard();
            return Styles(m_db).ToList();
        }

        private StyleBase Find(string name)
        {
            EnsureStandard();
            return Styles(m_db).FirstOrDefault(s => s.Name == name);
        }

        /// <summary>A drawing without styles of this kind gets its "Standard" one.</summary>
        private void EnsureStandard()
        {
            // Unlike Civil 3D, where reading a style collection adds nothing to the drawing, every
            // lookup here (Contains, the indexer, enumeration, StandardId) first runs this, so a
            // plain read can append a Standard style object.
            if (!Styles(m_db).Any())
            {
                StyleBase style = NewStyle();
                style.Name = StandardName;
                CivilStore.AddObject(m_db, style);
            }
        }
    }

    public partial class FeatureLineStyleCollection : StyleCollectionBase
    {
        internal FeatureLineStyleCollection(Database db)
            : base(db)
        {
        }

        protected override StyleBase NewStyle()
        {
            return new FeatureLineStyle();
        }

        protected override IEnumerable<StyleBase> Styles(Database db)
        {
            return CivilStore.All<FeatureLineStyle>(db);
        }
    }

    public partial class PointStyleCollection : StyleCollectionBase
    {
        internal PointStyleCollection(Database db)
            : base(db)
        {
        }

        protected override StyleBase NewStyle()
        {
            return new PointStyle();
        }

        protected override IEnumerable<StyleBase> Styles(Database db)
        {
            return CivilStore.All<PointStyle>(db);
        }
    }

    public partial class SurfaceStyleCollection : StyleCollectionBase
    {
        internal SurfaceStyleCollection(Database db)
            : base(db)
        {
        }

        protected override StyleBase NewStyle()
        {
            return new SurfaceStyle();
        }

        protected override IEnumerable<StyleBase> Styles(Database db)
        {
            return CivilStore.All<SurfaceStyle>(db);
        }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>Base of the civil drawing objects: a name and a style.</summary>
    public abstract partial class Entity : Autodesk.AutoCAD.DatabaseServices.Curve
    {
        private string m_name = "";
        private ObjectId m_styleId;

        public virtual string Name
        {
            get { return m_name; }
            set
            {
                AssertWriteEnabled();
                m_name = value ?? "";
            }
        }

        public ObjectId StyleId
        {
            get { return m_styleId; }
            set
            {
                AssertWriteEnabled();
                m_styleId = value;
            }
        }
    }

    /// <summary>A 3D line of points (PI points and elevation points), in a site or siteless.</summary>
    public partial class FeatureLine : Entity
    {
        private List<Point3d> m_points = new List<Point3d>();
        private List<bool> m_isElevationPoint = new List<bool>();
        private bool m_closed;
        private ObjectId m_siteId;

        /// <summary>Feature line names are unique within a site (and among siteless lines):
        /// a name another line already has is not taken, the old name stays.</summary>
        public override string Name
        {
            get { return base.Name; }
            set
            {
                string name = value ?? "";
                if (name.Length == 0 || IsNameTaken(name))
                {
                    return;
                }
                base.Name = name;
            }
        }

        /// <summary>The line's plan-and-elevation geometry as a 3D polyline (not in the drawing).</summary>
        public Curve BaseCurve
        {
            get
            {
                if (m_points.Count < 2)
                {
                    return null;
                }
                return new Polyline3d(Poly3dType.SimplePoly, CivilStore.ToCollection(m_points), m_closed);
            }
        }

        /// <summary>The site the line is in; ObjectId.Null when siteless (stand-in helper).</summary>
        public ObjectId SiteId // stand-in helper
        {
            get { return m_siteId; }
        }

        /// <summary>A siteless feature line from a curve of the drawing (the curve is left as is).</summary>
        public static ObjectId Create(string featureLineName, ObjectId entityId)
        {
            return Create(featureLineName, entityId, ObjectId.Null);
        }

        /// <summary>A feature line in the site from a curve of the drawing (the curve is left as is).</summary>
        public static ObjectId Create(string featureLineName, ObjectId entityId, ObjectId siteId)
        {
            Database db = entityId.Database;
            var source = (db != null ? db.GetDBObject(entityId) : null) as Curve;
            if (source == null)
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.WrongObjectType);
            }
            var points = new List<Point3d>();
            bool closed;
            if (source is PolylineBase3d poly)
            {
                closed = poly.Closed;
                foreach (Point3d v in poly.GetVertices())
                {
                    if (points.Count == 0 || !points[points.Count - 1].IsEqualTo(v))
                    {
                        points.Add(v);
                    }
                }
                return FromSource(db, source, featureLineName, points, closed, siteId);
            }
            Curve3d geCurve = source.GetGeCurve();
            if (geCurve == null)
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.InvalidInput);
            }
            closed = geCurve.IsClosed();
            using (Interval interval = geCurve.GetInterval())
            {
                foreach (PointOnCurve3d sample in geCurve.GetSamplePoints(interval.LowerBound, interval.UpperBound, 0.01))
                {
                    if (points.Count == 0 || !points[points.Count - 1].IsEqualTo(sample.Point))
                    {
                        points.Add(sample.Point);
                    }
                }
            }
            return FromSource(db, source, featureLineName, points, closed, siteId);
        }

        private static ObjectId FromSource(Database db, Curve source, string name, List<Point3d> points, bool closed, ObjectId siteId)
        {
            if (closed && points.Count > 1 && points[0].IsEqualTo(points[points.Count - 1]))
            {
                points.RemoveAt(points.Count - 1);
            }
            var line = new FeatureLine();
            line.LayerId = source.LayerId;
            return Add(db, line, name, points, closed, siteId);
        }

        private static ObjectId Add(Database db, FeatureLine line, string name, List<Point3d> points, bool closed, ObjectId siteId)
        {
            if (points.Count < 2)
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DegenerateGeometry);
            }
            if (!siteId.IsNull && !(db.GetDBObject(siteId) is Site))
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.WrongObjectType);
            }
            line.m_points = new List<Point3d>(points);
            line.m_isElevationPoint = points.Select(p => false).ToList();
            line.m_closed = closed;
            line.m_siteId = siteId;
            ObjectId id = CivilStore.AppendToModelSpace(db, line);
            line.Name = name;
            if (line.Name != (name ?? ""))
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.DuplicateKey);
            }
            return id;
        }

        /// <summary>Adds elevation points: each point goes onto the line where its plan position
        /// is nearest, with its own elevation (a point on an existing point sets that one's elevation).</summary>
        public void InsertElevationPoints(Point3dCollection points)
        {
            AssertWriteEnabled();
            foreach (Point3d p in points)
            {
                InsertElevationPoint(p);
            }
        }

        private void InsertElevationPoint(Point3d p)
        {
            int n = m_points.Count;
            int segments = m_closed ? n : n - 1;
            int best = -1;
            double bestDist = double.MaxValue;
            double bestT = 0;
            for (int i = 0; i < segments; i++)
            {
                Point3d a = m_points[i];
                Point3d b = m_points[(i + 1) % n];
                double dx = b.X - a.X;
                double dy = b.Y - a.Y;
                double len2 = dx * dx + dy * dy;
                double t = len2 > 0 ? ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2 : 0;
                t = Math.Max(0, Math.Min(1, t));
                double qx = a.X + t * dx - p.X;
                double qy = a.Y + t * dy - p.Y;
                double d = Math.Sqrt(qx * qx + qy * qy);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                    bestT = t;
                }
            }
            if (best < 0)
            {
                return;
            }
            Point3d s = m_points[best];
            Point3d e = m_points[(best + 1) % n];
            double x = s.X + bestT * (e.X - s.X);
            double y = s.Y + bestT * (e.Y - s.Y);
            const double tol = 1e-6;
            if (Math.Abs(x - s.X) < tol && Math.Abs(y - s.Y) < tol)
            {
                m_points[best] = new Point3d(s.X, s.Y, p.Z);
                return;
            }
            int endIndex = (best + 1) % n;
            if (Math.Abs(x - e.X) < tol && Math.Abs(y - e.Y) < tol)
            {
                m_points[endIndex] = new Point3d(e.X, e.Y, p.Z);
                return;
            }
            m_points.Insert(best + 1, new Point3d(x, y, p.Z));
            m_isElevationPoint.Insert(best + 1, true);
        }

        private bool IsNameTaken(string name)
        {
            Database db = Database;
            if (db == null)
            {
                return false;
            }
            foreach (FeatureLine other in CivilStore.All<FeatureLine>(db))
            {
                if (!ReferenceEquals(other, this) && other.m_siteId == m_siteId && other.Name == name)
                {
                    return true;
                }
            }
            return false;
        }

        public override Curve3d GetGeCurve()
        {
            Curve curve = BaseCurve;
            return curve != null ? curve.GetGeCurve() : null;
        }

        protected internal override void CopyStateFrom(DBObject other)
        {
            base.CopyStateFrom(other);
            var o = (FeatureLine)other;
            m_points = new List<Point3d>(o.m_points);
            m_isElevationPoint = new List<bool>(o.m_isElevationPoint);
        }
    }

    /// <summary>A parcel: an area bounded by its base curve.</summary>
    public partial class Parcel : Entity
    {
        public Curve BaseCurve { get; internal set; }

        public override Curve3d GetGeCurve()
        {
            return BaseCurve != null ? BaseCurve.GetGeCurve() : null;
        }
    }

    /// <summary>A surveyed point with a number, a name and an elevation.</summary>
    public partial class CogoPoint : Entity
    {
        private string m_pointName = "";
        private double m_easting;
        private double m_northing;
        private double m_elevation;
        private uint m_pointNumber;

        public double Easting
        {
            get { return m_easting; }
            set
            {
                AssertWriteEnabled();
                m_easting = value;
            }
        }

        public double Northing
        {
            get { return m_northing; }
            set
            {
                AssertWriteEnabled();
                m_northing = value;
            }
        }

        public double Elevation
        {
            get { return m_elevation; }
            set
            {
                AssertWriteEnabled();
                m_elevation = value;
            }
        }

        public Point3d Location
        {
            get { return new Point3d(m_easting, m_northing, m_elevation); }
        }

        /// <summary>The point's number; numbers are unique in a drawing.</summary>
        public uint PointNumber
        {
            get { return m_pointNumber; }
            set
            {
                if (value == m_pointNumber)
                {
                    return;
                }
                if (Database != null && CivilStore.All<CogoPoint>(Database).Any(p => !ReferenceEquals(p, this) && p.m_pointNumber == value))
                {
                    throw new ArgumentException("Point number " + value + " is in use.");
                }
                AssertWriteEnabled();
                m_pointNumber = value;
            }
        }

        public string PointName
        {
            get { return m_pointName; }
            set
            {
                AssertWriteEnabled();
                m_pointName = value ?? "";
            }
        }

        public override Curve3d GetGeCurve()
        {
            return null;
        }

        public override Extents3d GeometricExtents
        {
            get { return ExtentsOf(new[] { Location }); }
        }

        /// <summary>A point's name is its point name.</summary>
        public override string Name
        {
            get { return PointName; }
            set { PointName = value; }
        }
    }

    /// <summary>The drawing's COGO points.</summary>
    public partial class CogoPointCollection : IEnumerable<ObjectId>
    {
        private readonly Database m_db;

        internal CogoPointCollection(Database db)
        {
            m_db = db;
        }

        /// <summary>A new point at the location, numbered after the highest point number in use, in model space.</summary>
        public ObjectId Add(Point3d location, bool useNextPointNumSetting)
        {
            // useNextPointNumSetting is ignored and the number is always one past the highest in
            // use, where in Civil 3D the flag decides whether the drawing's next point number
            // setting is used.
            uint next = 1;
            foreach (CogoPoint p in CivilStore.All<CogoPoint>(m_db))
            {
                if (p.PointNumber >= next)
                {
                    next = p.PointNumber + 1;
                }
            }
            var point = new CogoPoint
            {
                Easting = location.X,
                Northing = location.Y,
                Elevation = location.Z,
                PointNumber = next,
            };
            point.StyleId = CivilDocument.GetCivilDocument(m_db).Settings.GetSettings<SettingsPoint>().Styles.PointStyleId.Value;
            return CivilStore.AppendToModelSpace(m_db, point);
        }

        /// <summary>The point with that number, ObjectId.Null when there is none.</summary>
        public ObjectId GetPointByPointNumber(uint pointNumber)
        {
            CogoPoint point = CivilStore.All<CogoPoint>(m_db).FirstOrDefault(p => p.PointNumber == pointNumber);
            return point != null ? point.ObjectId : ObjectId.Null;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return CivilStore.All<CogoPoint>(m_db).Select(p => p.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>Which points a point group holds.</summary>
    public abstract partial class PointGroupQuery
    {
        internal abstract bool Matches(CogoPoint point);

        internal abstract PointGroupQuery Copy();
    }

    /// <summary>A point group query by point numbers: IncludeNumbers like "1-3,7,9-10".</summary>
    public partial class StandardPointGroupQuery : PointGroupQuery
    {
        public StandardPointGroupQuery()
        {
            IncludeNumbers = "";
        }

        public string IncludeNumbers { get; set; }

        /// <summary>
        /// Only IncludeNumbers is matched in this stub; a Civil 3D standard query also has include
        /// and exclude rules by name, elevation and other fields that this stub lacks.
        /// </summary>
        internal override bool Matches(CogoPoint point)
        {
            uint n = point.PointNumber;
            foreach (string part in (IncludeNumbers ?? "").Split(','))
            {
                string s = part.Trim();
                if (s.Length == 0)
                {
                    continue;
                }
                int dash = s.IndexOf('-', 1);
                uint lo;
                uint hi;
                if (dash > 0)
                {
                    if (uint.TryParse(s.Substring(0, dash).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out lo) &&
                        uint.TryParse(s.Substring(dash + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out hi) &&
                        n >= lo && n <= hi)
                    {
                        return true;
                    }
                }
                else if (uint.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out lo) && n == lo)
                {
                    return true;
                }
            }
            return false;
        }

        internal override PointGroupQuery Copy()
        {
            return new StandardPointGroupQuery { IncludeNumbers = IncludeNumbers };
        }
    }

    /// <summary>A named group of COGO points, chosen by its query; Update() brings its members up to date.</summary>
    public partial class PointGroup : DBObject
    {
        private string m_name = "";
        private PointGroupQuery m_query = new StandardPointGroupQuery();
        private uint[] m_numbers = new uint[0];

        public string Name
        {
            get { return m_name; }
            set { m_name = value ?? ""; }
        }

        public PointGroupQuery GetQuery()
        {
            return m_query.Copy();
        }

        public void SetQuery(PointGroupQuery query)
        {
            AssertWriteEnabled();
            m_query = query != null ? query.Copy() : new StandardPointGroupQuery();
        }

        public void Update()
        {
            AssertWriteEnabled();
            m_numbers = CivilStore.All<CogoPoint>(Database)
                .Where(p => m_query.Matches(p))
                .Select(p => p.PointNumber)
                .OrderBy(n => n)
                .ToArray();
        }

        /// <summary>The numbers of the group's points (as of the last Update) that are still in the drawing.</summary>
        public uint[] GetPointNumbers()
        {
            var live = new HashSet<uint>(CivilStore.All<CogoPoint>(Database).Select(p => p.PointNumber));
            return m_numbers.Where(live.Contains).ToArray();
        }

        protected internal override void CopyStateFrom(DBObject other)
        {
            base.CopyStateFrom(other);
            var o = (PointGroup)other;
            m_query = o.m_query.Copy();
            m_numbers = (uint[])o.m_numbers.Clone();
        }
    }

    /// <summary>The drawing's point groups, by name.</summary>
    public partial class PointGroupCollection : IEnumerable<ObjectId>
    {
        private readonly Database m_db;

        internal PointGroupCollection(Database db)
        {
            m_db = db;
        }

        public bool Contains(string name)
        {
            return Find(name) != null;
        }

        public ObjectId this[string name]
        {
            get
            {
                PointGroup group = Find(name);
                if (group == null)
                {
                    throw new ArgumentException("No point group named " + name);
                }
                return group.ObjectId;
            }
        }

        public ObjectId Add(string name)
        {
            if (string.IsNullOrEmpty(name) || Contains(name))
            {
                throw new ArgumentException("Point group name empty or in use: " + name);
            }
            return CivilStore.AddObject(m_db, new PointGroup { Name = name });
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return CivilStore.All<PointGroup>(m_db).Select(g => g.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private PointGroup Find(string name)
        {
            return CivilStore.All<PointGroup>(m_db).FirstOrDefault(g => g.Name == name);
        }
    }

    /// <summary>A site: a named container of feature lines.</summary>
    public partial class Site : DBObject
    {
        private string m_name = "";

        public string Name
        {
            get { return m_name; }
            set { m_name = value ?? ""; }
        }

        public static ObjectId Create(CivilDocument doc, string name)
        {
            if (doc == null || string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A site needs a document and a name.");
            }
            if (CivilStore.All<Site>(doc.Database).Any(s => s.Name == name))
            {
                throw new ArgumentException("A site named " + name + " already exists.");
            }
            return CivilStore.AddObject(doc.Database, new Site { Name = name });
        }

        /// <summary>The feature lines in this site.</summary>
        public ObjectIdCollection GetFeatureLineIds()
        {
            ObjectId id = ObjectId;
            return CivilStore.Ids(CivilStore.All<FeatureLine>(Database).Where(f => f.SiteId == id));
        }
    }

    /// <summary>A TIN surface: points joined into a Delaunay triangulation of their plan positions.</summary>
    public partial class TinSurface : Entity
    {
        private List<Point3d> m_vertices = new List<Point3d>();
        private List<int> m_triangles = new List<int>();

        /// <summary>A new empty TIN surface in model space (stand-in helper; add points with AddVertices).</summary>
        public static ObjectId Create(Database db, string surfaceName) // stand-in helper
        {
            var surface = new TinSurface();
            surface.Name = surfaceName;
            surface.StyleId = CivilDocument.GetCivilDocument(db).Settings.GetSettings<SettingsSurface>().Styles.SurfaceStyleId.Value;
            return CivilStore.AppendToModelSpace(db, surface);
        }

        /// <summary>Adds points (a point at the plan position of an existing vertex replaces its
        /// elevation) and triangulates again (stand-in helper).</summary>
        public void AddVertices(Point3dCollection points) // stand-in helper
        {
            AssertWriteEnabled();
            foreach (Point3d p in points)
            {
                int existing = m_vertices.FindIndex(v => Math.Abs(v.X - p.X) < 1e-9 && Math.Abs(v.Y - p.Y) < 1e-9);
                if (existing >= 0)
                {
                    m_vertices[existing] = p;
                }
                else
                {
                    m_vertices.Add(p);
                }
            }
            m_triangles = Triangulate(m_vertices);
        }

        /// <summary>The surface's triangles; the stand-in hides none, so all are visible.</summary>
        public TinSurfaceTriangleCollection GetTriangles(bool includeInvisibleTriangles)
        {
            return new TinSurfaceTriangleCollection(Enumerable.Range(0, m_triangles.Count / 3).Select(t => new TinSurfaceTriangle(this, t)).ToList());
        }

        /// <summary>The vertex index at corner k of triangle t.</summary>
        internal int Corner(int t, int k)
        {
            return m_triangles[t * 3 + k % 3];
        }

        internal Point3d VertexAt(int index)
        {
            return m_vertices[index];
        }

        /// <summary>The triangle across edge k of triangle t (corner k to corner k+1), -1 on the boundary.</summary>
        internal int Across(int t, int k)
        {
            int a = Corner(t, k), b = Corner(t, k + 1);
            for (int other = 0; other < m_triangles.Count / 3; other++)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (Corner(other, j) == b && Corner(other, j + 1) == a)
                    {
                        return other;
                    }
                }
            }
            return -1;
        }

        /// <summary>The surface's elevation at the plan position, interpolated on its triangle.</summary>
        public double FindElevationAtXY(double x, double y)
        {
            for (int t = 0; t + 2 < m_triangles.Count; t += 3)
            {
                Point3d a = m_vertices[m_triangles[t]];
                Point3d b = m_vertices[m_triangles[t + 1]];
                Point3d c = m_vertices[m_triangles[t + 2]];
                double det = (b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y);
                if (Math.Abs(det) < 1e-18)
                {
                    continue;
                }
                double l1 = ((b.X - x) * (c.Y - y) - (c.X - x) * (b.Y - y)) / det;
                double l2 = ((c.X - x) * (a.Y - y) - (a.X - x) * (c.Y - y)) / det;
                double l3 = 1.0 - l1 - l2;
                const double eps = -1e-9;
                if (l1 >= eps && l2 >= eps && l3 >= eps)
                {
                    return l1 * a.Z + l2 * b.Z + l3 * c.Z;
                }
            }
            throw new PointNotOnEntityException();
        }

        public override Curve3d GetGeCurve()
        {
            return null;
        }

        public override Extents3d GeometricExtents
        {
            get { return ExtentsOf(m_vertices); }
        }

        protected internal override void CopyStateFrom(DBObject other)
        {
            base.CopyStateFrom(other);
            var o = (TinSurface)other;
            m_vertices = new List<Point3d>(o.m_vertices);
            m_triangles = new List<int>(o.m_triangles);
        }

        private static long EdgeKey(int a, int b)
        {
            return ((long)a << 32) | (uint)b;
        }

        /// <summary>Bowyer-Watson Delaunay triangulation of the points' plan positions.</summary>
        private static List<int> Triangulate(List<Point3d> points)
        {
            var result = new List<int>();
            int n = points.Count;
            if (n < 3)
            {
                return result;
            }
            double minX = points.Min(p => p.X);
            double maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y);
            double maxY = points.Max(p => p.Y);
            double size = Math.Max(maxX - minX, maxY - minY);
            if (size <= 0)
            {
                return result;
            }
            double midX = (minX + maxX) / 2;
            double midY = (minY + maxY) / 2;
            var xs = new double[n + 3];
            var ys = new double[n + 3];
            for (int i = 0; i < n; i++)
            {
                xs[i] = points[i].X;
                ys[i] = points[i].Y;
            }
            xs[n] = midX - 20 * size;
            ys[n] = midY - 10 * size;
            xs[n + 1] = midX + 20 * size;
            ys[n + 1] = midY - 10 * size;
            xs[n + 2] = midX;
            ys[n + 2] = midY + 20 * size;

            var triangles = new List<int[]> { new[] { n, n + 1, n + 2 } };
            double eps = 1e-12 * size * size * size * size;
            for (int i = 0; i < n; i++)
            {
                var bad = new List<int[]>();
                foreach (int[] tri in triangles)
                {
                    if (InCircle(xs, ys, tri, xs[i], ys[i]) > eps)
                    {
                        bad.Add(tri);
                    }
                }
                if (bad.Count == 0)
                {
                    continue;
                }
                var edgeCount = new Dictionary<long, int>();
                foreach (int[] tri in bad)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int a = tri[k];
                        int b = tri[(k + 1) % 3];
                        long key = EdgeKey(Math.Min(a, b), Math.Max(a, b));
                        int c;
                        edgeCount.TryGetValue(key, out c);
                        edgeCount[key] = c + 1;
                    }
                }
                foreach (int[] tri in bad)
                {
                    triangles.Remove(tri);
                }
                foreach (int[] tri in bad)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int a = tri[k];
                        int b = tri[(k + 1) % 3];
                        if (edgeCount[EdgeKey(Math.Min(a, b), Math.Max(a, b))] == 1)
                        {
                            // The bad triangle is counter-clockwise, so (a, b, i) is too.
                            triangles.Add(new[] { a, b, i });
                        }
                    }
                }
            }
            foreach (int[] tri in triangles)
            {
                if (tri[0] >= n || tri[1] >= n || tri[2] >= n)
                {
                    continue;
                }
                double area = Orient(xs, ys, tri[0], tri[1], tri[2]);
                if (Math.Abs(area) <= 1e-12 * size * size)
                {
                    continue;
                }
                if (area > 0)
                {
                    result.Add(tri[0]);
                    result.Add(tri[1]);
                    result.Add(tri[2]);
                }
                else
                {
                    result.Add(tri[0]);
                    result.Add(tri[2]);
                    result.Add(tri[1]);
                }
            }
            return result;
        }

        private static double Orient(double[] xs, double[] ys, int a, int b, int c)
        {
            return (xs[b] - xs[a]) * (ys[c] - ys[a]) - (xs[c] - xs[a]) * (ys[b] - ys[a]);
        }

        /// <summary>Positive when (x, y) is inside the circle through the triangle's corners.</summary>
        private static double InCircle(double[] xs, double[] ys, int[] tri, double x, double y)
        {
            int a = tri[0];
            int b = tri[1];
            int c = tri[2];
            if (Orient(xs, ys, a, b, c) < 0)
            {
                int tmp = b;
                b = c;
                c = tmp;
            }
            double adx = xs[a] - x;
            double ady = ys[a] - y;
            double bdx = xs[b] - x;
            double bdy = ys[b] - y;
            double cdx = xs[c] - x;
            double cdy = ys[c] - y;
            double ad = adx * adx + ady * ady;
            double bd = bdx * bdx + bdy * bdy;
            double cd = cdx * cdx + cdy * cdy;
            return adx * (bdy * cd - bd * cdy) - ady * (bdx * cd - bd * cdx) + ad * (bdx * cdy - bdy * cdx);
        }
    }

    /// <summary>A vertex, triangle or edge of a TIN surface, known by its surface and its number there.</summary>
    public abstract partial class TinSurfaceObject
    {
        internal readonly TinSurface m_surface;
        internal readonly int m_index;

        internal TinSurfaceObject(TinSurface surface, int index)
        {
            m_surface = surface;
            m_index = index;
        }

        public override bool Equals(object obj)
        {
            var other = obj as TinSurfaceObject;
            return other != null && other.GetType() == GetType() && other.m_surface == m_surface && other.m_index == m_index;
        }

        public override int GetHashCode()
        {
            return m_index;
        }
    }

    public sealed partial class TinSurfaceVertex : TinSurfaceObject
    {
        internal TinSurfaceVertex(TinSurface surface, int index)
            : base(surface, index)
        {
        }

        public Point3d Location
        {
            get { return m_surface.VertexAt(m_index); }
        }
    }

    /// <summary>A triangle; its edge k joins its vertex k to vertex k+1 (Edge3: Vertex3 to Vertex1).</summary>
    public sealed partial class TinSurfaceTriangle : TinSurfaceObject
    {
        internal TinSurfaceTriangle(TinSurface surface, int index)
            : base(surface, index)
        {
        }

        public TinSurfaceVertex Vertex1
        {
            get { return new TinSurfaceVertex(m_surface, m_surface.Corner(m_index, 0)); }
        }

        public TinSurfaceVertex Vertex2
        {
            get { return new TinSurfaceVertex(m_surface, m_surface.Corner(m_index, 1)); }
        }

        public TinSurfaceVertex Vertex3
        {
            get { return new TinSurfaceVertex(m_surface, m_surface.Corner(m_index, 2)); }
        }

        public TinSurfaceEdge Edge1
        {
            get { return new TinSurfaceEdge(m_surface, m_index * 3); }
        }

        public TinSurfaceEdge Edge2
        {
            get { return new TinSurfaceEdge(m_surface, m_index * 3 + 1); }
        }

        public TinSurfaceEdge Edge3
        {
            get { return new TinSurfaceEdge(m_surface, m_index * 3 + 2); }
        }

        public bool IsVisible
        {
            get { return true; }
        }
    }

    /// <summary>An edge, reached from the triangle it is Triangle1 of; the stand-in locks none.</summary>
    public sealed partial class TinSurfaceEdge : TinSurfaceObject
    {
        internal TinSurfaceEdge(TinSurface surface, int index)
            : base(surface, index)
        {
        }

        public TinSurfaceTriangle Triangle1
        {
            get { return new TinSurfaceTriangle(m_surface, m_index / 3); }
        }

        /// <summary>The triangle on the other side, null on the boundary.</summary>
        public TinSurfaceTriangle Triangle2
        {
            get
            {
                int other = m_surface.Across(m_index / 3, m_index % 3);
                return other < 0 ? null : new TinSurfaceTriangle(m_surface, other);
            }
        }

        public bool IsLocked
        {
            get { return false; }
        }
    }

    public sealed partial class TinSurfaceTriangleCollection : IEnumerable<TinSurfaceTriangle>
    {
        private readonly List<TinSurfaceTriangle> m_triangles;

        internal TinSurfaceTriangleCollection(List<TinSurfaceTriangle> triangles)
        {
            m_triangles = triangles;
        }

        public IEnumerator<TinSurfaceTriangle> GetEnumerator()
        {
            return m_triangles.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
