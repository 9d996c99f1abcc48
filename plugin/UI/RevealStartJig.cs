/*
 * Collects the first point of a reveal, using the base jig's snapping and validity check unchanged
 * and adding a marker and a leader from the cursor to the snapped point.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono.UI
{
    public class RevealStartJig : RevealJigBase
    {
        public RevealStartJig(Curve3d baseCurve, RevealData revealData)
            : base(baseCurve, revealData)
        {
            PromptOptions = new JigPromptPointOptions(Strings.PROMPT_REVEAL_START_POINT);
        }

        protected override void ViewportDraw(ViewportDraw draw)
        {
            base.ViewportDraw(draw);

            // No marker is drawn until the first OK sample has set m_pointOnCurve.
            if (m_pointOnCurve != null)
            {
                draw.SubEntityTraits.TrueColor = Color;
                DrawPoint(draw, m_pointOnCurve.Point);

                draw.Geometry.WorldLine(m_currentPoint, m_pointOnCurve.Point);
            }
        }
    }
}
