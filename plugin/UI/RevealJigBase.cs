/*
 * Shared base for the reveal point jigs: each sample snaps the cursor to the closest point on
 * BaseCurve and records that parameter, and drawing highlights every reveal in RevealData. Sampler
 * returns OK only when the snapped parameter changes, and it sets Valid from IsParameterValid,
 * which rejects stations inside an existing reveal; subclasses may override both. WorldDraw
 * returns false so all drawing happens per viewport, where DrawLine and DrawPoint convert sizes in
 * pixels into drawing units.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.Civil.Brirono.Data;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.Civil.Brirono.UI
{
    public abstract class RevealJigBase : DrawJig
    {
        protected Point3d m_currentPoint;       // Current point under the cursor
        protected PointOnCurve3d m_pointOnCurve;   // Current point projected onto subject curve

        protected RevealJigBase(Curve3d baseCurve, RevealData revealData)
        {
            BaseCurve = baseCurve;
            this.RevealData = revealData;
        }

        public Curve3d BaseCurve { get; private set; }

        public int LineWidthInPixels { get; set; } = 5;

        public EntityColor Color { get; set; } = new EntityColor(255, 0, 0);

        public double CurrentParameter { get; protected set; }

        public RevealData RevealData { get; set; }

        public JigPromptPointOptions PromptOptions { get; set; }

        // True if the current point is valid, otherwise false.
        public bool Valid { get; set; }

        public virtual bool IsParameterValid()
        {
            double station = RevealData.ParameterToStation(BaseCurve, CurrentParameter);
            return !RevealData.IsStationInsideReveal(station);
        }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            PromptPointResult ppr = prompts.AcquirePoint(PromptOptions);
            // Cancel ends the jig; any other status that is not OK, such as a keyword or an empty
            // response, is reported as NoChange.
            if (ppr.Status == PromptStatus.Cancel)
            {
                return SamplerStatus.Cancel;
            }
            else if (ppr.Status == PromptStatus.OK)
            {
                m_currentPoint = ppr.Value;
                m_pointOnCurve = BaseCurve.GetClosestPointTo(ppr.Value);

                // Comparing parameters avoids redraws when the cursor moves but projects to the
                // same point; the first sample counts as a change unless it lands on the initial
                // CurrentParameter.
                if (m_pointOnCurve.Parameter != CurrentParameter)
                {
                    CurrentParameter = m_pointOnCurve.Parameter;
                    Valid = IsParameterValid();
                    return SamplerStatus.OK;
                }
            }

            return SamplerStatus.NoChange;
        }

        protected override bool WorldDraw(WorldDraw draw)
        {
            return false;
        }

        protected override void ViewportDraw(ViewportDraw draw)
        {
            // Highlight existing reveals
            foreach (var reveal in RevealData.Reveals)
            {
                DrawLine(draw, LineWidthInPixels, RevealData.GetRevealSamplePoints(BaseCurve, reveal));
            }
        }

        public static void DrawLine(ViewportDraw draw, int lineWidthInPixels, PointOnCurve3d[] points)
        {
            if (points.Length == 0)
            {
                return;
            }

            // Pixel density is measured at the first point and used for the whole path, so 5
            // pixels at 10 pixels per unit gives a width of 0.5.
            Point2d pixels = draw.Viewport.GetNumPixelsInUnitSquare(points[0].Point);
            double lineWidthInUnits = lineWidthInPixels / Math.Max(pixels.X, pixels.Y);

            using (var polyline = new Polyline())
            {
                foreach (var point in points)
                {
                    // Only X and Y are kept, so the path is drawn as a flat polyline with the same
                    // start and end width at every vertex.
                    polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(point.Point.X, point.Point.Y), 0.0, lineWidthInUnits, lineWidthInUnits);
                }

                draw.Geometry.Polyline(polyline, 0, polyline.NumberOfVertices - 1);
            }
        }

        protected void DrawPoint(ViewportDraw draw, Point3d pt)
        {
            Point2d pixels = draw.Viewport.GetNumPixelsInUnitSquare(pt);
            double lineWidthInUnits = LineWidthInPixels / Math.Max(pixels.X, pixels.Y);

            // The circle radius equals the line width, so the marker keeps a radius of
            // LineWidthInPixels at any zoom.
            draw.Geometry.Circle(pt, lineWidthInUnits, Vector3d.ZAxis);
            if (!this.Valid) // invalid, draw X
            {
                // The X corners use Z 0 rather than the point's Z, matching the flattened path
                // from DrawLine.
                Point3d pt1 = new Point3d(pt.X - lineWidthInUnits, pt.Y - lineWidthInUnits, 0);
                Point3d pt2 = new Point3d(pt.X + lineWidthInUnits, pt.Y - lineWidthInUnits, 0);
                Point3d pt3 = new Point3d(pt.X - lineWidthInUnits, pt.Y + lineWidthInUnits, 0);
                Point3d pt4 = new Point3d(pt.X + lineWidthInUnits, pt.Y + lineWidthInUnits, 0);
                draw.Geometry.WorldLine(pt1, pt4);
                draw.Geometry.WorldLine(pt2, pt3);
            }
        }
    }
}
