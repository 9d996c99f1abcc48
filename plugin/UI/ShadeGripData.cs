/*
 * Provides a grip that draws a curve as a thick shaded band, with optional offset bands beside it.
 * The constructor stores the curve, colour and offsets and places the grip point at the centre of
 * the curve's bounding block. At draw time the band width comes from the grip size in pixels and
 * is converted to world units through the viewport's pixel density. Each offset becomes offset
 * curves drawn with their own colour and transparency, and the earlier traits are restored
 * afterwards. Offsetting goes through a temporary database curve and falls back to a polyline
 * through sampled points when that yields nothing.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Civil.Brirono.UI
{
    public class ShadeGripData : GripData
    {
        //We need this as the color replaced by model space noun entity color during iteration
        public EntityColor Color { get; set; }
        public Curve3d Curve { get; set; }
        public OffsetData[] OffsetDatas { get; set; }

        public ShadeGripData(Curve3d curve, EntityColor color, OffsetData[] offsetDatas)
        {
            Curve = curve;
            Color = color;
            OffsetDatas = offsetDatas;

            using(var curveInterval = Curve.GetInterval())
            {
                // The grip point sits halfway along both edges from the base of the curve's
                // bounding block: the centre of the shade.
                GripPoint = Curve.OrthoBoundBlock.BasePoint + 0.5 * Curve.OrthoBoundBlock.Direction1 + 0.5 * Curve.OrthoBoundBlock.Direction2;
            }

            GizmosEnabled = false;
            RubberBandLineDisabled = true;
            ModeKeywordsDisabled = true;
            HotGripInvokesRightClick = false;
            SkipWhenShared = false; //Because grip is put at center of each shade
            IsPerViewport = false;
            TriggerGrip = false;
        }

        public override bool ViewportDraw(ViewportDraw draw, ObjectId entityId, DrawType type, Point3d? imageGripPoint, int gripSizeInPixels)
        {
            // Example: a grip size of 7 gives (7+1)/2 = 4 pixels, so the band is about half the
            // grip size, rounded up for odd sizes.
            int shadedWidthInPixels = (gripSizeInPixels + 1) / 2;

            //Iteration Draw already set corresponding EntityColor
            double chordHeight = GradingGeometry.SampleChordHeight;
            using (Interval curveInterval = Curve.GetInterval())
            {
                draw.SubEntityTraits.TrueColor = Color;
                // Samples the whole parameter range of the curve using the shared chord height
                // value.
                var samples = Curve.GetSamplePoints(curveInterval.LowerBound, curveInterval.UpperBound, chordHeight);
                RevealJigBase.DrawLine(draw, shadedWidthInPixels, samples);
            }

            Point2d distInPixel = draw.Viewport.GetNumPixelsInUnitSquare(GripPoint);
            // The smaller pixels-per-unit axis gives the larger world distance. The pixel halving
            // is integer division, so 4 px and 5 px both give 2; at 10 px per unit that is 0.2
            // units.
            double shadeHalfWidth = (shadedWidthInPixels / 2) / Math.Min(distInPixel.X, distInPixel.Y);

            foreach (var offsetData in OffsetDatas)
            {
                // A positive Dist flips the sign of the distance passed to DrawOffset.
                bool offsetIsNegative = offsetData.Dist > 0;

                //Offset Direction confirmed by testing
                if (offsetData.Type == OffsetData.DistUnitType.World)
                {
                    // The band's centre lies half its own width plus half the shade from the
                    // curve, so its inner edge meets the shade. Example: Dist 2 with a shade half
                    // width of 0.2 gives 1.2 units, and at 10 px per unit the band is 20 px wide.
                    var distInWorld = Math.Abs(offsetData.Dist) / 2 + shadeHalfWidth;
                    int offsetWidthInPixels = System.Convert.ToInt32(Math.Abs(offsetData.Dist) * Math.Min(distInPixel.X, distInPixel.Y));
                    DrawOffset(draw, (offsetIsNegative ? -1 : 1) * distInWorld, offsetWidthInPixels, offsetData.Color, offsetData.Transparency);
                }
                else
                {
                    // In scaled mode Dist multiplies the shade's pixel width. For example, Dist
                    // 0.5 with a 4 px shade gives a 2 px band centred (4+2)/2 = 3 px from the
                    // curve, then converted to world units.
                    double offsetWidthInPixels = Math.Abs(offsetData.Dist) * shadedWidthInPixels;
                    var offsetDistInWorld = (shadedWidthInPixels + offsetWidthInPixels) / 2 / Math.Min(distInPixel.X, distInPixel.Y);
                    DrawOffset(draw, (offsetIsNegative ? -1 : 1) * offsetDistInWorld, System.Convert.ToInt32(offsetWidthInPixels), offsetData.Color, offsetData.Transparency);
                }
            }
            return true;
        }

        /// <summary>
        /// Draws every offset curve with the given colour and transparency, then puts back the
        /// earlier traits so later drawing is unaffected. Nothing is drawn, and no traits change,
        /// when the offset yields no curves.
        /// </summary>
        public void DrawOffset(ViewportDraw draw, double offsetDist, int shadeWidthInPixels, EntityColor offsetColor, Transparency transparency)
        {
            double chordHeight = GradingGeometry.SampleChordHeight;
            var offsetCurves = GetOffset(Curve, offsetDist);
            if (offsetCurves.Length > 0)
            {
                var oldColor = draw.SubEntityTraits.TrueColor;
                var oldTransparency = draw.SubEntityTraits.Transparency;

                draw.SubEntityTraits.TrueColor = offsetColor;
                draw.SubEntityTraits.Transparency = transparency;
                foreach (var curve in offsetCurves)
                {
                    using (var curveInterval = curve.GetInterval())
                    {
                        var samples = curve.GetSamplePoints(curveInterval.LowerBound, curveInterval.UpperBound, chordHeight);
                        RevealJigBase.DrawLine(draw, shadeWidthInPixels, samples);
                    }
                }
                draw.SubEntityTraits.Transparency = oldTransparency;
                draw.SubEntityTraits.TrueColor = oldColor;
            }
        }

        /// <summary>
        /// Offsets a geometry curve in the XY plane through a temporary database curve built with Z
        /// as its normal. If that yields nothing, the curve is resampled into a flat polyline with
        /// no bulges and offset again, and the result may still be empty.
        /// </summary>
        public static Curve3d[] GetOffset(Curve3d curve, double dist)
        {
            List<Curve3d> ret = new List<Curve3d>();
            using (var tmpDbCurve = Autodesk.AutoCAD.DatabaseServices.Curve.CreateFromGeCurve(curve, Vector3d.ZAxis))
            {
                double offsetFactor = dist;
                if (tmpDbCurve is Line)
                {
                    //For Some reason Line offset in opossite direction
                    offsetFactor = -offsetFactor;
                }
                ret = GetOffset(tmpDbCurve, offsetFactor);
            }

            if (ret.Count == 0)
            {
                //Some of the curves cannot be offset
                using (var interval = curve.GetInterval())
                {
                    var samplePoints = curve.GetSamplePoints(interval.LowerBound, interval.UpperBound, GradingGeometry.SampleChordHeight);
                    Polyline tmpPl = new Polyline();
                    for (int i = 0; i < samplePoints.Length; ++i)
                    {
                        Point2d point = new Point2d(samplePoints[i].Point.X, samplePoints[i].Point.Y);
                        tmpPl.AddVertexAt(tmpPl.NumberOfVertices, point, 0, 0, 0);
                    }
                    ret = GetOffset(tmpPl, dist);
                    tmpPl.Dispose();
                }
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Offsets a database curve, turns each result into a projected geometry curve and disposes
        /// each database result as it goes; null projections are dropped. Any exception clears
        /// partial results, so callers see an empty list and can fall back.
        /// </summary>
        public static List<Curve3d> GetOffset(Autodesk.AutoCAD.DatabaseServices.Curve curve, double dist)
        {
            List<Curve3d> ret = new List<Curve3d>();
            try
            {
                using (var tmpOffset = curve.GetOffsetCurves(dist))
                {
                    for (int i = 0; i < tmpOffset.Count; ++i)
                    {
                        Curve3d curveInPlane = GradingGeometry.GetProjectedCurve(tmpOffset[i]);
                        tmpOffset[i].Dispose();
                        if (curveInPlane != null)
                        {
                            ret.Add(curveInPlane);
                        }
                    }
                }
            }
            catch (Exception)
            {
                ret.Clear();
            }
            return ret;
        }
    }
}
