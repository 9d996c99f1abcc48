// Stand-in for the CAD host's API (Autodesk.AutoCAD.Geometry curves), written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>
    /// A bounded parametric 3D curve. Parameters: LineSegment3d 0..1, CircularArc3d the angle
    /// (StartAngle..EndAngle), PolylineCurve3d and CompositeCurve3d the piece index (piece i spans i..i+1).
    /// </summary>
    public abstract partial class Curve3d : Entity3d
    {
        public abstract Interval GetInterval();

        public abstract Point3d EvaluatePoint(double param);

        public virtual Point3d StartPoint
        {
            get
            {
                using (Interval i = GetInterval())
                {
                    return EvaluatePoint(i.LowerBound);
                }
            }
        }

        public virtual Point3d EndPoint
        {
            get
            {
                using (Interval i = GetInterval())
                {
                    return EvaluatePoint(i.UpperBound);
                }
            }
        }

        /// <summary>Arc length between two parameters (order does not matter).</summary>
        public abstract double GetLength(double fromParameter, double toParameter, double tolerance);

        /// <summary>
        /// The parameter reached by travelling length along the curve from param, forward (increasing
        /// parameter) or backward; clamped to the curve's interval.
        /// </summary>
        public virtual double GetParameterAtLength(double param, double length, bool isForward, double tolerance)
        {
            using (Interval iv = GetInterval())
            {
                double lo = iv.LowerBound;
                double hi = iv.UpperBound;
                param = Clamp(param, lo, hi);
                if (length < 0)
                {
                    length = -length;
                    isForward = !isForward;
                }
                double limit = isForward ? hi : lo;
                if (GetLength(param, limit, tolerance) <= length)
                {
                    return limit;
                }
                // Bisection on the monotonic length function.
                double a = param;
                double b = limit;
                for (int n = 0; n < 200; n++)
                {
                    double mid = (a + b) / 2;
                    if (GetLength(param, mid, tolerance) < length)
                    {
                        a = mid;
                    }
                    else
                    {
                        b = mid;
                    }
                    if (Math.Abs(b - a) < 1e-14)
                    {
                        break;
                    }
                }
                return (a + b) / 2;
            }
        }

        public abstract PointOnCurve3d GetClosestPointTo(Point3d p);

        /// <summary>
        /// Points from fromParameter to toParameter (both included) such that no chord strays from the
        /// curve by more than approxEps. Straight pieces give their ends only.
        /// </summary>
        public abstract PointOnCurve3d[] GetSamplePoints(double fromParameter, double toParameter, double approxEps);

        public bool IsClosed()
        {
            double tol = GfTol;
            using (Interval iv = GetInterval())
            {
                return StartPoint.DistanceTo(EndPoint) <= tol && GetLength(iv.LowerBound, iv.UpperBound, 0) > tol;
            }
        }

        /// <summary>True when the curve has no length; degenerateEntity is then the curve itself.</summary>
        public bool IsDegenerate(out Entity3d degenerateEntity)
        {
            using (Interval iv = GetInterval())
            {
                bool degenerate = GetLength(iv.LowerBound, iv.UpperBound, 0) <= GfTol;
                degenerateEntity = degenerate ? this : null;
                return degenerate;
            }
        }

        /// <summary>The axis-aligned box around the curve (edges along X, Y and Z).</summary>
        public BoundBlock3d OrthoBoundBlock
        {
            get
            {
                using (Interval iv = GetInterval())
                {
                    double eps = Math.Max(GetLength(iv.LowerBound, iv.UpperBound, 0) * 1e-6, 1e-9);
                    return BoundBlock3d.AroundPoints(GetSamplePoints(iv.LowerBound, iv.UpperBound, eps).Select(s => s.Point));
                }
            }
        }

        /// <summary>The curve projected straight onto the plane.</summary>
        public abstract Entity3d GetOrthoProjectEntity(Plane plane);

        internal static double GfTol => Tolerance.Global.EqualPoint;

        internal static double Clamp(double v, double lo, double hi)
        {
            return v < lo ? lo : (v > hi ? hi : v);
        }
    }

    public partial class PointOnCurve3d
    {
        public PointOnCurve3d(Curve3d curve, double param)
        {
            Curve = curve;
            Parameter = param;
            Point = curve.EvaluatePoint(param);
        }

        // stand-in helper: a point already known.
        public PointOnCurve3d(Curve3d curve, double param, Point3d point)
        {
            Curve = curve;
            Parameter = param;
            Point = point;
        }

        public Curve3d Curve { get; }

        public double Parameter { get; }

        public Point3d Point { get; }
    }

    public partial class LineSegment3d : Curve3d
    {
        private readonly Point3d start;
        private readonly Point3d end;

        public LineSegment3d(Point3d startPoint, Point3d endPoint)
        {
            start = startPoint;
            end = endPoint;
        }

        public override Point3d StartPoint => start;

        public override Point3d EndPoint => end;

        public double Length => start.DistanceTo(end);

        public override Interval GetInterval()
        {
            return new Interval(0, 1, GfTol);
        }

        public override Point3d EvaluatePoint(double param)
        {
            return start + (end - start) * param;
        }

        public override double GetLength(double fromParameter, double toParameter, double tolerance)
        {
            return Math.Abs(toParameter - fromParameter) * Length;
        }

        public override double GetParameterAtLength(double param, double length, bool isForward, double tolerance)
        {
            double len = Length;
            if (len == 0)
            {
                return param;
            }
            double p = param + (isForward ? 1 : -1) * length / len;
            return Clamp(p, 0, 1);
        }

        public override PointOnCurve3d GetClosestPointTo(Point3d p)
        {
            Vector3d d = end - start;
            double len2 = d.DotProduct(d);
            double t = len2 == 0 ? 0 : Clamp((p - start).DotProduct(d) / len2, 0, 1);
            return new PointOnCurve3d(this, t);
        }

        public override PointOnCurve3d[] GetSamplePoints(double fromParameter, double toParameter, double approxEps)
        {
            return new[] { new PointOnCurve3d(this, fromParameter), new PointOnCurve3d(this, toParameter) };
        }

        public override Entity3d GetOrthoProjectEntity(Plane plane)
        {
            return new LineSegment3d(plane.ProjectPoint(start), plane.ProjectPoint(end));
        }
    }

    /// <summary>
    /// Arc of a circle: the point at angle a is Center + Radius (cos a X + sin a Y), X the reference
    /// vector, Y = Normal x X (angles counter-clockwise about Normal).
    /// </summary>
    public partial class CircularArc3d : Curve3d
    {
        private readonly Vector3d xDir;
        private readonly Vector3d yDir;

        public CircularArc3d(Point3d center, Vector3d normal, Vector3d referenceVector, double radius, double startAngle, double endAngle)
        {
            Center = center;
            Normal = normal.GetNormal();
            Radius = radius;
            // The reference vector is made perpendicular to the normal.
            Vector3d r = referenceVector - Normal * referenceVector.DotProduct(Normal);
            if (r.IsZeroLength())
            {
                r = DefaultReference(Normal);
            }
            xDir = r.GetNormal();
            yDir = Normal.CrossProduct(xDir);
            ReferenceVector = xDir;
            if (endAngle < startAngle)
            {
                endAngle += 2 * Math.PI * Math.Ceiling((startAngle - endAngle) / (2 * Math.PI));
            }
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        /// <summary>The arc from startPoint through pointOnArc to endPoint.</summary>
        public CircularArc3d(Point3d startPoint, Point3d pointOnArc, Point3d endPoint)
        {
            Vector3d a = pointOnArc - startPoint;
            Vector3d b = endPoint - startPoint;
            Vector3d n = a.CrossProduct(b);
            if (n.IsZeroLength())
            {
                throw new ArgumentException("The three points are collinear.");
            }
            // Circumcentre of the triangle.
            double n2 = n.DotProduct(n);
            Vector3d toCenter = (n.CrossProduct(a) * b.DotProduct(b) + b.CrossProduct(n) * a.DotProduct(a)) / (2 * n2);
            Center = startPoint + toCenter;
            Normal = n.GetNormal();
            Radius = toCenter.Length;
            xDir = (startPoint - Center).GetNormal();
            yDir = Normal.CrossProduct(xDir);
            ReferenceVector = xDir;
            StartAngle = 0;
            EndAngle = AngleOf(endPoint);
            if (EndAngle <= 0)
            {
                EndAngle += 2 * Math.PI;
            }
        }

        public Point3d Center { get; }

        public Vector3d Normal { get; }

        public Vector3d ReferenceVector { get; }

        public double Radius { get; }

        public double StartAngle { get; }

        public double EndAngle { get; }

        public override Interval GetInterval()
        {
            return new Interval(StartAngle, EndAngle, GfTol);
        }

        public override Point3d EvaluatePoint(double param)
        {
            return Center + xDir * (Radius * Math.Cos(param)) + yDir * (Radius * Math.Sin(param));
        }

        public override double GetLength(double fromParameter, double toParameter, double tolerance)
        {
            return Math.Abs(toParameter - fromParameter) * Radius;
        }

        public override double GetParameterAtLength(double param, double length, bool isForward, double tolerance)
        {
            if (Radius == 0)
            {
                return param;
            }
            double p = param + (isForward ? 1 : -1) * length / Radius;
            return Clamp(p, StartAngle, EndAngle);
        }

        public override PointOnCurve3d GetClosestPointTo(Point3d p)
        {
            Vector3d v = p - Center;
            if (new Vector3d(v.DotProduct(xDir), v.DotProduct(yDir), 0).IsZeroLength())
            {
                return new PointOnCurve3d(this, StartAngle);
            }
            double a = AngleOf(p);
            // Bring the angle into [StartAngle, StartAngle + 2 pi).
            double rel = a - StartAngle;
            rel -= 2 * Math.PI * Math.Floor(rel / (2 * Math.PI));
            double candidate = StartAngle + rel;
            if (candidate <= EndAngle)
            {
                return new PointOnCurve3d(this, candidate);
            }
            double ds = EvaluatePoint(StartAngle).DistanceTo(p);
            double de = EvaluatePoint(EndAngle).DistanceTo(p);
            return new PointOnCurve3d(this, ds <= de ? StartAngle : EndAngle);
        }

        public override PointOnCurve3d[] GetSamplePoints(double fromParameter, double toParameter, double approxEps)
        {
            double span = Math.Abs(toParameter - fromParameter);
            int n = SegmentCount(span, approxEps);
            var result = new PointOnCurve3d[n + 1];
            for (int i = 0; i <= n; i++)
            {
                double t = i == n ? toParameter : fromParameter + (toParameter - fromParameter) * i / n;
                result[i] = new PointOnCurve3d(this, t);
            }
            return result;
        }

        public override Entity3d GetOrthoProjectEntity(Plane plane)
        {
            if (Normal.IsParallelTo(plane.Normal))
            {
                return new CircularArc3d(plane.ProjectPoint(Center), Normal, xDir, Radius, StartAngle, EndAngle);
            }
            // Seen at an angle the arc is elliptic: it is given as a fine polyline.
            double eps = Math.Max(Radius * 1e-4, 1e-9);
            var points = new Point3dCollection();
            foreach (PointOnCurve3d s in GetSamplePoints(StartAngle, EndAngle, eps))
            {
                points.Add(plane.ProjectPoint(s.Point));
            }
            return new PolylineCurve3d(points);
        }

        internal int SegmentCount(double span, double approxEps)
        {
            if (span <= 0 || Radius <= 0)
            {
                return 1;
            }
            double eps = approxEps > 0 ? approxEps : Radius * 1e-3;
            double step = eps >= Radius ? Math.PI / 2 : 2 * Math.Acos(1 - eps / Radius);
            step = Math.Min(step, Math.PI / 2);
            return Math.Max(1, Math.Min(100000, (int)Math.Ceiling(span / step - 1e-9)));
        }

        private double AngleOf(Point3d p)
        {
            Vector3d v = p - Center;
            return Math.Atan2(v.DotProduct(yDir), v.DotProduct(xDir));
        }

        internal static Vector3d DefaultReference(Vector3d normal)
        {
            Vector3d r = Vector3d.ZAxis.CrossProduct(normal);
            return r.IsZeroLength() ? Vector3d.XAxis : r.GetNormal();
        }
    }

    /// <summary>Straight pieces through the vertices; parameter i at vertex i.</summary>
    public partial class PolylineCurve3d : Curve3d
    {
        private readonly Point3d[] vertices;

        public PolylineCurve3d(Point3dCollection vertices)
        {
            this.vertices = vertices.ToArray();
            if (this.vertices.Length == 0)
            {
                throw new ArgumentException("A polyline needs a vertex.");
            }
        }

        public int NumberOfControlPoints => vertices.Length;

        public Point3d ControlPointAt(int index)
        {
            return vertices[index];
        }

        public override Interval GetInterval()
        {
            return new Interval(0, Math.Max(0, vertices.Length - 1), GfTol);
        }

        private int Pieces => Math.Max(1, vertices.Length - 1);

        private LineSegment3d Piece(int i)
        {
            return vertices.Length == 1
                ? new LineSegment3d(vertices[0], vertices[0])
                : new LineSegment3d(vertices[i], vertices[i + 1]);
        }

        public override Point3d EvaluatePoint(double param)
        {
            return Pieces3d.Evaluate(Pieces, Piece, param);
        }

        public override double GetLength(double fromParameter, double toParameter, double tolerance)
        {
            return Pieces3d.Length(Pieces, Piece, fromParameter, toParameter);
        }

        public override double GetParameterAtLength(double param, double length, bool isForward, double tolerance)
        {
            return Pieces3d.ParameterAtLength(Pieces, Piece, param, length, isForward);
        }

        public override PointOnCurve3d GetClosestPointTo(Point3d p)
        {
            return Pieces3d.Closest(this, Pieces, Piece, p);
        }

        public override PointOnCurve3d[] GetSamplePoints(double fromParameter, double toParameter, double approxEps)
        {
            return Pieces3d.Samples(this, Pieces, Piece, fromParameter, toParameter, approxEps);
        }

        public override Entity3d GetOrthoProjectEntity(Plane plane)
        {
            var points = new Point3dCollection();
            foreach (Point3d v in vertices)
            {
                points.Add(plane.ProjectPoint(v));
            }
            return new PolylineCurve3d(points);
        }
    }

    /// <summary>Curves joined end to end; piece i spans parameters i..i+1 (mapped onto its own interval).</summary>
    public partial class CompositeCurve3d : Curve3d
    {
        private readonly Curve3d[] curves;

        public CompositeCurve3d(Curve3d[] curves)
        {
            if (curves == null || curves.Length == 0)
            {
                throw new ArgumentException("A composite curve needs a curve.");
            }
            this.curves = (Curve3d[])curves.Clone();
        }

        public Curve3d[] GetCurves()
        {
            return (Curve3d[])curves.Clone();
        }

        public override Interval GetInterval()
        {
            return new Interval(0, curves.Length, GfTol);
        }

        private Curve3d Piece(int i)
        {
            return new Pieces3d.Unit(curves[i]);
        }

        public override Point3d EvaluatePoint(double param)
        {
            return Pieces3d.Evaluate(curves.Length, Piece, param);
        }

        public override double GetLength(double fromParameter, double toParameter, double tolerance)
        {
            return Pieces3d.Length(curves.Length, Piece, fromParameter, toParameter);
        }

        public override double GetParameterAtLength(double param, double length, bool isForward, double tolerance)
        {
            return Pieces3d.ParameterAtLength(curves.Length, Piece, param, length, isForward);
        }

        public override PointOnCurve3d GetClosestPointTo(Point3d p)
        {
            return Pieces3d.Closest(this, curves.Length, Piece, p);
        }

        public override PointOnCurve3d[] GetSamplePoints(double fromParameter, double toParameter, double approxEps)
        {
            return Pieces3d.Samples(this, curves.Length, Piece, fromParameter, toParameter, approxEps);
        }

        public override Entity3d GetOrthoProjectEntity(Plane plane)
        {
            var projected = new List<Curve3d>();
            foreach (Curve3d c in curves)
            {
                if (c.GetOrthoProjectEntity(plane) is Curve3d pc)
                {
                    projected.Add(pc);
                }
            }
            return new CompositeCurve3d(projected.ToArray());
        }
    }

    /// <summary>Shared arithmetic of curves made of pieces, piece i spanning parameters i..i+1.</summary>
    internal static partial class Pieces3d
    {
        /// <summary>A curve seen with its interval mapped onto 0..1.</summary>
        internal sealed partial class Unit : Curve3d
        {
            private readonly Curve3d inner;
            private readonly double lo;
            private readonly double hi;

            internal Unit(Curve3d inner)
            {
                this.inner = inner;
                using (Interval iv = inner.GetInterval())
                {
                    lo = iv.LowerBound;
                    hi = iv.UpperBound;
                }
            }

            private double ToInner(double t)
            {
                return lo + (hi - lo) * t;
            }

            private double FromInner(double p)
            {
                return hi == lo ? 0 : (p - lo) / (hi - lo);
            }

            public override Interval GetInterval()
            {
                return new Interval(0, 1, GfTol);
            }

            public override Point3d EvaluatePoint(double param)
            {
                return inner.EvaluatePoint(ToInner(param));
            }

            public override double GetLength(double fromParameter, double toParameter, double tolerance)
            {
                return inner.GetLength(ToInner(fromParameter), ToInner(toParameter), tolerance);
            }

            public override double GetParameterAtLength(double param, double length, bool isForward, double tolerance)
            {
                return FromInner(inner.GetParameterAtLength(ToInner(param), length, isForward, tolerance));
            }

            public override PointOnCurve3d GetClosestPointTo(Point3d p)
            {
                PointOnCurve3d c = inner.GetClosestPointTo(p);
                return new PointOnCurve3d(this, FromInner(c.Parameter), c.Point);
            }

            public override PointOnCurve3d[] GetSamplePoints(double fromParameter, double toParameter, double approxEps)
            {
                return inner.GetSamplePoints(ToInner(fromParameter), ToInner(toParameter), approxEps)
                    .Select(s => new PointOnCurve3d(this, FromInner(s.Parameter), s.Point)).ToArray();
            }

            public override Entity3d GetOrthoProjectEntity(Plane plane)
            {
                return inner.GetOrthoProjectEntity(plane);
            }
        }

        private static void Locate(int count, double param, out int index, out double local)
        {
            param = Curve3d.Clamp(param, 0, count);
            index = Math.Min(count - 1, (int)Math.Floor(param));
            local = param - index;
        }

        internal static Point3d Evaluate(int count, Func<int, Curve3d> piece, double param)
        {
            Locate(count, param, out int i, out double t);
            return piece(i).EvaluatePoint(t);
        }

        internal static double Length(int count, Func<int, Curve3d> piece, double from, double to)
        {
            if (to < from)
            {
                double tmp = from;
                from = to;
                to = tmp;
            }
            Locate(count, from, out int i0, out double t0);
            Locate(count, to, out int i1, out double t1);
            if (i0 == i1)
            {
                return piece(i0).GetLength(t0, t1, 0);
            }
            double sum = piece(i0).GetLength(t0, 1, 0);
            for (int i = i0 + 1; i < i1; i++)
            {
                sum += piece(i).GetLength(0, 1, 0);
            }
            sum += piece(i1).GetLength(0, t1, 0);
            return sum;
        }

        internal static double ParameterAtLength(int count, Func<int, Curve3d> piece, double param, double length, bool isForward)
        {
            if (length < 0)
            {
                length = -length;
                isForward = !isForward;
            }
            Locate(count, param, out int i, out double t);
            if (!isForward && t == 0 && i > 0)
            {
                // At a joint going backward: continue from the end of the previous piece.
                i--;
                t = 1;
            }
            while (true)
            {
                Curve3d c = piece(i);
                double rest = isForward ? c.GetLength(t, 1, 0) : c.GetLength(0, t, 0);
                bool last = isForward ? i == count - 1 : i == 0;
                if (rest >= length || last)
                {
                    return i + c.GetParameterAtLength(t, length, isForward, 0);
                }
                length -= rest;
                i += isForward ? 1 : -1;
                t = isForward ? 0 : 1;
            }
        }

        internal static PointOnCurve3d Closest(Curve3d owner, int count, Func<int, Curve3d> piece, Point3d p)
        {
            PointOnCurve3d best = null;
            double bestDist = double.MaxValue;
            for (int i = 0; i < count; i++)
            {
                PointOnCurve3d c = piece(i).GetClosestPointTo(p);
                double d = c.Point.DistanceTo(p);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = new PointOnCurve3d(owner, i + c.Parameter, c.Point);
                }
            }
            return best;
        }

        internal static PointOnCurve3d[] Samples(Curve3d owner, int count, Func<int, Curve3d> piece, double from, double to, double eps)
        {
            bool reversed = to < from;
            double a = Math.Min(from, to);
            double b = Math.Max(from, to);
            Locate(count, a, out int i0, out double t0);
            Locate(count, b, out int i1, out double t1);
            var result = new List<PointOnCurve3d>();
            for (int i = i0; i <= i1; i++)
            {
                double s = i == i0 ? t0 : 0;
                double e = i == i1 ? t1 : 1;
                PointOnCurve3d[] part = piece(i).GetSamplePoints(s, e, eps);
                for (int k = 0; k < part.Length; k++)
                {
                    // Each piece after the first repeats the previous piece's end point.
                    if (result.Count > 0 && k == 0)
                    {
                        continue;
                    }
                    result.Add(new PointOnCurve3d(owner, i + part[k].Parameter, part[k].Point));
                }
            }
            if (reversed)
            {
                result.Reverse();
            }
            return result.ToArray();
        }
    }

    public abstract partial class Curve2d : IDisposable
    {
        /// <summary>
        /// The body is empty in this stub, whereas AutoCAD's geometry classes release their native
        /// object when disposed.
        /// </summary>
        public void Dispose()
        {
        }

        public abstract Interval GetInterval();

        public abstract Point2d EvaluatePoint(double param);

        /// <summary>Points from fromParameter to toParameter with chords within approxEps of the curve.</summary>
        public PointOnCurve2d[] GetSamplePoints(double fromParameter, double toParameter, double approxEps)
        {
            return To3d().GetSamplePoints(fromParameter, toParameter, approxEps)
                .Select(s => new PointOnCurve2d(this, s.Parameter)).ToArray();
        }

        /// <summary>The same curve in the XY plane, with the same parameters.</summary>
        internal abstract Curve3d To3d();
    }

    public partial class PointOnCurve2d
    {
        public PointOnCurve2d(Curve2d curve, double param)
        {
            Curve = curve;
            Parameter = param;
            Point = curve.EvaluatePoint(param);
        }

        public Curve2d Curve { get; }

        public double Parameter { get; }

        public Point2d Point { get; }
    }
}
