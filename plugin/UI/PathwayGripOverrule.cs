/*
 * Gives pathway entities a two-sided shade grip for display while keeping it out of moves.
 * GetGripPoints places the pathway shade grip, when the helper returns one, before the grips the
 * base overrule adds. MoveGripPointsAt passes the base only the grips that are not ShadeGripData.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.Brirono.Data;


namespace Autodesk.Civil.Brirono.UI
{
    public class PathwayGripOverrule : GripOverrule
    {
        public override void GetGripPoints(Entity entity, GripDataCollection grips, double curViewUnitSize, int gripSize, Vector3d curViewDir,
            GetGripPointsFlags bitFlags)
        {
            IList<GripData> shadeGrips = GripOverruleHelper.GetShadeGrips(entity, ToolType.Pathway);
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
        /// The collection is rebuilt because the base must receive only the entity's own grips;
        /// shade grips come from this overrule.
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
        /// Applies to every subject. Entities without the pathway property set get no shade grip
        /// from GetShadeGrips.
        /// </summary>
        public override bool IsApplicable(RXObject overruledSubject)
        {
            return true;
        }
    }
}
