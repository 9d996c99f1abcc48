/*
 * Turns drawing objects into flat interleaved X,Y coordinate arrays and checks whether those
 * shapes suit each grading tool. GetGeometry reads point objects directly. For other objects it
 * resolves a geometric curve through GetCurve (plain curves, parcel and feature-line base curves,
 * hatch boundaries), projects it onto the XY plane and samples it into [x0, y0, x1, y1, ...].
 * Hatches take a longer path: their external loops become temporary polylines, and several loops
 * are united as regions, whose boundary is then chained back into one curve. ValidateObject
 * applies per-tool shape rules built from IsClosed, IntersectItself and GetPointCount, which rely
 * on the fuzzy-comparison and segment helpers below.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using System;
using System.Collections.Generic;

namespace Autodesk.Civil.Brirono
{
    public class GradingGeometry
    {
        /// <summary>
        /// Plane through the origin with a Z normal; projecting onto it flattens curves before
        /// sampling.
        /// </summary>
        private static readonly Plane XYPlane = new Plane(Point3d.Origin, Vector3d.ZAxis);
        /// <summary>
        /// Maximum chord deviation passed to every GetSamplePoints call, both for 3D curve sampling
        /// and for converting curve-based hatch loops; smaller values give denser point arrays.
        /// </summary>
        private static double m_sampleChordHeight = 0.1;

        /// <summary>
        /// DBPoint and CogoPoint yield a single X,Y pair with Z dropped. Returns null for null
        /// input, for objects GetCurve cannot resolve, and for curves whose parameter interval is
        /// unbounded.
        /// </summary>
        public static double[] GetGeometry(DBObject dbObj)
        {
            if (dbObj == null)
                return null;

            if (dbObj is DBPoint)
            {
                DBPoint pt = dbObj as DBPoint;
                return new double[] { pt.Position.X, pt.Position.Y };
            }
            else if (dbObj is CogoPoint)
            {
                CogoPoint pt = dbObj as CogoPoint;
                return new double[] { pt.Location.X, pt.Location.Y };
            }

            return GetGeometryFromCurve(GetProjectedCurve(dbObj));
        }

        /// <summary>
        /// Objects of the Civil Entity type are excluded even when they are curves, so GetCurve
        /// handles them through its type-specific branches or rejects them.
        /// </summary>
        public static bool IsSimpleCurveObject(DBObject obj)
        {
            return obj is Curve &&
                !(obj is Autodesk.Civil.DatabaseServices.Entity);
        }

        /// <summary>
        /// Returns null when no curve can be resolved, or when the projected entity is not a
        /// Curve3d, because the as-cast yields null.
        /// </summary>
        public static Curve3d GetProjectedCurve(DBObject dbObj)
        {
            Curve3d geCurve = GetCurve(dbObj);
            if (geCurve != null)
            {
                return geCurve.GetOrthoProjectEntity(XYPlane) as Curve3d;
            }
            return null;
        }

        /// <summary>
        /// Also called recursively on temporary polylines from GetHatchCurve and on pieces exploded
        /// from regions; these are plain curves and take the first branch. A parcel or feature line
        /// without a base curve yields null.
        /// </summary>
        private static Curve3d GetCurve(DBObject dbObj)
        {
            if (IsSimpleCurveObject(dbObj))
            {
                return (dbObj as Curve).GetGeCurve();
            }
            else if (dbObj is Parcel)
            {
                Parcel parcel = dbObj as Parcel;
                if (parcel.BaseCurve != null)
                    return parcel.BaseCurve.GetGeCurve();
            }
            else if (dbObj is FeatureLine)
            {
                FeatureLine fl = dbObj as FeatureLine;
                if (fl.BaseCurve != null)
                    return fl.BaseCurve.GetGeCurve();
            }
            else if (dbObj is Hatch)
            {
                return GetHatchCurve(dbObj as Hatch);
            }

            return null;
        }

        /// <summary>
        /// LowPoint and BoundedPoint accept any object without sampling it. Line-style tools only
        /// require no self-crossing, drain and ridge lines must also be open, and area tools must
        /// be closed and not self-crossing. Tool types not listed are rejected.
        /// </summary>
        public static bool ValidateObject(DBObject dbObj, ToolType type)
        {
            if (type == ToolType.LowPoint || type == ToolType.BoundedPoint)
            {
                return true;
            }
            else if (type == ToolType.BendLine || type == ToolType.AlignedEdge ||
                type == ToolType.Curb || type == ToolType.RetainingWall ||
                type == ToolType.Pathway)
            {
                double[] geometry = GetGeometry(dbObj);
                return !IntersectItself(geometry);
            }
            else if (type == ToolType.DrainLine || type == ToolType.RidgeLine)
            {
                double[] geometry = GetGeometry(dbObj);
                return !IsClosed(geometry) && !IntersectItself(geometry);
            }
            else if (type == ToolType.ElevationOffset)
            {
                double[] geometry = GetGeometry(dbObj);
                // Passes only when sampling yields exactly two points, that is, a four-element
                // array.
                return GetPointCount(geometry) == 2;
            }
            else if (type == ToolType.Zone || type == ToolType.BuildingPad ||
                type == ToolType.Pond || type == ToolType.ExclusionZone)
            {
                double[] geometry = GetGeometry(dbObj);
                return IsClosed(geometry) && !IntersectItself(geometry);
            }

            return false;
        }

        /// <summary>
        /// Only loops flagged External contribute, so inner island loops never affect the boundary.
        /// A hatch with no loops, or with no usable external loop, yields null.
        /// </summary>
        private static Curve3d GetHatchCurve(Hatch hatch)
        {
            if (hatch.NumberOfLoops == 0)
                return null;

            using (DBObjectCollection objs = new DBObjectCollection())
            {
                for (int i = 0; i < hatch.NumberOfLoops; i++)
                {
                    HatchLoop loop = hatch.GetLoopAt(i);
                    if ((loop.LoopType & HatchLoopTypes.External) != 0)
                    {
                        // Null when a bulge-vertex loop has fewer than three vertices; such loops
                        // are skipped.
                        Polyline polyline = ToPolyline(loop);
                        if (polyline != null)
                            objs.Add(polyline);
                    }
                }

                if (objs.Count > 0)
                {
                    if (objs.Count == 1)
                    {
                        // A single external loop needs no region work; its polyline is a plain
                        // curve.
                        return GetCurve(objs[0]);
                    }
                    else
                    {
                        // With several loops, every region is unioned into the first one, and the
                        // merged outline is recovered from the exploded region.
                        using (DBObjectCollection region = Region.CreateFromCurves(objs))
                        {
                            if (region.Count > 0)
                            {
                                Region baseRegion = region[0] as Region;
                                for (int i = 1; i < region.Count; i++)
                                {
                                    baseRegion.BooleanOperation(BooleanOperationType.BoolUnite, region[i] as Region);
                                }
                                return GetRegionCurve(baseRegion);
                            }
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Explodes the region into boundary pieces and scans them in order. The first
        /// non-degenerate closed piece is returned at once. Otherwise open pieces are chained
        /// end-to-start within GfGeTolerance.Point, and a gap restarts the chain at the current
        /// piece. Each time the chain returns to its first start point, a composite curve is built
        /// and kept if its area beats the best so far. Returns null when no closed piece or closed
        /// chain is found.
        /// </summary>
        private static Curve3d GetRegionCurve(Region region)
        {
            using (DBObjectCollection objs = new DBObjectCollection())
            {
                region.Explode(objs);
                if (objs.Count == 1)
                {
                    return GetCurve(objs[0]);
                }
                else
                {
                    List<Curve3d> curves = new List<Curve3d>();
                    Curve3d curve = null;
                    double bigArea = 0;
                    for (int i = 0; i < objs.Count; i++)
                    {
                        Curve3d subCurve = GetCurve(objs[i]);
                        Entity3d deCurve;
                        // Null or degenerate pieces are skipped without breaking the current
                        // chain.
                        if (subCurve == null || subCurve.IsDegenerate(out deCurve))
                            continue;
                        if (subCurve.IsClosed())
                        {
                            curve = subCurve;
                            break;
                        }
                        if (curves.Count == 0)
                        {
                            curves.Add(subCurve);
                        }
                        else if (curves[curves.Count - 1].EndPoint.DistanceTo(subCurve.StartPoint) < GfGeTolerance.Point)
                        {
                            curves.Add(subCurve);
                            // Example: pieces A, B and C where A ends at B's start, B ends at C's
                            // start and C ends at A's start; adding C closes the chain, so the
                            // composite of A, B and C is measured.
                            if (curves[0].StartPoint.DistanceTo(curves[curves.Count - 1].EndPoint) < GfGeTolerance.Point)
                            {
                                CompositeCurve3d polyCurve = new CompositeCurve3d(curves.ToArray());
                                double[] geometry = GetGeometryFromCurve(polyCurve);
                                double area = PolygonArea(geometry);
                                if (area > bigArea)
                                {
                                    bigArea = area;
                                    curve = polyCurve;
                                }
                            }
                        }
                        else
                        {
                            curves.Clear();
                            curves.Add(subCurve);
                        }
                    }
                    return curve;
                }
            }
        }

        /// <summary>
        /// Bulge-vertex loops are copied vertex by vertex with their bulge values, so arcs stay
        /// arcs; fewer than three vertices gives null. Curve-based loops are sampled segment by
        /// segment into straight vertices, and a loop with no curves returns an empty polyline.
        /// </summary>
        private static Polyline ToPolyline(HatchLoop loop)
        {
            if (loop.IsPolyline)
            {
                BulgeVertexCollection bulges = loop.Polyline;
                if (bulges.Count >= 3)
                {
                    Polyline polyline = new Polyline(bulges.Count);
                    for (int i = 0; i < bulges.Count; ++i)
                    {
                        BulgeVertex bulge = bulges[i];
                        Point2d p = new Point2d(bulge.Vertex.X, bulge.Vertex.Y);
                        polyline.AddVertexAt(i, p, bulge.Bulge, 0, 0);
                    }
                    return polyline;
                }
            }
            else
            {
                Curve2dCollection curves = loop.Curves;
                Polyline polyline = new Polyline();
                for (int i = 0; i < curves.Count; ++i)
                {
                    Curve2d curve = curves[i];
                    Interval interval = curve.GetInterval();
                    double start = interval.LowerBound;
                    double end = interval.UpperBound;
                    PointOnCurve2d[] points = curve.GetSamplePoints(start, end, m_sampleChordHeight);
                    for (int j = 0; j < points.Length; j++)
                    {
                        Point2d p = points[j].Point;
                        // After the first curve, each curve's first sample repeats the previous
                        // curve's last point, so it is dropped to avoid duplicate vertices.
                        if (i > 0 && j == 0)
                            continue;
                        polyline.AddVertexAt(polyline.NumberOfVertices, p, 0, 0, 0);
                    }
                }
                return polyline;
            }
            return null;
        }

        /// <summary>
        /// Samples over the curve's whole parameter range; unbounded curves cannot be sampled and
        /// give null.
        /// </summary>
        private static double[] GetGeometryFromCurve(Curve3d geCurve)
        {
            if (geCurve != null)
            {
                Interval interval = geCurve.GetInterval();
                if (interval.IsBounded)
                {
                    double start = interval.LowerBound;
                    double end = interval.UpperBound;
                    return GetGeometryFromCurve(geCurve, start, end);
                }
            }

            return null;
        }

        /// <summary>
        /// The array holds two entries per sample point, with each point's Z discarded.
        /// </summary>
        private static double[] GetGeometryFromCurve(Curve3d geCurve, double startParam, double endParam)
        {
            if (geCurve != null)
            {
                PointOnCurve3d[] points = geCurve.GetSamplePoints(startParam, endParam, m_sampleChordHeight);
                double[] geometry = new double[points.Length * 2];
                for (int i = 0; i < points.Length; i++)
                {
                    Point3d p = points[i].Point;
                    geometry[i * 2] = p.X;
                    geometry[i * 2 + 1] = p.Y;
                }
                return geometry;
            }

            return null;
        }

        /// <summary>
        /// Needs more than two points, with the first and last pairs equal within tolerance per
        /// coordinate. Example: [0,0, 1,0, 1,1, 0,0] has four points and matching ends, so it is
        /// closed; two coincident points are not.
        /// </summary>
        public static bool IsClosed(double[] geometry)
        {
            int pointCount = GetPointCount(geometry);

            return pointCount > 2 &&
                FuzzyEqual(geometry[0], geometry[pointCount * 2 - 2], GfGeTolerance.Point) &&
                FuzzyEqual(geometry[1], geometry[pointCount * 2 - 1], GfGeTolerance.Point);
        }

        /// <summary>
        /// Inclusive band [d2 - tol, d2 + tol]; for example FuzzyEqual(1.0, 1.05, 0.1) is true.
        /// </summary>
        public static bool FuzzyEqual(double d1, double d2, double tol)
        {
            return d1 >= d2 - tol && d1 <= d2 + tol;
        }

        public static bool FuzzyZero(double d, double tol)
        {
            return FuzzyEqual(d, 0, tol);
        }

        public static bool FuzzyEqual(Point2d p1, Point2d p2, double tol)
        {
            return FuzzyEqual(p1.X, p2.X, tol) && FuzzyEqual(p1.Y, p2.Y, tol);
        }

        public static bool FuzzyEqual(Point3d p1, Point3d p2, double tol)
        {
            return FuzzyEqual(p1.X, p2.X, tol) && FuzzyEqual(p1.Y, p2.Y, tol) && FuzzyEqual(p1.Z, p2.Z, tol);
        }

        /// <summary>
        /// Compares only X and Y, so points at different elevations still match.
        /// </summary>
        public static bool FuzzyEqual2d(Point3d p1, Point3d p2, double tol)
        {
            return FuzzyEqual(p1.X, p2.X, tol) && FuzzyEqual(p1.Y, p2.Y, tol);
        }

        /// <summary>
        /// Tests against the infinite line through p1 and p2. distVec is (p - p1) turned 90
        /// degrees, so its dot product with the unit line direction is the signed perpendicular
        /// distance. Example: p1=(0,0), p2=(2,0), p=(1,3) gives distVec=(-3,1), a distance of -3,
        /// so the result is false.
        /// </summary>
        public static bool IsPointOnLine(Point3d p1, Point3d p2, Point3d p, double tol)
        {
            Vector2d lineVec = new Vector2d(p2.X - p1.X, p2.Y - p1.Y);
            Vector2d distVec = new Vector2d(p1.Y - p.Y, p.X - p1.X);
            double distance = distVec.DotProduct(lineVec.GetNormal());

            return FuzzyEqual(distance, 0, tol);
        }

        /// <summary>
        /// A segment of near-zero length matches only its endpoints. Otherwise p must lie within
        /// tol of the line and project strictly inside the segment, so the endpoints themselves are
        /// excluded. Example: p1=(0,0), p2=(4,0), p=(2,0) gives a perpendicular term of 0 and a
        /// distance of 8/4=2, which lies in (0,4), so the result is true; p=(0,0) gives distance 0,
        /// so false.
        /// </summary>
        public static bool IsPointOnLineSeg(Point3d p1, Point3d p2, Point3d p, double tol)
        {
            Vector2d lineVec = new Vector2d(p2.X - p1.X, p2.Y - p1.Y);
            Vector2d distVec = new Vector2d(p.X - p1.X, p.Y - p1.Y);
            Vector2d normalVec = new Vector2d(-distVec.Y, distVec.X);

            double lineLen = lineVec.Length;
            if (FuzzyZero(lineLen, tol))
            {
                return FuzzyEqual2d(p1, p, tol) || FuzzyEqual2d(p2, p, tol);
            }
            else if (FuzzyZero(normalVec.DotProduct(lineVec) / lineLen, tol))
            {
                double distance = lineVec.DotProduct(distVec) / lineLen;

                return distance > 0 && distance < lineLen;
            }

            return false;
        }

        /// <summary>
        /// Integer division ignores a trailing odd value; null counts as zero points.
        /// </summary>
        public static int GetPointCount(double[] geometry)
        {
            return geometry != null ? geometry.Length / 2 : 0;
        }

        /// <summary>
        /// Axis-aligned box overlap padded by the point tolerance; a cheap filter before the exact
        /// crossing test.
        /// </summary>
        private static bool BoundIntersect(Point2d min1, Point2d max1, Point2d min2, Point2d max2)
        {
            double tol = GfGeTolerance.Point;

            return min1.X <= max2.X + tol && min1.Y <= max2.Y + tol &&
                max1.X >= min2.X - tol && max1.Y >= min2.Y - tol;
        }

        /// <summary>
        /// True only when p1 and p2 lie strictly on opposite sides of the line through p along v; a
        /// point on the line makes the product zero, which gives false.
        /// </summary>
        private static bool AcrossLine(Point2d p, Vector2d v, Point2d p1, Point2d p2)
        {
            Vector2d v1 = p1 - p;
            Vector2d v2 = p2 - p;

            Vector2d w = v.GetPerpendicularVector();

            return w.DotProduct(v1) * w.DotProduct(v2) < 0;
        }

        /// <summary>
        /// A proper crossing requires each segment to straddle the other's line, so touching at an
        /// endpoint or collinear overlap is not reported.
        /// </summary>
        private static bool AcrossEachOther(Point2d p1, Point2d p2, Point2d p3, Point2d p4)
        {
            Vector2d v1 = p2 - p1;
            Vector2d v2 = p4 - p3;
            return AcrossLine(p1, v1, p3, p4) && AcrossLine(p3, v2, p1, p2);
        }

        /// <summary>
        /// Reports a proper crossing between any two non-adjacent segments. It needs at least four
        /// raw points and, after consecutive duplicates are removed, at least three segments, since
        /// fewer segments cannot cross non-adjacently.
        /// </summary>
        public static bool IntersectItself(double[] geometry)
        {
            int pointCount = GetPointCount(geometry);
            if (pointCount < 4)  // check from 4 points
                return false;

            List<Point2d> points = new List<Point2d>();
            for (int i = 0; i < pointCount; i++)
            {
                Point2d p = new Point2d(geometry[i * 2], geometry[i * 2 + 1]);
                // Consecutive duplicates would create zero-length segments and shift the adjacency
                // checks, so they are dropped.
                if (points.Count == 0 || !FuzzyEqual(p, points[points.Count - 1], GfGeTolerance.Point))
                {
                    points.Add(p);
                }
            }

            int segCount = points.Count - 1;
            if (segCount < 3)  // check from 3 segments
                return false;

            List<Point2d> minPoints = new List<Point2d>();
            List<Point2d> maxPoints = new List<Point2d>();
            for (int i = 0; i < segCount; ++i)
            {
                Point2d p1 = points[i];
                Point2d p2 = points[i + 1];

                double min_x = p1.X;
                double min_y = p1.Y;
                double max_x = p2.X;
                double max_y = p2.Y;
                if (p1.X > p2.X)
                {
                    min_x = p2.X;
                    max_x = p1.X;
                }
                if (p1.Y > p2.Y)
                {
                    min_y = p2.Y;
                    max_y = p1.Y;
                }

                minPoints.Add(new Point2d(min_x, min_y));
                maxPoints.Add(new Point2d(max_x, max_y));
            }

            // Checked on the raw array; removing duplicates never changes the first or last point.
            bool isClosed = IsClosed(geometry);

            for (int i = 0; i < segCount; i++)
            {
                Point2d p1 = points[i];
                Point2d p2 = points[i + 1];

                Point2d minP1 = minPoints[i];
                Point2d maxP1 = maxPoints[i];

                int minInd = 0;
                int maxInd = segCount;
                // In a closed shape the first and last segments share the closing vertex. Example:
                // a square with five points has segments 0 to 3; for i=0, j stops at 2, so segment
                // 3 is skipped, and j=1 is adjacent, leaving only j=2 to test.
                if (isClosed)
                {
                    if (i == 0)
                        maxInd -= 1;
                    if (i == segCount - 1)
                        minInd += 1;
                }
                for (int j = minInd; j < maxInd; ++j)
                {
                    if (j == i || j == i + 1 || j == i - 1)
                        continue;

                    Point2d minP2 = minPoints[j];
                    Point2d maxP2 = maxPoints[j];

                    if (BoundIntersect(minP1, maxP1, minP2, maxP2))
                    {
                        Point2d p3 = points[j];
                        Point2d p4 = points[j + 1];

                        if (AcrossEachOther(p1, p2, p3, p4))
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Fan shoelace formula from the first vertex: it sums the cross products of consecutive
        /// spokes, halves the sum and takes the absolute value. Example: [0,0, 1,0, 1,1, 0,1] gives
        /// 1 + 1 = 2, so the area is 1. Fewer than three points give 0, and a repeated closing
        /// point adds nothing.
        /// </summary>
        public static double PolygonArea(double[] poly)
        {
            double area = 0;

            int count = poly.Length / 2;
            if (count > 2)
            {
                double v1_x, v1_y, v2_x, v2_y;
                v1_x = poly[2] - poly[0];
                v1_y = poly[3] - poly[1];
                for (int i = 1; i < count - 1; i++)
                {
                    v2_x = poly[(i + 1) * 2] - poly[0];
                    v2_y = poly[(i + 1) * 2 + 1] - poly[1];

                    area += v1_x * v2_y - v1_y * v2_x;

                    v1_x = v2_x;
                    v1_y = v2_y;
                }
            }
            area /= 2;

            return Math.Abs(area);
        }

        /// <summary>
        /// Read-only access to the chord height used for all sampling.
        /// </summary>
        public static double SampleChordHeight
        {
            get
            {
                return m_sampleChordHeight;
            }
        }
    }
}
