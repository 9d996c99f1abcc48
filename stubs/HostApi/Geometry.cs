// Stand-in for the CAD host's API (Autodesk.AutoCAD.Geometry), written from the plug-in's callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    /// <summary>Point and vector tolerances. stand-in helper</summary>
    public partial class Tolerance
    {
        public Tolerance(double equalVector, double equalPoint)
        {
            EqualVector = equalVector;
            EqualPoint = equalPoint;
        }

        public double EqualVector { get; }

        public double EqualPoint { get; }

        // stand-in helper
        public static Tolerance Global { get; set; } = new Tolerance(1e-12, 1e-10);
    }

    public partial struct Point2d
    {
        private readonly double x;
        private readonly double y;

        public Point2d(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public double X => x;

        public double Y => y;

        public double GetDistanceTo(Point2d p)
        {
            return (p - this).Length;
        }

        public static Vector2d operator -(Point2d a, Point2d b)
        {
            return new Vector2d(a.x - b.x, a.y - b.y);
        }

        public static Point2d operator +(Point2d p, Vector2d v)
        {
            return new Point2d(p.x + v.X, p.y + v.Y);
        }

        public static bool operator ==(Point2d a, Point2d b)
        {
            return a.GetDistanceTo(b) <= Tolerance.Global.EqualPoint;
        }

        public static bool operator !=(Point2d a, Point2d b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Point2d p && this == p;
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() ^ (y.GetHashCode() * 31);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0},{1})", x, y);
        }
    }

    public partial struct Vector2d
    {
        private readonly double x;
        private readonly double y;

        public Vector2d(double x, double y)
        {
            this.x = x;
            this.y = y;
        }

        public double X => x;

        public double Y => y;

        public double Length => Math.Sqrt(x * x + y * y);

        public double DotProduct(Vector2d v)
        {
            return x * v.x + y * v.y;
        }

        public Vector2d GetNormal()
        {
            double len = Length;
            return len == 0 ? this : new Vector2d(x / len, y / len);
        }

        /// <summary>The vector turned a quarter turn counter-clockwise.</summary>
        public Vector2d GetPerpendicularVector()
        {
            return new Vector2d(-y, x);
        }

        public static Vector2d operator *(Vector2d v, double d)
        {
            return new Vector2d(v.x * d, v.y * d);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0},{1})", x, y);
        }
    }

    public partial struct Point3d
    {
        private readonly double x;
        private readonly double y;
        private readonly double z;

        public Point3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public Point3d(double[] xyz)
        {
            if (xyz == null || xyz.Length != 3)
            {
                throw new ArgumentException("Three coordinates expected.", nameof(xyz));
            }
            x = xyz[0];
            y = xyz[1];
            z = xyz[2];
        }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double X => x;

        public double Y => y;

        public double Z => z;

        public double DistanceTo(Point3d p)
        {
            return (p - this).Length;
        }

        public Point3d TransformBy(Matrix3d m)
        {
            return m.Apply(this);
        }

        public bool IsEqualTo(Point3d p)
        {
            return DistanceTo(p) <= Tolerance.Global.EqualPoint;
        }

        public static Point3d operator +(Point3d p, Vector3d v)
        {
            return new Point3d(p.x + v.X, p.y + v.Y, p.z + v.Z);
        }

        public static Point3d operator -(Point3d p, Vector3d v)
        {
            return new Point3d(p.x - v.X, p.y - v.Y, p.z - v.Z);
        }

        public static Vector3d operator -(Point3d a, Point3d b)
        {
            return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static bool operator ==(Point3d a, Point3d b)
        {
            return a.IsEqualTo(b);
        }

        public static bool operator !=(Point3d a, Point3d b)
        {
            return !a.IsEqualTo(b);
        }

        public override bool Equals(object obj)
        {
            return obj is Point3d p && IsEqualTo(p);
        }

        public override int GetHashCode()
        {
            return x.GetHashCode() ^ (y.GetHashCode() * 31) ^ (z.GetHashCode() * 961);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", x, y, z);
        }
    }

    public partial struct Vector3d
    {
        private readonly double x;
        private readonly double y;
        private readonly double z;

        public Vector3d(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);

        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double X => x;

        public double Y => y;

        public double Z => z;

        public double Length => Math.Sqrt(x * x + y * y + z * z);

        public bool IsZeroLength()
        {
            return Length <= Tolerance.Global.EqualVector;
        }

        public Vector3d GetNormal()
        {
            double len = Length;
            return len == 0 ? this : new Vector3d(x / len, y / len, z / len);
        }

        /// <summary>
        /// A vector at right angles: in the XY plane the vector turned a quarter turn counter-clockwise
        /// about Z (same length); for a vector along Z, the X direction.
        /// </summary>
        public Vector3d GetPerpendicularVector()
        {
            if (Math.Abs(x) > Tolerance.Global.EqualVector || Math.Abs(y) > Tolerance.Global.EqualVector)
            {
                return new Vector3d(-y, x, 0);
            }
            return new Vector3d(Math.Abs(z), 0, 0);
        }

        public double DotProduct(Vector3d v)
        {
            return x * v.x + y * v.y + z * v.z;
        }

        public Vector3d CrossProduct(Vector3d v)
        {
            return new Vector3d(y * v.z - z * v.y, z * v.x - x * v.z, x * v.y - y * v.x);
        }

        /// <summary>Unsigned angle between the vectors, 0 to pi.</summary>
        public double GetAngleTo(Vector3d v)
        {
            double cross = CrossProduct(v).Length;
            double dot = DotProduct(v);
            if (cross == 0 && dot == 0)
            {
                return 0;
            }
            return Math.Atan2(cross, dot);
        }

        /// <summary>Angle from this vector to v counter-clockwise about refVec, 0 to 2 pi.</summary>
        public double GetAngleTo(Vector3d v, Vector3d refVec)
        {
            double angle = GetAngleTo(v);
            if (CrossProduct(v).DotProduct(refVec) < 0)
            {
                angle = 2 * Math.PI - angle;
            }
            return angle;
        }

        public Vector3d TransformBy(Matrix3d m)
        {
            return m.Apply(this);
        }

        public bool IsParallelTo(Vector3d v)
        {
            Vector3d a = GetNormal();
            Vector3d b = v.GetNormal();
            // The cut-off here is a fixed 1e-9 on the cross product of the two unit vectors, and
            // Tolerance.Global is ignored. The host's IsParallelTo overload without a tolerance
            // argument uses the global tolerance instead.
            return a.CrossProduct(b).Length <= 1e-9;
        }

        public static Vector3d operator *(Vector3d v, double d)
        {
            return new Vector3d(v.x * d, v.y * d, v.z * d);
        }

        public static Vector3d operator *(double d, Vector3d v)
        {
            return v * d;
        }

        public static Vector3d operator /(Vector3d v, double d)
        {
            return new Vector3d(v.x / d, v.y / d, v.z / d);
        }

        public static Vector3d operator +(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3d operator -(Vector3d a, Vector3d b)
        {
            return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3d operator -(Vector3d v)
        {
            return new Vector3d(-v.x, -v.y, -v.z);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", x, y, z);
        }
    }

    /// <summary>A 4x4 affine transform acting on column vectors (p' = M p). The default value is the identity.</summary>
    public partial struct Matrix3d
    {
        // Row-major 4x4; null means identity.
        private readonly double[] m;

        private Matrix3d(double[] values)
        {
            m = values;
        }

        public static Matrix3d Identity => new Matrix3d(null);

        public double this[int row, int column] => m == null ? (row == column ? 1.0 : 0.0) : m[row * 4 + column];

        public static Matrix3d Displacement(Vector3d v)
        {
            double[] a = IdentityArray();
            a[3] = v.X;
            a[7] = v.Y;
            a[11] = v.Z;
            return new Matrix3d(a);
        }

        /// <summary>Rotation by angle (counter-clockwise looking down the axis) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d u = axis.GetNormal();
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            double t = 1 - c;
            double[] a = IdentityArray();
            a[0] = t * u.X * u.X + c;
            a[1] = t * u.X * u.Y - s * u.Z;
            a[2] = t * u.X * u.Z + s * u.Y;
            a[4] = t * u.X * u.Y + s * u.Z;
            a[5] = t * u.Y * u.Y + c;
            a[6] = t * u.Y * u.Z - s * u.X;
            a[8] = t * u.X * u.Z - s * u.Y;
            a[9] = t * u.Y * u.Z + s * u.X;
            a[10] = t * u.Z * u.Z + c;
            Matrix3d rot = new Matrix3d(a);
            Vector3d toCenter = center - Point3d.Origin;
            return Displacement(toCenter) * rot * Displacement(-toCenter);
        }

        public static Matrix3d Scaling(double s, Point3d center)
        {
            double[] a = IdentityArray();
            a[0] = s;
            a[5] = s;
            a[10] = s;
            a[3] = center.X * (1 - s);
            a[7] = center.Y * (1 - s);
            a[11] = center.Z * (1 - s);
            return new Matrix3d(a);
        }

        /// <summary>this * right: right acts first.</summary>
        public Matrix3d PostMultiplyBy(Matrix3d right)
        {
            return this * right;
        }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            double[] r = new double[16];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    double sum = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += a[i, k] * b[k, j];
                    }
                    r[i * 4 + j] = sum;
                }
            }
            return new Matrix3d(r);
        }

        internal Point3d Apply(Point3d p)
        {
            if (m == null)
            {
                return p;
            }
            double w = m[12] * p.X + m[13] * p.Y + m[14] * p.Z + m[15];
            if (w == 0)
            {
                w = 1;
            }
            return new Point3d(
                (m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3]) / w,
                (m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7]) / w,
                (m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]) / w);
        }

        internal Vector3d Apply(Vector3d v)
        {
            if (m == null)
            {
                return v;
            }
            return new Vector3d(
                m[0] * v.X + m[1] * v.Y + m[2] * v.Z,
                m[4] * v.X + m[5] * v.Y + m[6] * v.Z,
                m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }

        private static double[] IdentityArray()
        {
            return new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        }
    }

    public partial class Point3dCollection : IEnumerable<Point3d>
    {
        private readonly List<Point3d> items = new List<Point3d>();

        public Point3dCollection()
        {
        }

        // stand-in helper
        public Point3dCollection(IEnumerable<Point3d> points)
        {
            items.AddRange(points);
        }

        public int Count => items.Count;

        public Point3d this[int i]
        {
            get { return items[i]; }
            set { items[i] = value; }
        }

        public int Add(Point3d p)
        {
            items.Add(p);
            return items.Count - 1;
        }

        public void Clear()
        {
            items.Clear();
        }

        public IEnumerator<Point3d> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public partial class IntegerCollection : IEnumerable<int>
    {
        private readonly List<int> items;

        public IntegerCollection()
        {
            items = new List<int>();
        }

        public IntegerCollection(int capacity)
        {
            items = new List<int>(Math.Max(0, capacity));
        }

        public int this[int i]
        {
            get { return items[i]; }
            set { items[i] = value; }
        }

        public int Add(int v)
        {
            items.Add(v);
            return items.Count - 1;
        }

        public IEnumerator<int> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public partial class Interval : IDisposable
    {
        public Interval(double lowerBound, double upperBound, double tolerance)
        {
            LowerBound = Math.Min(lowerBound, upperBound);
            UpperBound = Math.Max(lowerBound, upperBound);
            Tolerance = tolerance;
            IsBounded = true;
        }

        public double LowerBound { get; }

        public double UpperBound { get; }

        public double Tolerance { get; }

        public bool IsBounded { get; }

        public double Length => UpperBound - LowerBound;

        public void Dispose()
        {
        }
    }

    /// <summary>An oriented box: BasePoint plus three edge vectors.</summary>
    public partial class BoundBlock3d : Entity3d
    {
        public BoundBlock3d(Point3d basePoint, Vector3d direction1, Vector3d direction2, Vector3d direction3)
        {
            BasePoint = basePoint;
            Direction1 = direction1;
            Direction2 = direction2;
            Direction3 = direction3;
        }

        public Point3d BasePoint { get; }

        public Vector3d Direction1 { get; }

        public Vector3d Direction2 { get; }

        public Vector3d Direction3 { get; }

        // stand-in helper: the axis-aligned box around the points.
        public static BoundBlock3d AroundPoints(IEnumerable<Point3d> points)
        {
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool any = false;
            foreach (Point3d p in points)
            {
                any = true;
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                minZ = Math.Min(minZ, p.Z);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
                maxZ = Math.Max(maxZ, p.Z);
            }
            if (!any)
            {
                return new BoundBlock3d(Point3d.Origin, new Vector3d(0, 0, 0), new Vector3d(0, 0, 0), new Vector3d(0, 0, 0));
            }
            return new BoundBlock3d(new Point3d(minX, minY, minZ),
                new Vector3d(maxX - minX, 0, 0), new Vector3d(0, maxY - minY, 0), new Vector3d(0, 0, maxZ - minZ));
        }
    }

    public partial class Entity3d : IDisposable
    {
        public bool IsDisposed { get; private set; }

        public void Dispose()
        {
            // In this stub Dispose only sets the flag. The host's geometry entities release their
            // native object when disposed.
            IsDisposed = true;
        }
    }

    public partial class Plane : Entity3d
    {
        public Plane(Point3d origin, Vector3d normal)
        {
            PointOnPlane = origin;
            Normal = normal.GetNormal();
        }

        public Point3d PointOnPlane { get; }

        public Vector3d Normal { get; }

        // stand-in helper: the orthogonal projection of p onto the plane.
        public Point3d ProjectPoint(Point3d p)
        {
            double d = (p - PointOnPlane).DotProduct(Normal);
            return p - Normal * d;
        }
    }
}
