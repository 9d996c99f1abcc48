// Stand-in for the CAD host's API (Autodesk.AutoCAD.DatabaseServices), written from the plug-in's callers.
// Entities: entity, curve, line, polylines, point, hatch, region.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RtException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    /// <summary>
    /// Imitates the host's entity classes with in-memory geometry. Lines, flat and 3D polylines,
    /// points, hatches and regions keep their vertices in lists, and two internal helpers,
    /// CurveMath and RegionMath, do the arithmetic. Curves turn into Curve3d geometry.
    /// GeometricExtents samples that geometry, and Region.CreateFromCurves samples it into
    /// straight-edged loops. Offsets go through CurveMath.Offset on bulge segments. Grips pass
    /// through the GripOverrule chain before reaching each entity's SubGetGripPoints and
    /// SubMoveGripPointsAt, which pick out their own grips by owner and index.
    /// </summary>
    public enum Poly3dType
    {
        SimplePoly = 0,
    }

    [Flags]
    public enum HatchLoopTypes
    {
        External = 1,
        Polyline = 2,
    }

    public enum BooleanOperationType
    {
        BoolUnite = 0,
    }

    /// <summary>A graphical object: colour (ByLayer by default), layer ("0" by default), extents and grips.</summary>
    public abstract partial class Entity : DBObject
    {
        private Color m_color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        private string m_layerName = "0";
        private ObjectId m_layerId;

        public Color Color
        {
            get { return m_color; }
            set
            {
                AssertWriteEnabled();
                m_color = value;
            }
        }

        /// <summary>The layer's name.</summary>
        public string Layer
        {
            get
            {
                var rec = LayerId.Target as LayerTableRecord;
                return rec != null ? rec.Name : m_layerName;
            }
            set
            {
                if (Database != null)
                {
                    var table = Database.GetDBObject(Database.LayerTableId) as LayerTable;
                    ObjectId id = table[value];
                    AssertWriteEnabled();
                    m_layerId = id;
                }
                m_layerName = value;
            }
        }

        public ObjectId LayerId
        {
            get
            {
                if (m_layerId.IsNull && Database != null)
                {
                    var table = Database.GetDBObject(Database.LayerTableId) as LayerTable;
                    if (table != null && table.Has(m_layerName))
                    {
                        return table[m_layerName];
                    }
                    return Database.LayerZero;
                }
                return m_layerId;
            }
            set
            {
                AssertWriteEnabled();
                m_layerId = value;
                var rec = value.Target as LayerTableRecord;
                if (rec != null)
                {
                    m_layerName = rec.Name;
                }
            }
        }

        /// <summary>The box around the entity; throws when it has no geometry.</summary>
        public virtual Extents3d GeometricExtents
        {
            get { throw new RtException(ErrorStatus.NotApplicable); }
        }

        /// <summary>Breaks the entity into simpler ones, added to the collection (not to the drawing).</summary>
        public virtual void Explode(DBObjectCollection entitySet)
        {
            throw new RtException(ErrorStatus.NotApplicable);
        }

        /// <summary>Asks for a redraw: nothing to do without a display.</summary>
        public void RecordGraphicsModified(bool setModified)
        {
        }

        /// <summary>The entity's grips as the host collects them: through the grip overrules that
        /// apply to it (each may call the next through its base method), the last one falling back
        /// to the entity's own grips. stand-in helper</summary>
        public void GetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            GripOverrule.CallGetGripPoints(this, GripOverrule.ChainFor(this), 0, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        }

        /// <summary>Moves the given grips (from GetGripPoints) by the offset, through the grip
        /// overrules as GetGripPoints does. stand-in helper</summary>
        public void MoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            GripOverrule.CallMoveGripPointsAt(this, GripOverrule.ChainFor(this), 0, grips, offset, bitFlags);
        }

        /// <summary>The entity's own grips (none by default).</summary>
        protected internal virtual void SubGetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
        }

        /// <summary>Moves the entity's own grips among the given ones.</summary>
        protected internal virtual void SubMoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
        }

        /// <summary>The entity's own grips of this entity among the collection, by index.</summary>
        internal IEnumerable<EntityGripData> OwnGrips(GripDataCollection grips)
        {
            return grips.OfType<EntityGripData>().Where(g => ReferenceEquals(g.Owner, this));
        }

        internal static Extents3d ExtentsOf(IEnumerable<Point3d> points)
        {
            var e = new Extents3d();
            foreach (Point3d p in points)
            {
                e.AddPoint(p);
            }
            if (!e.IsValid)
            {
                throw new RtException(ErrorStatus.NotApplicable, "The entity has no extents.");
            }
            return e;
        }
    }

    /// <summary>A grip of an entity's own (a vertex, an end...), by index. </summary>
    internal sealed partial class EntityGripData : GripData
    {
        internal EntityGripData(Entity owner, int index, Point3d point)
        {
            Owner = owner;
            Index = index;
            GripPoint = point;
        }

        internal Entity Owner { get; }

        internal int Index { get; }
    }

    /// <summary>A curve entity: its geometry as a Curve3d, offsets.</summary>
    public abstract partial class Curve : Entity
    {
        /// <summary>The curve's geometry; null when it has none.</summary>
        public virtual Curve3d GetGeCurve()
        {
            throw new RtException(ErrorStatus.NotApplicable);
        }

        /// <summary>The curves at the distance beside this one (not in the drawing).</summary>
        public virtual DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            throw new RtException(ErrorStatus.NotApplicable);
        }

        public override Extents3d GeometricExtents
        {
            get
            {
                Curve3d curve = GetGeCurve();
                if (curve == null)
                {
                    throw new RtException(ErrorStatus.NotApplicable, "The curve has no geometry.");
                }
                using (Interval iv = curve.GetInterval())
                {
                    double length = curve.GetLength(iv.LowerBound, iv.UpperBound, 0);
                    double eps = Math.Max(length * 1e-5, 1e-9);
                    // The box comes from points sampled along the curve. An arc's extreme point
                    // can therefore fall between two samples and leave the box slightly small,
                    // whereas the host gives exact extents for arcs.
                    return ExtentsOf(curve.GetSamplePoints(iv.LowerBound, iv.UpperBound, eps).Select(s => s.Point));
                }
            }
        }

        /// <summary>
        /// A drawing curve for the geometry: a Line for a line segment; a Polyline (straight and arc
        /// segments, closed when the curve is) when the geometry is flat and the normal is Z; a
        /// Polyline3d through sampled points otherwise.
        /// </summary>
        public static Curve CreateFromGeCurve(Curve3d geCurve, Vector3d normal)
        {
            // Only a line segment keeps its own kind here. An arc or circle becomes a Polyline,
            // and other geometry such as a spline becomes a Polyline3d of sampled points. The host
            // instead makes an Arc, Circle or Spline for such geometry.
            if (geCurve == null)
            {
                throw new RtException(ErrorStatus.NullPtr);
            }
            var line = geCurve as LineSegment3d;
            if (line != null)
            {
                return new Line(line.StartPoint, line.EndPoint);
            }
            var pieces = new List<Curve3d>();
            Flatten(geCurve, pieces);
            pieces.RemoveAll(p => p.StartPoint.DistanceTo(p.EndPoint) <= CurveMath.Tol && !(p is CircularArc3d));
            if (pieces.Count == 0)
            {
                return new Line(geCurve.StartPoint, geCurve.EndPoint);
            }
            double z = pieces[0].StartPoint.Z;
            bool flat = normal.GetNormal().IsParallelTo(Vector3d.ZAxis) && pieces.All(p =>
                Math.Abs(p.StartPoint.Z - z) <= CurveMath.Tol && Math.Abs(p.EndPoint.Z - z) <= CurveMath.Tol
                && (!(p is CircularArc3d) || ((CircularArc3d)p).Normal.IsParallelTo(Vector3d.ZAxis)));
            if (flat)
            {
                var pl = new Polyline();
                pl.Elevation = z;
                foreach (Curve3d p in pieces)
                {
                    var arc = p as CircularArc3d;
                    if (arc == null)
                    {
                        pl.AddVertexAt(pl.NumberOfVertices, new Point2d(p.StartPoint.X, p.StartPoint.Y), 0, 0, 0);
                        continue;
                    }
                    double sweep = arc.EndAngle - arc.StartAngle;
                    int parts = sweep > Math.PI * 1.0001 ? 2 : 1;
                    double sign = arc.Normal.Z > 0 ? 1 : -1;
                    double bulge = sign * Math.Tan(sweep / parts / 4);
                    using (Interval iv = arc.GetInterval())
                    {
                        for (int k = 0; k < parts; k++)
                        {
                            Point3d s = arc.EvaluatePoint(iv.LowerBound + (iv.UpperBound - iv.LowerBound) * k / parts);
                            pl.AddVertexAt(pl.NumberOfVertices, new Point2d(s.X, s.Y), bulge, 0, 0);
                        }
                    }
                }
                Point3d first = pieces[0].StartPoint;
                Point3d last = pieces[pieces.Count - 1].EndPoint;
                if (first.DistanceTo(last) <= CurveMath.Tol && pl.NumberOfVertices > 1)
                {
                    pl.Closed = true;
                }
                else
                {
                    pl.AddVertexAt(pl.NumberOfVertices, new Point2d(last.X, last.Y), 0, 0, 0);
                }
                return pl;
            }
            var points = new Point3dCollection();
            using (Interval iv = geCurve.GetInterval())
            {
                double length = geCurve.GetLength(iv.LowerBound, iv.UpperBound, 0);
                foreach (PointOnCurve3d s in geCurve.GetSamplePoints(iv.LowerBound, iv.UpperBound, Math.Max(length * 1e-4, 1e-6)))
                {
                    points.Add(s.Point);
                }
            }
            return new Polyline3d(Poly3dType.SimplePoly, points, false);
        }

        private static void Flatten(Curve3d curve, List<Curve3d> pieces)
        {
            var composite = curve as CompositeCurve3d;
            if (composite != null)
            {
                foreach (Curve3d c in composite.GetCurves())
                {
                    Flatten(c, pieces);
                }
                return;
            }
            var poly = curve as PolylineCurve3d;
            if (poly != null)
            {
                for (int i = 0; i + 1 < poly.NumberOfControlPoints; i++)
                {
                    pieces.Add(new LineSegment3d(poly.ControlPointAt(i), poly.ControlPointAt(i + 1)));
                }
                return;
            }
            if (curve is LineSegment3d || curve is CircularArc3d)
            {
                pieces.Add(curve);
                return;
            }
            using (Interval iv = curve.GetInterval())
            {
                double length = curve.GetLength(iv.LowerBound, iv.UpperBound, 0);
                PointOnCurve3d[] samples = curve.GetSamplePoints(iv.LowerBound, iv.UpperBound, Math.Max(length * 1e-4, 1e-6));
                for (int i = 0; i + 1 < samples.Length; i++)
                {
                    pieces.Add(new LineSegment3d(samples[i].Point, samples[i + 1].Point));
                }
            }
        }
    }

    /// <summary>A straight line between two points.</summary>
    public partial class Line : Curve
    {
        private Point3d m_start;
        private Point3d m_end;

        /// <summary>A line between the points. stand-in helper</summary>
        public Line(Point3d pointer1, Point3d pointer2)
        {
            m_start = pointer1;
            m_end = pointer2;
        }

        /// <summary>The ends. stand-in helpers</summary>
        public Point3d StartPoint
        {
            get { return m_start; }
            set
            {
                AssertWriteEnabled();
                m_start = value;
            }
        }

        public Point3d EndPoint
        {
            get { return m_end; }
            set
            {
                AssertWriteEnabled();
                m_end = value;
            }
        }

        public override Curve3d GetGeCurve()
        {
            return new LineSegment3d(m_start, m_end);
        }

        /// <summary>The line moved sideways in XY: a positive distance goes to the left of its
        /// direction (the opposite of Polyline).</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            Vector2d d = new Point2d(m_end.X, m_end.Y) - new Point2d(m_start.X, m_start.Y);
            if (d.Length <= CurveMath.Tol)
            {
                throw new RtException(ErrorStatus.DegenerateGeometry);
            }
            Vector2d n = new Vector2d(-d.Y, d.X).GetNormal() * offsetDist;
            var shift = new Vector3d(n.X, n.Y, 0);
            var result = new DBObjectCollection();
            result.Add(new Line(m_start + shift, m_end + shift));
            return result;
        }

        protected internal override void SubGetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            grips.Add(new EntityGripData(this, 0, m_start));
            grips.Add(new EntityGripData(this, 1, m_end));
        }

        protected internal override void SubMoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            foreach (EntityGripData g in OwnGrips(grips).ToList())
            {
                if (g.Index == 0)
                {
                    StartPoint = m_start + offset;
                }
                else
                {
                    EndPoint = m_end + offset;
                }
            }
        }
    }

    /// <summary>A flat polyline: 2D vertices with bulges (arc segments) at an elevation.</summary>
    public partial class Polyline : Curve
    {
        [Serializable]
        private struct Vertex
        {
            public Point2d Point;
            public double Bulge;
            public double StartWidth;
            public double EndWidth;
        }

        private List<Vertex> m_vertices;
        private bool m_closed;
        private double m_elevation;

        public Polyline()
        {
            m_vertices = new List<Vertex>();
        }

        public Polyline(int vertices)
        {
            m_vertices = new List<Vertex>(Math.Max(0, vertices));
        }

        public int NumberOfVertices
        {
            get { return m_vertices.Count; }
        }

        /// <summary>Whether a segment joins the last vertex to the first. stand-in helper</summary>
        public bool Closed
        {
            get { return m_closed; }
            set
            {
                AssertWriteEnabled();
                m_closed = value;
            }
        }

        /// <summary>Z of the vertices. stand-in helper</summary>
        public double Elevation
        {
            get { return m_elevation; }
            set
            {
                AssertWriteEnabled();
                m_elevation = value;
            }
        }

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            if (index < 0 || index > m_vertices.Count)
            {
                throw new RtException(ErrorStatus.InvalidIndex);
            }
            AssertWriteEnabled();
            m_vertices.Insert(index, new Vertex { Point = pt, Bulge = bulge, StartWidth = startWidth, EndWidth = endWidth });
        }

        /// <summary>Vertex accessors. stand-in helpers</summary>
        public Point3d GetPoint3dAt(int index)
        {
            Point2d p = m_vertices[index].Point;
            return new Point3d(p.X, p.Y, m_elevation);
        }

        public void SetPointAt(int index, Point2d point)
        {
            AssertWriteEnabled();
            Vertex v = m_vertices[index];
            v.Point = point;
            m_vertices[index] = v;
        }

        /// <summary>Segments (start, end, bulge) in order, the closing one included, zero-length ones left out.</summary>
        internal List<CurveMath.Segment> Segments()
        {
            var segments = new List<CurveMath.Segment>();
            int n = m_vertices.Count;
            int count = m_closed ? n : n - 1;
            for (int i = 0; i < count; i++)
            {
                Vertex a = m_vertices[i];
                Vertex b = m_vertices[(i + 1) % n];
                if (a.Point.GetDistanceTo(b.Point) > CurveMath.Tol)
                {
                    segments.Add(new CurveMath.Segment(a.Point, b.Point, a.Bulge));
                }
            }
            return segments;
        }

        /// <summary>A PolylineCurve3d (straight segments only) or a CompositeCurve3d of line
        /// segments and arcs; parameter i is at vertex i. Null without vertices.</summary>
        public override Curve3d GetGeCurve()
        {
            if (m_vertices.Count == 0)
            {
                return null;
            }
            List<CurveMath.Segment> segments = Segments();
            if (segments.Count == 0)
            {
                var single = new Point3dCollection();
                single.Add(GetPoint3dAt(0));
                return new PolylineCurve3d(single);
            }
            if (segments.All(s => s.Bulge == 0))
            {
                var points = new Point3dCollection();
                points.Add(CurveMath.To3d(segments[0].Start, m_elevation));
                foreach (CurveMath.Segment s in segments)
                {
                    points.Add(CurveMath.To3d(s.End, m_elevation));
                }
                return new PolylineCurve3d(points);
            }
            return new CompositeCurve3d(segments.Select(s => s.ToCurve3d(m_elevation)).ToArray());
        }

        /// <summary>The polyline moved sideways: a positive distance goes to the right of its
        /// direction (outside of a counter-clockwise outline). Straight segments are extended or cut
        /// to meet; arcs keep their centre.</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            List<CurveMath.Segment> segments = Segments();
            if (segments.Count == 0)
            {
                throw new RtException(ErrorStatus.DegenerateGeometry);
            }
            List<CurveMath.Segment> offset = CurveMath.Offset(segments, -offsetDist, m_closed);
            var pl = new Polyline();
            pl.m_elevation = m_elevation;
            pl.m_closed = m_closed;
            foreach (CurveMath.Segment s in offset)
            {
                pl.m_vertices.Add(new Vertex { Point = s.Start, Bulge = s.Bulge });
            }
            if (!m_closed)
            {
                pl.m_vertices.Add(new Vertex { Point = offset[offset.Count - 1].End });
            }
            var result = new DBObjectCollection();
            result.Add(pl);
            return result;
        }

        protected internal override void SubGetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            for (int i = 0; i < m_vertices.Count; i++)
            {
                grips.Add(new EntityGripData(this, i, GetPoint3dAt(i)));
            }
        }

        protected internal override void SubMoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            foreach (EntityGripData g in OwnGrips(grips).ToList())
            {
                if (g.Index < m_vertices.Count)
                {
                    Point2d p = m_vertices[g.Index].Point;
                    SetPointAt(g.Index, new Point2d(p.X + offset.X, p.Y + offset.Y));
                }
            }
        }
    }

    /// <summary>Common part of the polylines through 3D vertices (no bulges). stand-in helper</summary>
    public abstract partial class PolylineBase3d : Curve
    {
        /// <summary>
        /// The host's 2D and 3D polylines hold each vertex as a separate vertex object reached
        /// through a transaction. Here the vertices are plain points in a list, read with
        /// GetVertices and moved with SetVertexAt.
        /// </summary>
        private List<Point3d> m_points = new List<Point3d>();
        private bool m_closed;

        internal PolylineBase3d(IEnumerable<Point3d> vertices, bool closed)
        {
            if (vertices != null)
            {
                m_points.AddRange(vertices);
            }
            m_closed = closed;
        }

        public bool Closed
        {
            get { return m_closed; }
            set
            {
                AssertWriteEnabled();
                m_closed = value;
            }
        }

        /// <summary>The vertices in order. stand-in helper</summary>
        public Point3d[] GetVertices()
        {
            return m_points.ToArray();
        }

        /// <summary>Moves a vertex. stand-in helper</summary>
        public void SetVertexAt(int index, Point3d point)
        {
            AssertWriteEnabled();
            m_points[index] = point;
        }

        /// <summary>A PolylineCurve3d through the vertices (back to the first when closed); null without vertices.</summary>
        public override Curve3d GetGeCurve()
        {
            if (m_points.Count == 0)
            {
                return null;
            }
            var points = new Point3dCollection();
            foreach (Point3d p in m_points)
            {
                if (points.Count == 0 || points[points.Count - 1].DistanceTo(p) > CurveMath.Tol)
                {
                    points.Add(p);
                }
            }
            if (m_closed && points.Count > 1 && points[0].DistanceTo(points[points.Count - 1]) > CurveMath.Tol)
            {
                points.Add(points[0]);
            }
            return new PolylineCurve3d(points);
        }

        /// <summary>For a polyline flat in XY: moved sideways, a positive distance to the right.</summary>
        public override DBObjectCollection GetOffsetCurves(double offsetDist)
        {
            if (m_points.Count < 2)
            {
                throw new RtException(ErrorStatus.DegenerateGeometry);
            }
            double z = m_points[0].Z;
            if (m_points.Any(p => Math.Abs(p.Z - z) > CurveMath.Tol))
            {
                throw new RtException(ErrorStatus.NonCoplanarGeometry);
            }
            var segments = new List<CurveMath.Segment>();
            int n = m_points.Count;
            int count = m_closed ? n : n - 1;
            for (int i = 0; i < count; i++)
            {
                Point2d a = new Point2d(m_points[i].X, m_points[i].Y);
                Point2d b = new Point2d(m_points[(i + 1) % n].X, m_points[(i + 1) % n].Y);
                if (a.GetDistanceTo(b) > CurveMath.Tol)
                {
                    segments.Add(new CurveMath.Segment(a, b, 0));
                }
            }
            if (segments.Count == 0)
            {
                throw new RtException(ErrorStatus.DegenerateGeometry);
            }
            List<CurveMath.Segment> offset = CurveMath.Offset(segments, -offsetDist, m_closed);
            var points = offset.Select(s => CurveMath.To3d(s.Start, z)).ToList();
            if (!m_closed)
            {
                points.Add(CurveMath.To3d(offset[offset.Count - 1].End, z));
            }
            var result = new DBObjectCollection();
            result.Add(CreateLike(points, m_closed));
            return result;
        }

        internal abstract PolylineBase3d CreateLike(IEnumerable<Point3d> points, bool closed);

        protected internal override void SubGetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            for (int i = 0; i < m_points.Count; i++)
            {
                grips.Add(new EntityGripData(this, i, m_points[i]));
            }
        }

        protected internal override void SubMoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            foreach (EntityGripData g in OwnGrips(grips).ToList())
            {
                if (g.Index < m_points.Count)
                {
                    SetVertexAt(g.Index, m_points[g.Index] + offset);
                }
            }
        }
    }

    /// <summary>A 3D polyline through its vertices.</summary>
    public partial class Polyline3d : PolylineBase3d
    {
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed)
            : base(vertices, closed)
        {
        }

        internal override PolylineBase3d CreateLike(IEnumerable<Point3d> points, bool closed)
        {
            return new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(points), closed);
        }
    }

    /// <summary>A 2D polyline (straight segments) through its vertices.</summary>
    public partial class Polyline2d : PolylineBase3d
    {
        /// <summary>A polyline through the vertices. stand-in helper</summary>
        public Polyline2d(Point3dCollection vertices, bool closed)
            : base(vertices, closed)
        {
        }

        internal override PolylineBase3d CreateLike(IEnumerable<Point3d> points, bool closed)
        {
            return new Polyline2d(new Point3dCollection(points), closed);
        }
    }

    /// <summary>A point entity.</summary>
    public partial class DBPoint : Entity
    {
        private Point3d m_position;

        public Point3d Position
        {
            get { return m_position; }
            set
            {
                AssertWriteEnabled();
                m_position = value;
            }
        }

        public override Extents3d GeometricExtents
        {
            get { return new Extents3d(m_position, m_position); }
        }

        protected internal override void SubGetGripPoints(GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            grips.Add(new EntityGripData(this, 0, m_position));
        }

        protected internal override void SubMoveGripPointsAt(GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            if (OwnGrips(grips).Any())
            {
                Position = m_position + offset;
            }
        }
    }

    /// <summary>A polyline vertex of a hatch loop.</summary>
    public partial class BulgeVertex
    {
        public Point2d Vertex { get; }

        public double Bulge { get; }
    }

    public partial class BulgeVertexCollection : IEnumerable<BulgeVertex>
    {
        private readonly List<BulgeVertex> m_items = new List<BulgeVertex>();

        public int Count
        {
            get { return m_items.Count; }
        }

        public BulgeVertex this[int i]
        {
            get { return m_items[i]; }
        }

        public IEnumerator<BulgeVertex> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public partial class Curve2dCollection : IEnumerable<Curve2d>
    {
        private readonly List<Curve2d> m_items = new List<Curve2d>();

        public int Count
        {
            get { return m_items.Count; }
        }

        public Curve2d this[int i]
        {
            get { return m_items[i]; }
        }

        public IEnumerator<Curve2d> GetEnumerator()
        {
            return m_items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>One boundary loop of a hatch: either polyline vertices or 2D curves.</summary>
    public partial class HatchLoop
    {
        public HatchLoopTypes LoopType { get; }

        public bool IsPolyline
        {
            get { return (LoopType & HatchLoopTypes.Polyline) != 0; }
        }

        public BulgeVertexCollection Polyline { get; }

        public Curve2dCollection Curves { get; }

        internal IEnumerable<Point3d> SamplePoints()
        {
            if (IsPolyline)
            {
                for (int i = 0; i < Polyline.Count; i++)
                {
                    BulgeVertex a = Polyline[i];
                    BulgeVertex b = Polyline[(i + 1) % Polyline.Count];
                    foreach (Point2d p in new CurveMath.Segment(a.Vertex, b.Vertex, a.Bulge).Sample(0.01))
                    {
                        yield return CurveMath.To3d(p, 0);
                    }
                }
            }
            else
            {
                foreach (Curve2d c in Curves)
                {
                    using (Interval iv = c.GetInterval())
                    {
                        foreach (PointOnCurve2d s in c.GetSamplePoints(iv.LowerBound, iv.UpperBound, 0.01))
                        {
                            yield return CurveMath.To3d(s.Point, 0);
                        }
                    }
                }
            }
        }
    }

    /// <summary>A hatch: its boundary loops.</summary>
    public partial class Hatch : Entity
    {
        private List<HatchLoop> m_loops = new List<HatchLoop>();

        public int NumberOfLoops
        {
            get { return m_loops.Count; }
        }

        public HatchLoop GetLoopAt(int index)
        {
            if (index < 0 || index >= m_loops.Count)
            {
                throw new RtException(ErrorStatus.InvalidIndex);
            }
            return m_loops[index];
        }

        public override Extents3d GeometricExtents
        {
            // Loops are sampled at Z 0 with a fixed chord height of 0.01, and the hatch's
            // elevation and plane play no part. The host's hatch extents follow the hatch's
            // elevation and plane.
            get { return ExtentsOf(m_loops.SelectMany(l => l.SamplePoints())); }
        }
    }

    /// <summary>A flat area bounded by loops (interior on the left of each loop).</summary>
    public partial class Region : Entity
    {
        private List<Point2d[]> m_loops = new List<Point2d[]>();
        private double m_elevation;

        /// <summary>One region per closed loop the curves make (closed curves alone, or open
        /// curves joined end to end); each is added to the collection (not to the drawing).</summary>
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            if (curveSegments == null)
            {
                throw new RtException(ErrorStatus.NullPtr);
            }
            var result = new DBObjectCollection();
            var open = new List<List<Point3d>>();
            foreach (DBObject obj in curveSegments)
            {
                var curve = obj as Curve;
                Curve3d ge = curve == null ? null : curve.GetGeCurve();
                if (ge == null)
                {
                    continue;
                }
                // Each curve is reduced to sampled points, so every region here has only straight
                // edges and an arc becomes many short ones. The host's regions keep true arcs and
                // curves as their edges.
                List<Point3d> points = CurveMath.Sample(ge);
                if (points.Count < 2)
                {
                    continue;
                }
                if (points[0].DistanceTo(points[points.Count - 1]) <= CurveMath.Tol)
                {
                    Region region = FromPoints(points);
                    if (region != null)
                    {
                        result.Add(region);
                    }
                }
                else
                {
                    open.Add(points);
                }
            }
            foreach (List<Point3d> loop in CurveMath.Chain(open))
            {
                Region region = FromPoints(loop);
                if (region != null)
                {
                    result.Add(region);
                }
            }
            return result;
        }

        private static Region FromPoints(List<Point3d> points)
        {
            var loop = new List<Point2d>();
            foreach (Point3d p in points)
            {
                var q = new Point2d(p.X, p.Y);
                if (loop.Count == 0 || loop[loop.Count - 1].GetDistanceTo(q) > CurveMath.Tol)
                {
                    loop.Add(q);
                }
            }
            if (loop.Count > 1 && loop[0].GetDistanceTo(loop[loop.Count - 1]) <= CurveMath.Tol)
            {
                loop.RemoveAt(loop.Count - 1);
            }
            double area = RegionMath.SignedArea(loop);
            if (loop.Count < 3 || Math.Abs(area) <= CurveMath.Tol * CurveMath.Tol)
            {
                return null;
            }
            if (area < 0)
            {
                loop.Reverse();
            }
            var region = new Region();
            region.m_loops.Add(loop.ToArray());
            region.m_elevation = points[0].Z;
            return region;
        }

        /// <summary>Unites the other region into this one; the other is left empty.</summary>
        public void BooleanOperation(BooleanOperationType operation, Region otherRegion)
        {
            if (otherRegion == null)
            {
                throw new RtException(ErrorStatus.NullPtr);
            }
            AssertWriteEnabled();
            otherRegion.AssertWriteEnabled();
            // The operation argument is ignored and the regions are always united. The host also
            // intersects or subtracts according to this argument.
            m_loops = RegionMath.Unite(m_loops, otherRegion.m_loops);
            otherRegion.m_loops = new List<Point2d[]>();
        }

        /// <summary>The boundary as lines, loop after loop, each loop in its order.</summary>
        public override void Explode(DBObjectCollection entitySet)
        {
            if (entitySet == null)
            {
                throw new RtException(ErrorStatus.NullPtr);
            }
            foreach (Point2d[] loop in m_loops)
            {
                for (int i = 0; i < loop.Length; i++)
                {
                    Point2d a = loop[i];
                    Point2d b = loop[(i + 1) % loop.Length];
                    // Each loop edge becomes a Line, so a boundary that came from an arc comes out
                    // as a run of short lines. The host gives arcs for such edges.
                    entitySet.Add(new Line(CurveMath.To3d(a, m_elevation), CurveMath.To3d(b, m_elevation)));
                }
            }
        }

        public override Extents3d GeometricExtents
        {
            get { return ExtentsOf(m_loops.SelectMany(l => l).Select(p => CurveMath.To3d(p, m_elevation))); }
        }
    }

    /// <summary>Flat curve arithmetic of the entities (segments with bulges, offsets, sampling).</summary>
    internal static partial class CurveMath
    {
        internal const double Tol = 1e-9;

        internal static Point3d To3d(Point2d p, double z)
        {
            return new Point3d(p.X, p.Y, z);
        }

        /// <summary>A straight (bulge 0) or arc segment; bulge = tan(sweep / 4), positive counter-clockwise.</summary>
        internal struct Segment
        {
            internal Point2d Start;
            internal Point2d End;
            internal double Bulge;

            internal Segment(Point2d start, Point2d end, double bulge)
            {
                Start = start;
                End = end;
                Bulge = bulge;
            }

            internal bool IsArc
            {
                get { return Math.Abs(Bulge) > 1e-12; }
            }

            internal double Sweep
            {
                get { return 4 * Math.Atan(Bulge); }
            }

            /// <summary>Centre and radius of an arc segment.</summary>
            internal void Arc(out Point2d center, out double radius)
            {
                Vector2d chord = End - Start;
                double c = chord.Length;
                double sweep = Sweep;
                radius = c / (2 * Math.Sin(Math.Abs(sweep) / 2));
                // The centre lies on the chord's perpendicular bisector, left of the chord for a
                // counter-clockwise arc of less than half a turn.
                double h = radius * Math.Cos(sweep / 2);
                Vector2d left = new Vector2d(-chord.Y, chord.X) * (1 / c);
                Point2d mid = new Point2d((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);
                center = mid + left * (Math.Sign(sweep) * h);
            }

            /// <summary>The point halfway along the segment.</summary>
            internal Point2d Middle()
            {
                Point2d mid = new Point2d((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);
                if (!IsArc)
                {
                    return mid;
                }
                Vector2d chord = End - Start;
                double c = chord.Length;
                // Sagitta s = bulge * c / 2, on the right of the chord for a positive bulge.
                Vector2d right = new Vector2d(chord.Y, -chord.X) * (1 / c);
                return mid + right * (Bulge * c / 2);
            }

            internal Curve3d ToCurve3d(double z)
            {
                if (!IsArc)
                {
                    return new LineSegment3d(To3d(Start, z), To3d(End, z));
                }
                return new CircularArc3d(To3d(Start, z), To3d(Middle(), z), To3d(End, z));
            }

            /// <summary>Points along the segment (start included, end excluded), arcs within the chord height.</summary>
            internal IEnumerable<Point2d> Sample(double chordHeight)
            {
                yield return Start;
                if (!IsArc)
                {
                    yield break;
                }
                Point2d center;
                double radius;
                Arc(out center, out radius);
                double sweep = Sweep;
                double step = chordHeight >= radius ? Math.PI / 2 : 2 * Math.Acos(1 - chordHeight / radius);
                int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / Math.Max(step, 1e-3)));
                Vector2d r0 = Start - center;
                double a0 = Math.Atan2(r0.Y, r0.X);
                for (int i = 1; i < n; i++)
                {
                    double a = a0 + sweep * i / n;
                    yield return new Point2d(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a));
                }
            }
        }

        /// <summary>
        /// Offsets the segments by the distance to their left: straight ones move along their
        /// normal, arcs keep their centre and change radius. Neighbours are joined where their
        /// lines meet (straight-straight), else by a straight connector.
        /// </summary>
        internal static List<Segment> Offset(List<Segment> segments, double dist, bool closed)
        {
            var moved = new List<Segment>();
            foreach (Segment s in segments)
            {
                if (!s.IsArc)
                {
                    Vector2d d = s.End - s.Start;
                    Vector2d left = new Vector2d(-d.Y, d.X).GetNormal() * dist;
                    moved.Add(new Segment(s.Start + left, s.End + left, 0));
                    continue;
                }
                Point2d center;
                double radius;
                s.Arc(out center, out radius);
                // Left of a counter-clockwise arc is towards its centre.
                double newRadius = s.Bulge > 0 ? radius - dist : radius + dist;
                if (newRadius <= Tol)
                {
                    throw new RtException(ErrorStatus.InvalidOffset, "The offset collapses an arc.");
                }
                double k = newRadius / radius;
                moved.Add(new Segment(center + (s.Start - center) * k, center + (s.End - center) * k, s.Bulge));
            }
            var joined = new List<Segment>();
            int n = moved.Count;
            for (int i = 0; i < n; i++)
            {
                joined.Add(moved[i]);
            }
            int joints = closed ? n : n - 1;
            var connectors = new Dictionary<int, Segment>();
            for (int i = 0; i < joints; i++)
            {
                int j = (i + 1) % n;
                Segment a = joined[i];
                Segment b = joined[j];
                if (a.End.GetDistanceTo(b.Start) <= 1e-9)
                {
                    continue;
                }
                Point2d meet;
                if (!a.IsArc && !b.IsArc && Intersect(a.Start, a.End, b.Start, b.End, out meet))
                {
                    a.End = meet;
                    b.Start = meet;
                    joined[i] = a;
                    joined[j] = b;
                }
                else
                {
                    connectors[i] = new Segment(a.End, b.Start, 0);
                }
            }
            var result = new List<Segment>();
            for (int i = 0; i < n; i++)
            {
                result.Add(joined[i]);
                Segment c;
                if (connectors.TryGetValue(i, out c))
                {
                    result.Add(c);
                }
            }
            return result;
        }

        /// <summary>Where the infinite lines through a0-a1 and b0-b1 meet; false when parallel.</summary>
        internal static bool Intersect(Point2d a0, Point2d a1, Point2d b0, Point2d b1, out Point2d meet)
        {
            Vector2d r = a1 - a0;
            Vector2d s = b1 - b0;
            double den = r.X * s.Y - r.Y * s.X;
            if (Math.Abs(den) <= 1e-12 * r.Length * s.Length)
            {
                meet = a1;
                return false;
            }
            Vector2d w = b0 - a0;
            double t = (w.X * s.Y - w.Y * s.X) / den;
            meet = a0 + r * t;
            return true;
        }

        /// <summary>Points along a curve (ends included), arcs within a fine chord height.</summary>
        internal static List<Point3d> Sample(Curve3d curve)
        {
            var points = new List<Point3d>();
            using (Interval iv = curve.GetInterval())
            {
                if (!iv.IsBounded)
                {
                    return points;
                }
                double length = curve.GetLength(iv.LowerBound, iv.UpperBound, 0);
                double eps = Math.Min(0.01, Math.Max(length * 1e-4, 1e-9));
                foreach (PointOnCurve3d s in curve.GetSamplePoints(iv.LowerBound, iv.UpperBound, eps))
                {
                    points.Add(s.Point);
                }
            }
            return points;
        }

        /// <summary>Joins open point runs end to start (either direction) into closed loops.</summary>
        internal static List<List<Point3d>> Chain(List<List<Point3d>> runs)
        {
            var loops = new List<List<Point3d>>();
            var left = new List<List<Point3d>>(runs);
            double tol = 1e-6;
            while (left.Count > 0)
            {
                var loop = new List<Point3d>(left[0]);
                left.RemoveAt(0);
                bool grown = true;
                while (grown && loop[0].DistanceTo(loop[loop.Count - 1]) > tol)
                {
                    grown = false;
                    for (int i = 0; i < left.Count; i++)
                    {
                        List<Point3d> run = left[i];
                        Point3d end = loop[loop.Count - 1];
                        if (run[0].DistanceTo(end) <= tol)
                        {
                            loop.AddRange(run.Skip(1));
                        }
                        else if (run[run.Count - 1].DistanceTo(end) <= tol)
                        {
                            loop.AddRange(Enumerable.Reverse(run).Skip(1));
                        }
                        else
                        {
                            continue;
                        }
                        left.RemoveAt(i);
                        grown = true;
                        break;
                    }
                }
                if (loop.Count > 2 && loop[0].DistanceTo(loop[loop.Count - 1]) <= tol)
                {
                    loops.Add(loop);
                }
            }
            return loops;
        }
    }

    /// <summary>Polygon arithmetic of regions: loops with the interior on their left.</summary>
    internal static partial class RegionMath
    {
        internal static double SignedArea(IList<Point2d> loop)
        {
            double a = 0;
            for (int i = 0; i < loop.Count; i++)
            {
                Point2d p = loop[i];
                Point2d q = loop[(i + 1) % loop.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return a / 2;
        }

        /// <summary>
        /// The union's boundary: each edge is cut where it meets the other region's edges; pieces
        /// outside the other region stay, pieces along its boundary stay once when both interiors
        /// lie on the same side, and the pieces are joined again into loops.
        /// </summary>
        internal static List<Point2d[]> Unite(List<Point2d[]> a, List<Point2d[]> b)
        {
            if (b.Count == 0)
            {
                return a.Select(l => (Point2d[])l.Clone()).ToList();
            }
            if (a.Count == 0)
            {
                return b.Select(l => (Point2d[])l.Clone()).ToList();
            }
            double scale = 1;
            foreach (Point2d p in a.Concat(b).SelectMany(l => l))
            {
                scale = Math.Max(scale, Math.Max(Math.Abs(p.X), Math.Abs(p.Y)));
            }
            double tol = 1e-9 * scale;
            List<Edge> edgesA = Edges(a);
            List<Edge> edgesB = Edges(b);
            var kept = new List<Edge>();
            foreach (Edge e in edgesA)
            {
                foreach (Edge piece in Split(e, edgesB, tol))
                {
                    Point2d mid = piece.Middle;
                    Edge along;
                    if (OnBoundary(mid, edgesB, tol, out along))
                    {
                        if ((piece.B - piece.A).DotProduct(along.B - along.A) > 0)
                        {
                            kept.Add(piece);
                        }
                    }
                    else if (!Inside(mid, edgesB))
                    {
                        kept.Add(piece);
                    }
                }
            }
            foreach (Edge e in edgesB)
            {
                foreach (Edge piece in Split(e, edgesA, tol))
                {
                    Point2d mid = piece.Middle;
                    Edge along;
                    if (!OnBoundary(mid, edgesA, tol, out along) && !Inside(mid, edgesA))
                    {
                        kept.Add(piece);
                    }
                }
            }
            return Join(kept, tol * 100);
        }

        private struct Edge
        {
            internal Point2d A;
            internal Point2d B;

            internal Edge(Point2d a, Point2d b)
            {
                A = a;
                B = b;
            }

            internal Point2d Middle
            {
                get { return new Point2d((A.X + B.X) / 2, (A.Y + B.Y) / 2); }
            }
        }

        private static List<Edge> Edges(List<Point2d[]> loops)
        {
            var edges = new List<Edge>();
            foreach (Point2d[] loop in loops)
            {
                for (int i = 0; i < loop.Length; i++)
                {
                    edges.Add(new Edge(loop[i], loop[(i + 1) % loop.Length]));
                }
            }
            return edges;
        }

        private static double Cross(Vector2d u, Vector2d v)
        {
            return u.X * v.Y - u.Y * v.X;
        }

        /// <summary>The edge cut at every point where other edges cross or touch it.</summary>
        private static IEnumerable<Edge> Split(Edge e, List<Edge> others, double tol)
        {
            Vector2d r = e.B - e.A;
            double len2 = r.DotProduct(r);
            var cuts = new List<double> { 0, 1 };
            foreach (Edge o in others)
            {
                Vector2d s = o.B - o.A;
                double den = Cross(r, s);
                Vector2d w = o.A - e.A;
                if (Math.Abs(den) > 1e-14 * Math.Sqrt(len2) * s.Length)
                {
                    double t = Cross(w, s) / den;
                    double u = Cross(w, r) / den;
                    if (t > -1e-12 && t < 1 + 1e-12 && u > -1e-12 && u < 1 + 1e-12)
                    {
                        cuts.Add(t);
                    }
                }
                else if (Math.Abs(Cross(w, r)) / Math.Sqrt(len2) <= tol)
                {
                    // Collinear: cut at the other edge's ends.
                    cuts.Add(w.DotProduct(r) / len2);
                    cuts.Add((o.B - e.A).DotProduct(r) / len2);
                }
            }
            cuts = cuts.Where(t => t >= 0 && t <= 1).OrderBy(t => t).ToList();
            double minStep = tol / Math.Sqrt(len2);
            double prev = 0;
            foreach (double t in cuts.Skip(1))
            {
                if (t - prev > minStep)
                {
                    yield return new Edge(e.A + r * prev, e.A + r * t);
                    prev = t;
                }
            }
        }

        private static bool OnBoundary(Point2d p, List<Edge> edges, double tol, out Edge along)
        {
            foreach (Edge e in edges)
            {
                Vector2d r = e.B - e.A;
                double len2 = r.DotProduct(r);
                if (len2 <= 0)
                {
                    continue;
                }
                double t = (p - e.A).DotProduct(r) / len2;
                if (t < 0 || t > 1)
                {
                    continue;
                }
                Point2d q = e.A + r * t;
                if (q.GetDistanceTo(p) <= tol)
                {
                    along = e;
                    return true;
                }
            }
            along = default(Edge);
            return false;
        }

        /// <summary>Even-odd rule over all loops.</summary>
        private static bool Inside(Point2d p, List<Edge> edges)
        {
            bool inside = false;
            foreach (Edge e in edges)
            {
                if ((e.A.Y > p.Y) != (e.B.Y > p.Y))
                {
                    double x = e.A.X + (p.Y - e.A.Y) * (e.B.X - e.A.X) / (e.B.Y - e.A.Y);
                    if (x > p.X)
                    {
                        inside = !inside;
                    }
                }
            }
            return inside;
        }

        private static List<Point2d[]> Join(List<Edge> edges, double tol)
        {
            var loops = new List<Point2d[]>();
            var left = new List<Edge>(edges);
            while (left.Count > 0)
            {
                var loop = new List<Point2d> { left[0].A };
                Point2d end = left[0].B;
                left.RemoveAt(0);
                bool closed = false;
                while (true)
                {
                    if (end.GetDistanceTo(loop[0]) <= tol)
                    {
                        closed = true;
                        break;
                    }
                    int next = -1;
                    double best = double.MaxValue;
                    for (int i = 0; i < left.Count; i++)
                    {
                        double d = left[i].A.GetDistanceTo(end);
                        if (d <= tol && d < best)
                        {
                            best = d;
                            next = i;
                        }
                    }
                    if (next < 0)
                    {
                        break;
                    }
                    loop.Add(left[next].A);
                    end = left[next].B;
                    left.RemoveAt(next);
                }
                if (closed && loop.Count >= 3)
                {
                    loops.Add(Simplify(loop));
                }
            }
            return loops;
        }

        /// <summary>Drops vertices lying on the straight line between their neighbours.</summary>
        private static Point2d[] Simplify(List<Point2d> loop)
        {
            var points = new List<Point2d>(loop);
            bool changed = true;
            while (changed && points.Count > 3)
            {
                changed = false;
                for (int i = 0; i < points.Count && points.Count > 3; i++)
                {
                    Point2d prev = points[(i + points.Count - 1) % points.Count];
                    Point2d cur = points[i];
                    Point2d next = points[(i + 1) % points.Count];
                    Vector2d u = cur - prev;
                    Vector2d v = next - cur;
                    if (Math.Abs(Cross(u, v)) <= 1e-12 * u.Length * v.Length && u.DotProduct(v) > 0)
                    {
                        points.RemoveAt(i);
                        changed = true;
                        break;
                    }
                }
            }
            return points.ToArray();
        }
    }
}
