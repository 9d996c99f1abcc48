/*
 * Adds a shaded-offset grip to curb entities and keeps that grip out of grip moves. GetGripPoints
 * asks GripOverruleHelper for the curb shade grip and adds it ahead of the entity's own grips.
 * MoveGripPointsAt strips every ShadeGripData before handing the rest to the base overrule.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono.UI
{
    public class CurbGripOverrule : GripOverrule
    {
        public override void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir,
            GetGripPointsFlags bitFlags)
        {
            IList<GripData> shadeGrips = GripOverruleHelper.GetShadeGrips(entity, ToolType.Curb);
            if (shadeGrips != null)
            {
                foreach (GripData g in shadeGrips)
                {
                    grips.Add(g);
                }
            }
            base.GetGripPoints(entity, grips, curViewUnitSize, gripSize, curViewDir, bitFlags);
        }
        /// <summary>
        /// Shade grips are added by this overrule, not by the entity, so only the entity's own
        /// grips are forwarded. A selected shade grip is simply left out of the move.
        /// </summary>
        public override void MoveGripPointsAt(Entity entity, GripDataCollection grips, Vector3d offset, MoveGripPointsFlags bitFlags)
        {
            GripDataCollection allowedGrips = new GripDataCollection();
            foreach (GripData g in grips)
            {
                if ((g is ShadeGripData) == false)
                {
                    allowedGrips.Add(g);
                }
            }
            base.MoveGripPointsAt(entity, allowedGrips, offset, bitFlags);
        }
        /// <summary>
        /// Returns true for every subject. Which entities actually get a shade grip is decided in
        /// GetShadeGrips by its property set check.
        /// </summary>
        public override bool IsApplicable(RXObject overruledSubject)
        {
            return true;
        }
    }
}
