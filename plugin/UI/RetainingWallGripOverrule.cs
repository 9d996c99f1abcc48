/*
 * Adds shade grips for the retaining wall tool and keeps those grips out of the entity's own
 * grip-move handling. The extra grips come from GripOverruleHelper and are added ahead of the
 * entity's native grips. On a move, ShadeGripData instances are filtered out before the base call,
 * so the entity only receives its own grips. IsApplicable accepts any object, so which entities
 * are affected depends on where the overrule is registered.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Autodesk.Civil.Brirono.Command;
using Autodesk.Civil.Brirono.Data;
using Autodesk.Civil.Internal;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using System.Collections;
using System.Collections.Generic;
using AcTerrainOpt = Autodesk.Civil.Brirono;

namespace Autodesk.Civil.Brirono.UI
{
    public class RetainingWallGripOverrule : GripOverrule
    {
        public override void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir, GetGripPointsFlags bitFlags)
        {
            IList<GripData> gripsToAdd = GripOverruleHelper.GetShadeGrips(entity, ToolType.RetainingWall);
            // The helper may return null, and then only the native grips are produced.
            if (gripsToAdd != null)
            {
                foreach (GripData gripData in gripsToAdd)
                {
                    grips.Add(gripData);
                }
            }

            base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        }

        public override void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            // The base receives a new filtered collection, and the caller's collection is left as
            // it was.
            GripDataCollection parentGrips = new GripDataCollection();
            foreach (GripData gripData in grips)
            {
                if (!(gripData is ShadeGripData))
                {
                    parentGrips.Add(gripData);
                }
            }
            base.MoveGripPointsAt(entity, parentGrips, offset, bitFlags);
        }

        public override bool IsApplicable(RXObject overruledSubject)
        {
            return true;
        }
    }
}
