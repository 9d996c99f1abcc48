/*
 * Grip that deletes a reveal from its object when clicked, drawn as a filled X. The constructor
 * maps the reveal's start and end stations to curve parameters and picks the middle of that span,
 * wrapping past the curve's upper bound when the span crosses it. It then samples forward from
 * that point to find a plan direction and shifts the grip sideways by two grip sizes. ViewportDraw
 * scales the X from pixels to model units and rotates it to that direction. OnHotGrip removes the
 * reveal through RevealDeleteMenuItem.RemoveReveal and queues a regen.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.Brirono.Command;
using Autodesk.Civil.Brirono.Data;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using System;
using AcTerrainOpt = Autodesk.Civil.Brirono;

namespace Autodesk.Civil.Brirono.UI
{
    public class RevealDeleteGripData : GripData
    {
        #region XShape
        /// <summary>
        /// Stroke thickness of the X in a unit shape that spans -1 to 1 on both axes.
        /// </summary>
        const double X_LINE_WIDTH = 0.25;
        private static readonly EntityColor X_LINE_COLOR = new EntityColor(255, 0, 0);
        /// <summary>
        /// Closed outline of two crossing bars around the origin, with the last point repeating the
        /// first; DrawX scales it by the grip size.
        /// </summary>
        private static readonly Point3dCollection X_POINTS = new Point3dCollection
        {
            new Point3d(-1.0, 1.0 - X_LINE_WIDTH, 0.0),
            new Point3d(-(1.0 - X_LINE_WIDTH), 1.0, 0.0),
            new Point3d(0.0, X_LINE_WIDTH, 0.0),
            new Point3d(1.0 - X_LINE_WIDTH, 1.0, 0.0),
            new Point3d(1.0, 1.0 - X_LINE_WIDTH, 0.0),
            new Point3d(X_LINE_WIDTH, 0.0, 0.0),
            new Point3d(1.0, -(1.0 - X_LINE_WIDTH), 0.0),
            new Point3d(1.0 - X_LINE_WIDTH, -1.0, 0.0),
            new Point3d(0.0, -X_LINE_WIDTH, 0.0),
            new Point3d(-(1.0 - X_LINE_WIDTH), -1.0, 0.0),
            new Point3d(-1.0, -(1.0 - X_LINE_WIDTH), 0.0),
            new Point3d(-X_LINE_WIDTH, 0.0, 0.0),
            new Point3d(-1.0, 1.0 - X_LINE_WIDTH, 0.0)
        };
        #endregion

        public RevealDeleteGripData(Curve3d curve, Reveal reveal, double gripSize)
        {
            Curve = curve;
            Reveal = reveal;

            Color revealColor = reveal.Color;
            Color = new EntityColor((byte)revealColor.r, (byte)revealColor.g, (byte)revealColor.b);

            double param = 0.0;
            double sampleDistance = 0.1;

            Interval interval = Curve.GetInterval();
            double startParam = RevealData.StationToParameter(curve, Reveal.StartStation);
            double endParam = RevealData.StationToParameter(curve, Reveal.EndStation);
            // When stations run against the curve direction the two parameters are swapped, so the
            // span always runs forward from startParam.
            if (!reveal.StationIncrease)
            {
                double temp = startParam;
                startParam = endParam;
                endParam = temp;
            }
            PointOnCurve3d[] points;
            if (endParam > startParam)
            {
                param = ((startParam + endParam) / 2);
                points = curve.GetSamplePoints(param, endParam, sampleDistance);
            }
            else if (endParam < startParam)
            {
                // Wrapped span examples with upper bound 10. Start 8 and end 2 give (8+10+2)/2 =
                // 10, which is not above max, so sampling runs 10 to 10. Start 9 and end 4 give
                // 11.5, which becomes 1.5 and is sampled up to 4.
                double max = interval.UpperBound;
                param = (startParam + max + endParam) / 2;
                if (param > max)
                {
                    param = param - max;
                    points = curve.GetSamplePoints(param, endParam, sampleDistance);
                }
                else
                {
                    points = curve.GetSamplePoints(param, max, sampleDistance);
                }
            }
            else
            {
                // Equal parameters are treated as a span that starts there and runs to the curve's
                // upper bound.
                param = startParam;
                points = curve.GetSamplePoints(param, interval.UpperBound, sampleDistance);
            }

            // The X axis is the fallback when no sample differs from the first in XY.
            Direction = Vector3d.XAxis;
            if (points.Length > 0)
            {
                // The first sample with a non-zero XY offset from the first point sets the
                // direction; Z differences are ignored, so the X lies flat in plan.
                GripPoint = points[0].Point;
                for (int i = 1; i < points.Length; i++)
                {
                    Point3d point = points[i].Point;
                    Vector3d direction = new Vector3d(point.X - GripPoint.X, point.Y - GripPoint.Y, 0.0);
                    if (!direction.IsZeroLength())
                    {
                        Direction = direction.GetNormal();
                        // Moves the grip two grip sizes along the perpendicular, off the curve
                        // point that the edit grip's midpoint calculation also lands on.
                        GripPoint = GripPoint + Direction.GetPerpendicularVector() * gripSize * 2.0;
                        break;
                    }
                }
            }
            else
                GripPoint = curve.EvaluatePoint(param);

            // Rubber band and mode keywords are off and TriggerGrip is set, so a click acts
            // immediately through OnHotGrip rather than starting a stretch.
            GizmosEnabled = false;
            RubberBandLineDisabled = true;
            ModeKeywordsDisabled = true;
            HotGripInvokesRightClick = false;
            SkipWhenShared = false;
            IsPerViewport = false;
            TriggerGrip = true;
        }

        public Reveal Reveal { get; set; }

        public EntityColor Color { get; set; }

        public Curve3d Curve { get; set; }

        private Vector3d Direction { get; set; }

        public override string GetTooltip()
        {
            return AcTerrainOpt.Strings.REMOVE_REVEAL_GRIP_TOOLTIP;
        }

        public override GripData.ReturnValue OnHotGrip(ObjectId entityId, GripData.Context contextFlags)
        {
            // Multi-grip, shared-grip or invalid-id cases only cool the grip back to warm and
            // delete nothing.
            if (contextFlags.HasFlag(GripData.Context.MultiHotGrip) || contextFlags.HasFlag(GripData.Context.SharedGrip) || !entityId.IsValid)
                return GripData.ReturnValue.GripHotToWarm;

            RevealDeleteMenuItem.RemoveReveal(entityId, Reveal.Index);

            // The regen redraws the entity without the removed reveal, and GetNewGripPoints makes
            // the grips rebuild, which drops this one.
            RegenUtils.QueueForRegen(entityId.OldIdPtr);

            return GripData.ReturnValue.GetNewGripPoints;
        }

        public static void DrawX(ViewportDraw draw, Point3d center, double angle, double size)
        {
            Matrix3d move = Matrix3d.Displacement(new Vector3d(center.X, center.Y, center.Z));
            Matrix3d rotate = Matrix3d.Rotation(angle, Vector3d.ZAxis, Point3d.Origin);
            Matrix3d scale = Matrix3d.Scaling(size, Point3d.Origin);

            // Post-multiplying applies rotation first, then scaling, then the move to center, to
            // each point of the unit X.
            Matrix3d final = move.PostMultiplyBy(scale).PostMultiplyBy(rotate);

            draw.Geometry.PushModelTransform(final);
            draw.SubEntityTraits.FillType = FillType.FillAlways;
            draw.Geometry.Polygon(X_POINTS);
            draw.Geometry.PopModelTransform();
        }

        public override bool ViewportDraw(ViewportDraw draw, ObjectId entityId, GripData.DrawType type, Point3d? imageGripPoint, int gripSizeInPixels)
        {
            EntityColor previousColor = draw.SubEntityTraits.TrueColor;
            Point2d pixels = draw.Viewport.GetNumPixelsInUnitSquare(GripPoint);
            // Converts the pixel grip size to model units using the smaller pixel density; for
            // example, 10 px at 20 px per unit gives 0.5, the X's half-width.
            double gripSize = (gripSizeInPixels) / Math.Min(pixels.X, pixels.Y);

            // The signed angle from the X axis to the direction, about the Z axis.
            double angle = Vector3d.XAxis.GetAngleTo(Direction, Vector3d.ZAxis);

            // Hovered or hot grips keep the current trait colour, and all others are drawn red.
            if (type == DrawType.HoverGrip || type == DrawType.HotGrip)
            {
                draw.SubEntityTraits.TrueColor = previousColor;
            }
            else
            {
                draw.SubEntityTraits.TrueColor = X_LINE_COLOR;
            }

            DrawX(draw, GripPoint, angle, gripSize);

            // Restores the trait colour so later drawing is not tinted.
            draw.SubEntityTraits.TrueColor = previousColor;
            return true;
        }
    }
}
