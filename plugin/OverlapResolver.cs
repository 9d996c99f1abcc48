using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.Civil.Brirono
{
    /// <summary>
    /// Result polylines added in priority order, the first one highest. Resolve cuts from each line
    /// the stretches that lie, in plan, on a line of higher priority.
    /// </summary>
    public class OverlapResolver
    {
        private readonly List<Point3d[]> polylines = new();
        private readonly List<List<Point3dCollection>> resolvedLines = new();
        private readonly double tolerance = GfGeTolerance.Point;

        /// <summary>
        /// Adds a polyline given as x,y,z triples and returns its index.
        /// </summary>
        public int AddPolyline(double[] coords)
        {
            var points = new Point3d[coords.Length / 3];
            for (int i = 0; i < points.Length; i++)
            {
                points[i] = new Point3d(coords[i * 3], coords[i * 3 + 1], coords[i * 3 + 2]);
            }
            polylines.Add(points);
            return polylines.Count - 1;
        }

        public void Resolve()
        {
            resolvedLines.Clear();
            for (int i = 0; i < polylines.Count; i++)
            {
                resolvedLines.Add(Cut(polylines[i], polylines.Take(i)));
            }
        }

        /// <summary>
        /// The pieces left of the line at index after Resolve; null for an unknown index.
        /// </summary>
        public List<Point3dCollection> GetResolvedLines(int index)
        {
            return index >= 0 && index < resolvedLines.Count ? resolvedLines[index] : null;
        }

        /// <summary>
        /// True when some stretch of the polyline lies, in plan, on a resolved line.
        /// </summary>
        public bool OverlapWith(Point3dCollection polyline)
        {
            Point3d[] points = polyline.Cast<Point3d>().ToArray();
            foreach (Point3dCollection line in resolvedLines.SelectMany(lines => lines))
            {
                Point3d[] linePoints = line.Cast<Point3d>().ToArray();
                for (int i = 0; i + 1 < points.Length; i++)
                {
                    for (int j = 0; j + 1 < linePoints.Length; j++)
                    {
                        if (Covered(points[i], points[i + 1], linePoints[j], linePoints[j + 1], out _, out _))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        private List<Point3dCollection> Cut(Point3d[] line, IEnumerable<Point3d[]> higherLines)
        {
            var pieces = new List<Point3dCollection>();
            Point3dCollection current = null;
            for (int k = 0; k + 1 < line.Length; k++)
            {
                Point3d p = line[k], q = line[k + 1];
                var covered = new List<double[]>();
                foreach (Point3d[] higher in higherLines)
                {
                    for (int j = 0; j + 1 < higher.Length; j++)
                    {
                        if (Covered(p, q, higher[j], higher[j + 1], out double from, out double to))
                        {
                            covered.Add(new[] { from, to });
                        }
                    }
                }

                bool continues = false;
                foreach (double[] kept in Remaining(covered, Length2d(p, q)))
                {
                    Point3d a = Lerp(p, q, kept[0]), b = Lerp(p, q, kept[1]);
                    // A kept stretch from the segment's start continues the piece that reached the
                    // end of the previous segment.
                    if (current != null && kept[0] == 0.0)
                    {
                        current.Add(b);
                    }
                    else
                    {
                        current = new Point3dCollection();
                        current.Add(a);
                        current.Add(b);
                        pieces.Add(current);
                    }
                    continues = kept[1] == 1.0;
                }
                if (!continues)
                {
                    current = null;
                }
            }
            return pieces;
        }

        /// <summary>
        /// The parts of [0, 1] no covered interval holds, each longer than the tolerance.
        /// </summary>
        private IEnumerable<double[]> Remaining(List<double[]> covered, double length)
        {
            if (length <= tolerance)
            {
                yield break;
            }
            double start = 0.0;
            foreach (double[] interval in covered.OrderBy(c => c[0]))
            {
                if ((interval[0] - start) * length > tolerance)
                {
                    yield return new[] { start, interval[0] };
                }
                start = Math.Max(start, interval[1]);
            }
            if ((1.0 - start) * length > tolerance)
            {
                yield return new[] { start, 1.0 };
            }
        }

        /// <summary>
        /// Whether segment ab lies along segment pq in plan for more than the tolerance; from and
        /// to are the stretch as parameters of pq, snapped to its ends.
        /// </summary>
        private bool Covered(Point3d p, Point3d q, Point3d a, Point3d b, out double from, out double to)
        {
            from = to = 0.0;
            double length = Length2d(p, q);
            if (length <= tolerance || !GradingGeometry.IsPointOnLine(p, q, a, tolerance) || !GradingGeometry.IsPointOnLine(p, q, b, tolerance))
            {
                return false;
            }
            double ta = Parameter(p, q, a), tb = Parameter(p, q, b);
            from = Math.Max(0.0, Math.Min(ta, tb));
            to = Math.Min(1.0, Math.Max(ta, tb));
            if ((to - from) * length <= tolerance)
            {
                return false;
            }
            from = from * length <= tolerance ? 0.0 : from;
            to = (1.0 - to) * length <= tolerance ? 1.0 : to;
            return true;
        }

        private static double Length2d(Point3d p, Point3d q)
        {
            return Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y));
        }

        private static double Parameter(Point3d p, Point3d q, Point3d a)
        {
            double length = Length2d(p, q);
            return ((a.X - p.X) * (q.X - p.X) + (a.Y - p.Y) * (q.Y - p.Y)) / (length * length);
        }

        private static Point3d Lerp(Point3d p, Point3d q, double t)
        {
            return new Point3d(p.X + (q.X - p.X) * t, p.Y + (q.Y - p.Y) * t, p.Z + (q.Z - p.Z) * t);
        }
    }

    /// <summary>
    /// A point kept in a GridPointSpace with the tag it was added with.
    /// </summary>
    public class GridPoint
    {
        public GridPoint(Point3d point, int tag)
        {
            Point = point;
            Tag = tag;
        }

        public Point3d Point { get; }
        public int Tag { get; }
    }

    /// <summary>
    /// Points on a plan grid, so that a point is found again within the tolerance.
    /// </summary>
    public class GridPointSpace
    {
        private readonly Dictionary<(long, long), List<GridPoint>> cells = new();
        private readonly double tolerance = GfGeTolerance.Point;
        private double originX;
        private double originY;
        private double cellSize = 1.0;

        /// <summary>
        /// Sizes the grid to the extents of the polylines (x,y,z triples) and empties it.
        /// </summary>
        public void InitSpace(IEnumerable<double[]> polylines)
        {
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            foreach (double[] coords in polylines)
            {
                for (int i = 0; i + 2 < coords.Length; i += 3)
                {
                    minX = Math.Min(minX, coords[i]);
                    maxX = Math.Max(maxX, coords[i]);
                    minY = Math.Min(minY, coords[i + 1]);
                    maxY = Math.Max(maxY, coords[i + 1]);
                }
            }
            bool empty = minX > maxX;
            originX = empty ? 0.0 : minX;
            originY = empty ? 0.0 : minY;
            cellSize = Math.Max(2 * tolerance, empty ? 1.0 : Math.Max(maxX - minX, maxY - minY) / 1024);
            cells.Clear();
        }

        public GridPoint AddOrGet(Point3d point, int tag)
        {
            GridPoint found = Get(point);
            if (found != null)
            {
                return found;
            }
            var key = Cell(point.X, point.Y);
            if (!cells.TryGetValue(key, out List<GridPoint> cell))
            {
                cells[key] = cell = new List<GridPoint>();
            }
            found = new GridPoint(point, tag);
            cell.Add(found);
            return found;
        }

        /// <summary>
        /// The kept point within the tolerance of point in plan, null when there is none.
        /// </summary>
        public GridPoint Get(Point3d point)
        {
            var (cx, cy) = Cell(point.X, point.Y);
            for (long x = cx - 1; x <= cx + 1; x++)
            {
                for (long y = cy - 1; y <= cy + 1; y++)
                {
                    if (cells.TryGetValue((x, y), out List<GridPoint> cell))
                    {
                        GridPoint found = cell.FirstOrDefault(g => GradingGeometry.FuzzyEqual2d(g.Point, point, tolerance));
                        if (found != null)
                        {
                            return found;
                        }
                    }
                }
            }
            return null;
        }

        private (long, long) Cell(double x, double y)
        {
            return ((long)Math.Floor((x - originX) / cellSize), (long)Math.Floor((y - originY) / cellSize));
        }
    }
}
