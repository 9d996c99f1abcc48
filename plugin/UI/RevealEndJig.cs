/*
 * Drives the second pick of a reveal, where the start parameter stays fixed and the cursor,
 * snapped onto the base curve by the base jig, moves the other end. Each OK sample works out which
 * way round the curve the span runs and clips the moving station through
 * RevealData.ClipEndStation. It then recomputes Length, which sets Valid. ViewportDraw draws the
 * existing reveals, the cursor marker and the candidate span from the fixed parameter to the
 * current one. The prompt offers the Reverse keyword and accepts an empty response.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Colors;
using Autodesk.Civil.Brirono.Data;

namespace Autodesk.Civil.Brirono.UI
{
    public class RevealEndJig : RevealJigBase
    {
        public RevealEndJig(Curve3d basePoly, double startParam, RevealData revealData)
            : base(basePoly, revealData)
        {
            // With CurrentParameter starting at the fixed point, the base Sampler reports OK only
            // once the cursor projects to a different parameter.
            FixedParameter = CurrentParameter = startParam;

            PromptOptions = new JigPromptPointOptions(Strings.PROMPT_REVEAL_END_POINT, PropNames.Reverse);
            // Lets the user press Enter without picking a point.
            PromptOptions.UserInputControls = UserInputControls.NullResponseAccepted;
        }

        public double MinimumLength { get; set; } = 0.1;

        public double FixedParameter { get; private set; }

        public bool StationIncrease { get; private set; }

        public bool UseLongHalf { get; set; }

        public double Length { get; private set; }

        public bool Clipped { get; private set; }

        protected override SamplerStatus Sampler(JigPrompts prompts)
        {
            SamplerStatus status = base.Sampler(prompts);
            if (status == SamplerStatus.OK)
            {
                using (var interval = this.BaseCurve.GetInterval())
                {
                    // StationIncrease is true when the long-half test matches UseLongHalf, so
                    // toggling UseLongHalf flips the direction for the same cursor position.
                    StationIncrease = RevealData.IsLongHalf(FixedParameter, CurrentParameter, true, interval) == UseLongHalf;

                    double fixedStation = RevealData.ParameterToStation(BaseCurve, FixedParameter);
                    double adjustableStation = RevealData.ParameterToStation(BaseCurve, CurrentParameter);

                    double clippedStation = RevealData.ClipEndStation(fixedStation, adjustableStation, StationIncrease);
                    Clipped = false;
                    // A changed station means the end was limited; the parameter is pulled back to
                    // the clipped station and Clipped switches how the marker is drawn.
                    if (clippedStation != adjustableStation)
                    {
                        CurrentParameter = RevealData.StationToParameter(BaseCurve, clippedStation);
                        Clipped = true;
                    }

                    Length = RevealData.ParamDistance(FixedParameter, CurrentParameter, StationIncrease, interval);

                    // This replaces the Valid value the base Sampler set from IsParameterValid;
                    // spans shorter than MinimumLength (0.1 by default) make DrawPoint add an X.
                    Valid = Length >= MinimumLength;
                }
            }

            return status;
        }

        protected override void ViewportDraw(ViewportDraw draw)
        {
            base.ViewportDraw(draw);

            draw.SubEntityTraits.TrueColor = Color;

            // When clipped, the marker sits at the clip point and the leader to the cursor is
            // skipped, because the cursor is no longer where the end lies.
            if (!Clipped)
            {
                if (m_pointOnCurve != null)
                {
                    DrawPoint(draw, m_pointOnCurve.Point);

                    draw.Geometry.WorldLine(m_currentPoint, m_pointOnCurve.Point);
                }
            }
            else
            {
                DrawPoint(draw, BaseCurve.EvaluatePoint(CurrentParameter));
            }

            // The candidate span runs from the fixed end in the StationIncrease direction.
            DrawLine(draw, LineWidthInPixels, RevealData.GetSamplePoints(BaseCurve, FixedParameter, CurrentParameter, StationIncrease));
        }
    }
}
