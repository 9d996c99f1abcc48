/*
 * Adds reveal grips to entities that carry the BuildingPad property set and turns drags of those
 * grips into station edits. For each reveal read through RevealData, GetGripPoints adds four grips
 * on the projected curve: delete, edit, start move and end move. It then drops the entity's own
 * grips that lie closer than curViewUnitSize to any of them. MoveGripPointsAt rewrites a reveal's
 * start or end station for each dragged move grip and saves the data. Other grips that are neither
 * delete nor edit grips go to the base overrule only when no move grip was dragged. IsApplicable
 * accepts every subject.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.Brirono.Data;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.Civil.Brirono.UI
{
    public class RevealGripOverrule : GripOverrule
    {
        private static IList<GripData> GetRevealGrips(Entity entity, double curViewUnitSize, int gripSize)
        {
            // An entity outside a database gets null, so the caller adds no reveal grips and skips
            // the proximity filter.
            if (entity.Database != null)
            {
                using (var tr = entity.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    // We only draw grips for reveals on our base objects.
                    if (GradingObject.PsetIdForObject(ToolType.BuildingPad, entity, tr).IsValid)
                    {
                        // A pad with no reveals or no projected curve returns an empty list rather
                        // than null, so the base grips are still added and nothing is filtered.
                        IList<GripData> grips = new List<GripData>();

                        var revealData = RevealData.GetRevealData(entity, tr);

                        var reveals = revealData.Reveals;
                        if (reveals.Length > 0)
                        {
                            var curve = GradingGeometry.GetProjectedCurve(entity);
                            if (curve != null)
                            {
                                for (int i = 0; i < reveals.Length; i++)
                                {
                                    var reveal = reveals[i];

                                    // The grip size in pixels is scaled by curViewUnitSize, so
                                    // gripSize 5 with curViewUnitSize 0.2 gives 1.0 drawing units.
                                    RevealDeleteGripData deleteGrip = new RevealDeleteGripData(curve, reveal, curViewUnitSize * gripSize);
                                    RevealEditGripData editGrip = new RevealEditGripData(curve, reveal);
                                    // Each move grip receives the whole RevealData so it can
                                    // record the other reveals it clips against while dragged.
                                    RevealMoveGripData moveGripStart = new RevealMoveGripData(curve, reveal, revealData, true);
                                    RevealMoveGripData moveGripEnd = new RevealMoveGripData(curve, reveal, revealData, false);

                                    grips.Add(deleteGrip);
                                    grips.Add(editGrip);
                                    grips.Add(moveGripStart);
                                    grips.Add(moveGripEnd);
                                }
                            }
                        }

                        tr.Commit();
                        return grips;
                    }
                }
            }

            return null;
        }

        public override void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            var revealGrips = GetRevealGrips(entity, curViewUnitSize, gripSize);
            if (revealGrips != null)
            {
                foreach (var revealGrip in revealGrips)
                {
                    grips.Add(revealGrip);
                }
            }

            // The filter below tells base grips from reveal grips by membership in revealGrips,
            // not by their position in the collection.
            base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);

            // Remove grips that are close to a reveal grip (polyline vertex)
            if (revealGrips != null && revealGrips.Count > 0)
            {
                IList<GripData> gripsToRemove = new List<GripData>();
                foreach (GripData grip in grips)
                {
                    if (!revealGrips.Contains(grip))
                    {
                        foreach (var revealGrip in revealGrips)
                        {
                            // A base grip closer than curViewUnitSize to any reveal grip, such as
                            // a vertex at a reveal end, is marked once and the inner loop stops.
                            if (grip.GripPoint.DistanceTo(revealGrip.GripPoint) < curViewUnitSize)
                            {
                                gripsToRemove.Add(grip);
                                break;
                            }
                        }
                    }
                }

                // Removal waits until after the enumeration so the collection is not changed while
                // being iterated, and each removed grip is disposed as it leaves.
                foreach (var gripToRemove in gripsToRemove)
                {
                    grips.Remove(gripToRemove);
                    gripToRemove.Dispose();
                }
            }
        }

        public override void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            GripDataCollection otherGrips = new GripDataCollection();
            var revealGrips = new List<RevealMoveGripData>();

            // Delete and edit grips go into neither list, so dragging them changes nothing here.
            foreach (var grip in grips)
            {
                RevealMoveGripData revealGrip = grip as RevealMoveGripData;
                if (revealGrip != null)
                {
                    revealGrips.Add(revealGrip);
                }
                else if (!(grip is RevealDeleteGripData) && !(grip is RevealEditGripData))
                {
                    otherGrips.Add(grip);
                }
            }

            // When any move grip is in the selection, the other grips are not moved at all.
            if (revealGrips.Count == 0)
            {
                base.MoveGripPointsAt(entity, otherGrips, offset, bitFlags);
            }
            else
            {
                if (entity.Database != null)
                {
                    using (var tr = entity.Database.TransactionManager.StartOpenCloseTransaction())
                    {
                        foreach (var revealGrip in revealGrips)
                        {
                            var pt = revealGrip.GripPoint + offset;

                            // The offset is relative to the display of the object before the move.
                            var param = revealGrip.Curve.GetClosestPointTo(pt).Parameter;

                            // Reveal data is read afresh for each dragged grip, and the reveal is
                            // found by the index stored on that grip.
                            var revealData = RevealData.GetRevealData(entity, tr);

                            var reveals = revealData.Reveals;
                            // A stored index at or beyond the current reveal count is skipped
                            // without an edit.
                            if (reveals.Length > revealGrip.Reveal.Index)
                            {
                                var reveal = reveals[revealGrip.Reveal.Index];

                                double station = RevealData.ParameterToStation(revealGrip.Curve, param);

                                // Clip to the other reveals
                                {
                                    // The opposite station is the fixed end; for a start grip the
                                    // direction is reversed so that clipping walks from the end
                                    // station back toward the dragged start.
                                    var start = revealGrip.IsStart ? reveal.EndStation : reveal.StartStation;
                                    var end = station;
                                    var increase = revealGrip.IsStart ? !reveal.StationIncrease : reveal.StationIncrease;
                                    station = RevealData.ClipEndStation(start, end, increase, revealGrip.OtherReveals);
                                }

                                if (revealGrip.IsStart)
                                {
                                    reveal.StartStation = station;
                                }
                                else
                                {
                                    reveal.EndStation = station;
                                }

                                double startParam = RevealData.StationToParameter(revealGrip.Curve, reveal.StartStation);
                                double endParam = RevealData.StationToParameter(revealGrip.Curve, reveal.EndStation);
                                using (var curveInterval = revealGrip.Curve.GetInterval())
                                {
                                    // Example: dragging one end until it nearly meets the other
                                    // leaves a distance no greater than MinimumRevealLength, so
                                    // nothing is saved and the reveal keeps its stored stations.
                                    if (RevealData.ParamDistance(startParam, endParam, reveal.StationIncrease, curveInterval) > RevealData.MinimumRevealLength)
                                    {
                                        RevealData.SetRevealData(entity, revealData, tr);
                                    }
                                }
                            }
                        }

                        tr.Commit();
                    }
                }
            }
        }

        public override bool IsApplicable(Autodesk.AutoCAD.Runtime.RXObject overruledSubject)
        {
            return true;
        }
    }
}
