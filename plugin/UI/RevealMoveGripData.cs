using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono.UI
{
    /// <summary>
    /// Grip for dragging one end of a reveal along the outline. Its position and its list of
    /// neighbours are captured when the grip is created.
    /// </summary>
    public class RevealMoveGripData : GripData
    {
        public RevealMoveGripData(Curve3d curve, Reveal reveal, RevealData revealData, bool isStart)
        {
            this.Curve = curve;
            this.Reveal = reveal;
            this.IsStart = isStart;

            this.InitialParameter = this.IsStart ? RevealData.StationToParameter(curve, reveal.StartStation) : RevealData.StationToParameter(curve, reveal.EndStation);
            // Neighbours are matched by reference, so only this exact reveal object is left out of
            // the clip set.
            this.OtherReveals = new List<Reveal>();
            foreach (var r in revealData.Reveals)
            {
                if (!ReferenceEquals(r, reveal))
                {
                    this.OtherReveals.Add(r);
                }
            }

            var color = reveal.Color;
            // Each channel is cast to byte, so only the low 8 bits of each reveal color component
            // are kept.
            this.Color = new EntityColor((byte)color.r, (byte)color.g, (byte)color.b);

            GripPoint = this.Curve.EvaluatePoint(InitialParameter);
            GizmosEnabled = false;
            ModeKeywordsDisabled = true;
            DrawAtDragImageGripPoint = true;        // Draw the grip shape at the point under the cursor in the drag image draw type
            RubberBandLineDisabled = true;          // Disable the line that draws back to the original station on the curve
            SkipWhenShared = false;
            HotGripInvokesRightClick = false;
            IsPerViewport = false;
        }

        public double InitialParameter { get; private set; }

        public Reveal Reveal { get; private set; }

        public IList<Reveal> OtherReveals { get; private set; }

        public bool IsStart { get; set; }

        public Curve3d Curve { get; set; }

        public EntityColor Color { get; set; }

        public override string GetTooltip()
        {
            if (this.IsStart)
            {
                return Strings.REVEAL_GRIP_TOOLTIP_START_STATION;
            }
            else
            {
                return Strings.REVEAL_GRIP_TOOLTIP_END_STATION;
            }
        }

        private void DrawShape(ViewportDraw draw, double param, int gripSizeInPixels)
        {
            var pt = Curve.EvaluatePoint(param);
            Point2d pixels = draw.Viewport.GetNumPixelsInUnitSquare(pt);
            // Uses the smaller pixel density so the grip is at least the requested size in pixels.
            double gripSize = gripSizeInPixels / Math.Min(pixels.X, pixels.Y);

            // Draw an arrow for the end grip (pointing in the direction of the line)
            if (!IsStart)
            {
                // Find the direction of the line
                var startParam = RevealData.StationToParameter(Curve, this.Reveal.StartStation);
                // Samples from this end back toward the start against the reveal direction, so the
                // first distinct sample gives the incoming direction.
                var points = RevealData.GetSamplePoints(Curve, param, startParam, !this.Reveal.StationIncrease);
                if (points.Length >= 2)
                {
                    // Search for a previous point that has a different 2D coordinate
                    for (int i = 1; i < points.Length; i++)
                    {
                        // Direction
                        var vect = pt - points[i].Point;

                        // 2D version of the direction
                        var ptDirection2D = new Vector3d(vect.X, vect.Y, 0);
                        // Samples that land on the same XY point, such as vertical steps, are
                        // skipped until a usable direction is found.
                        if (!ptDirection2D.IsZeroLength())
                        {
                            var p = ptDirection2D.GetNormal();
                            var perp = p.GetPerpendicularVector();

                            var arrowPoints = new Point3dCollection();

                            // Start with the back of the arrow behind the grip point
                            var arrowCenter = pt - p * gripSize;
                            arrowPoints.Add(arrowCenter);
                            arrowPoints.Add(arrowCenter + perp * gripSize);
                            arrowPoints.Add(pt + p * gripSize);
                            arrowPoints.Add(arrowCenter - perp * gripSize);
                            arrowPoints.Add(arrowCenter);

                            draw.Geometry.Polygon(arrowPoints);

                            return;
                        }
                    }
                }
            }

            // Draw circle for start grip, or when there is no previous segment direction
            draw.Geometry.Circle(pt, gripSize, Vector3d.ZAxis);
        }

        public override bool ViewportDraw(ViewportDraw draw, ObjectId entityId, DrawType type, Point3d? imageGripPoint, int gripSizeInPixels)
        {
            EntityColor traitsColor = draw.SubEntityTraits.TrueColor;
            draw.SubEntityTraits.TrueColor = this.Color;

            if (type == DrawType.DragImageGrip)
            {
                if (imageGripPoint != null)
                {
                    var pt = imageGripPoint.Value;

                    // Clip to the other reveals
                    var closestPoint = this.Curve.GetClosestPointTo(pt);

                    // Draw a line from the arbitrary location back to the closest point
                    double adjustableStation = RevealData.ParameterToStation(Curve, closestPoint.Parameter);
                    double fixedStation = this.IsStart ? this.Reveal.EndStation : this.Reveal.StartStation;
                    double clippedStation = RevealData.ClipEndStation(fixedStation,
                        adjustableStation,
                        this.IsStart ? !this.Reveal.StationIncrease : this.Reveal.StationIncrease,
                        this.OtherReveals);

                    // The leader back to the drag point is drawn only when clipping left the
                    // station unchanged.
                    if (adjustableStation == clippedStation)
                    {
                        // Draw the line back to the unclipped drag point
                        draw.Geometry.WorldLine(imageGripPoint.Value, closestPoint.Point);
                    }

                    double clippedParam = RevealData.StationToParameter(this.Curve, clippedStation);

                    // Draw shape at the clipped grip location
                    draw.SubEntityTraits.FillType = FillType.FillAlways;
                    DrawShape(draw, clippedParam, gripSizeInPixels);
                }
            }
            else
            {
                // Fill the grip so it is easier to see
                draw.SubEntityTraits.FillType = FillType.FillAlways;
                DrawShape(draw, InitialParameter, gripSizeInPixels);

                if (type == DrawType.WarmGrip)
                {
                    // Draw the outline of the grip
                    draw.SubEntityTraits.FillType = FillType.FillNever;
                    // ACI 251 outlines the warm grip over its fill.
                    draw.SubEntityTraits.Color = 251;
                    DrawShape(draw, InitialParameter, gripSizeInPixels);
                }
            }

            // The caller's true color is restored so the changed traits do not carry into later
            // grip drawing.
            draw.SubEntityTraits.TrueColor = traitsColor;

            return true;
        }
    }
}
