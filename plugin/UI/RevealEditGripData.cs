/*
 * Grip that selects a reveal for editing and draws the reveal's span as a coloured band along the
 * curve. The constructor places the grip at the parameter middle of the span, using the same swap
 * and wrap-around rule as the delete grip. A click looks up the object's building-pad property set
 * and asks CommonUI to select that pad at the reveal's index. ViewportDraw redraws the span
 * trimmed at each end, drawing a wider line when the drawing state shows this reveal as selected.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.Brirono.Command;
using Autodesk.Civil.Brirono.Data;
using System;
using System.Linq;
using AcTerrainOpt = Autodesk.Civil.Brirono;

namespace Autodesk.Civil.Brirono.UI
{
    public class RevealEditGripData : GripData
    {
        public RevealEditGripData(Curve3d curve, Reveal reveal)
        {
            Curve = curve;
            Reveal = reveal;

            Color revealColor = reveal.Color;
            Color = new EntityColor((byte)revealColor.r, (byte)revealColor.g, (byte)revealColor.b);

            double param = 0.0;

            Interval interval = Curve.GetInterval();
            double startParam = RevealData.StationToParameter(curve, Reveal.StartStation);
            double endParam = RevealData.StationToParameter(curve, Reveal.EndStation);
            if (!reveal.StationIncrease)
            {
                double temp = startParam;
                startParam = endParam;
                endParam = temp;
            }
            if (endParam > startParam)
            {
                param = ((startParam + endParam) / 2);
            }
            else if (endParam < startParam)
            {
                double max = interval.UpperBound;
                // Wrapped span example with upper bound 10: start 9 and end 4 give (9+10+4)/2 =
                // 11.5, which lies past the bound and becomes 1.5.
                param = (startParam + max + endParam) / 2;
                if (param > max)
                {
                    param = param - max;
                }
            }
            else
            {
                // Equal parameters put the grip exactly at that point.
                param = startParam;
            }

            GripPoint = curve.EvaluatePoint(param);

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

        public override string GetTooltip()
        {
            return AcTerrainOpt.Strings.EDIT_REVEAL_GRIP_TOOLTIP;
        }

        public override GripData.ReturnValue OnHotGrip(ObjectId entityId, GripData.Context contextFlags)
        {
            // Multi-grip, shared-grip or invalid-id cases only return the grip to warm.
            if (contextFlags.HasFlag(GripData.Context.MultiHotGrip) || contextFlags.HasFlag(GripData.Context.SharedGrip) || !entityId.IsValid)
                return GripData.ReturnValue.GripHotToWarm;

            using (OpenCloseTransaction trans = entityId.Database.TransactionManager.StartOpenCloseTransaction())
            {
                ObjectId gfPsetId = trans.GetObject(entityId, OpenMode.ForRead).GetElementPropertySetId(trans, ToolType.BuildingPad);
                // itemId is the property set handle as a string, the same key that ViewportDraw
                // compares against to detect selection.
                CommonUI.SelectInUI(new SelectionId { type = ElementCategoryTypeUI.BuildingPad, itemId = gfPsetId.Handle.ToString(), childIndex = Reveal.Index });
                trans.Commit();
            }

            return GripData.ReturnValue.GetNewGripPoints;
        }

        public override bool ViewportDraw(ViewportDraw draw, ObjectId entityId, GripData.DrawType type, Point3d? imageGripPoint, int gripSizeInPixels)
        {
            EntityColor previousColor = draw.SubEntityTraits.TrueColor;
            Point2d pixels = draw.Viewport.GetNumPixelsInUnitSquare(GripPoint);
            double gripSize = (gripSizeInPixels) / Math.Min(pixels.X, pixels.Y);

            double start = RevealData.StationToParameter(Curve, Reveal.StartStation);
            double end = RevealData.StationToParameter(Curve, Reveal.EndStation);
            if (!Reveal.StationIncrease)
            {
                double temp = start;
                start = end;
                end = temp;
            }
            
            Interval interval = Curve.GetInterval();
            // The band is drawn only when the span is longer than two grip sizes, so a length is
            // still left after both ends are trimmed; shorter reveals draw nothing.
            if (RevealData.ParamDistance(start, end, true, interval) > gripSize * 2.0)
            {
                // Pulls each end in by one grip size so the band stops short of the span's ends.
                start += gripSize;
                end -= gripSize;
                PointOnCurve3d[] points = RevealData.GetSamplePoints(Curve, start, end, true);

                DrawingState state = DocumentDrawingStateExtention.GetDrawingState(Application.DocumentManager.MdiActiveDocument);
                string padId;
                // Opens the object on every draw to get its pad handle for the selection test.
                using (OpenCloseTransaction trans = entityId.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    padId = trans.GetObject(entityId, OpenMode.ForRead).GetElementPropertySetId(trans, ToolType.BuildingPad).Handle.ToString();
                }

                // For example, 7 px grips draw 10 px wide (7*3/2 in integer math) when selected
                // and 4 px ((7+1)/2) otherwise.
                int lineWidth = gripSizeInPixels;
                if (state.gfState.selectedItems.Any(item => item.childIndex == Reveal.Index && item.itemId == padId))
                {
                    lineWidth = lineWidth * 3 / 2;
                }
                else
                {
                    lineWidth = (lineWidth + 1) / 2;
                }

                draw.SubEntityTraits.TrueColor = Color;

                RevealJigBase.DrawLine(draw, lineWidth, points);
            }

            // Restores the colour set before this grip drew.
            draw.SubEntityTraits.TrueColor = previousColor;
            return true;
        }
    }
}
