/*
 * Drags a direction from a fixed base point and shows its angle from the X axis. Sampler turns
 * each cursor point into a counter-clockwise angle in degrees, truncated to hundredths. It asks
 * for a redraw only when that angle changes by at least DegreeTol. ViewportDraw then draws the
 * reference ray, the line to the cursor, the arc between them and a degree label sized to a fixed
 * pixel height. CurrentDegrees holds the angle once the drag ends.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.Civil.Brirono.Data;
using NLog;

namespace Autodesk.Civil.Brirono.UI
{
    public class InclinationDirectionJig : DrawJig
    {
        /// <summary>
        /// Last accepted cursor point. Drawing uses it as the end of the direction line and as the
        /// label anchor.
        /// </summary>
        protected Point3d m_currentPoint;
        
        public InclinationDirectionJig( Point3d basePoint, TextStyle style )
        {
            BasePoint = basePoint;
            CurrentDegrees = 0.0;
            TipTextStyle = style;
            PromptOptions = new JigPromptPointOptions( Strings.PROMPT_INCLINATION_SECOND_POINT );
        }
        
        public Vector3d BaseDirection { get; private set; } = Vector3d.XAxis;

        public Point3d BasePoint { get; private set; }

        public double CurrentDegrees{ get; protected set; }

        public double DegreeTol { get; private set; } = 0.01;
        
        public JigPromptPointOptions PromptOptions { get; set; }

        public int TextHeightInPixels { get; set; } = 8;

        public bool Valid { get; set; }

        public EntityColor LineColor { get; set; } = new EntityColor(255, 0, 0);

        public TextStyle TipTextStyle { get; protected set; }

        /// <summary>
        /// Dividing by DegreeTol (0.01) and truncating toward zero keeps hundredths of a degree,
        /// and the fixed 100.0 turns that count back into degrees. For example, 0.7972 radians
        /// gives 45.676°, which becomes 4567 steps and then 45.67.
        /// </summary>
        private double RadiansToDegrees( double radians )
        {
            double degrees = radians * 180.0 / Math.PI;
            return ( ( long ) ( degrees / DegreeTol ) ) / 100.0;
        }

        protected override SamplerStatus Sampler( JigPrompts prompts )
        {
            PromptPointResult res = prompts.AcquirePoint( PromptOptions );
            if( res.Status == PromptStatus.Cancel )
            {
                return SamplerStatus.Cancel;
            }
            else if( res.Status == PromptStatus.OK )
            {
                m_currentPoint = res.Value;
                // Z is dropped, so the angle is measured in the XY plane whatever the cursor
                // elevation.
                Vector3d dirVec = new Vector3d( m_currentPoint.X - BasePoint.X, 
                                                m_currentPoint.Y - BasePoint.Y, 
                                                0.0 );
                if( dirVec.IsZeroLength( ) == false )
                {
                    // The angle is measured about the Z axis, so it runs from 0 to 2π
                    // counter-clockwise from BaseDirection. A cursor straight above the base point
                    // in Y gives 90°.
                    double radians = BaseDirection.GetAngleTo( dirVec, Vector3d.ZAxis );
                    double degrees = RadiansToDegrees( radians );
                    // Changes smaller than DegreeTol fall through to NoChange, which skips a
                    // redraw.
                    if( Math.Abs( degrees - CurrentDegrees ) >= DegreeTol )
                    {
                        CurrentDegrees = degrees;
                        return SamplerStatus.OK;
                    }
                }
                else
                {
                    // A cursor on the base point resets the angle to 0 but still reports NoChange.
                    CurrentDegrees = 0.0;
                }
            }
            return SamplerStatus.NoChange;
        }

        protected override bool WorldDraw( WorldDraw draw )
        {
            // Returning false makes AutoCAD call ViewportDraw, which needs the viewport to size
            // the text.
            return false;
        }

        protected override void ViewportDraw( ViewportDraw draw )
        {
            // Set the color specific to the jig itself
            EntityColor restore = draw.SubEntityTraits.TrueColor;
            draw.SubEntityTraits.TrueColor = LineColor;

            // Compute text size from TextHeightInPixels
            Point2d pixels = draw.Viewport.GetNumPixelsInUnitSquare(BasePoint );
            // Pixels per drawing unit at the base point turn the pixel height into drawing units,
            // using the larger axis. For example, 8 pixels at 4 pixels per unit gives a text size
            // of 2.
            TipTextStyle.TextSize = TextHeightInPixels / Math.Max(pixels.X, pixels.Y);

            // Ray from the base point in the base direction
            Point3d rayPoint = BasePoint + BaseDirection;
            draw.Geometry.Ray(BasePoint, rayPoint);

            // Current direction
            draw.Geometry.WorldLine(BasePoint, m_currentPoint);

            // Arc from the base direction to the current direction
            Vector3d currentDir = m_currentPoint - BasePoint;
            double radians = 0.0;
            if( currentDir.IsZeroLength() == false )
            {
                radians = BaseDirection.GetAngleTo( currentDir, Vector3d.ZAxis );
                // The arc's radius is the cursor distance, and it sweeps the measured angle from
                // BaseDirection, so it ends on the cursor line.
                draw.Geometry.CircularArc(BasePoint, currentDir.Length, Vector3d.ZAxis, BaseDirection, 
                    radians, ArcType.ArcSimple);
            }

            // Restore original color
            draw.SubEntityTraits.TrueColor = restore;

            // Add current degrees info
            System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo( Autodesk.AutoCAD.Runtime.SystemObjects.DynamicLinker.ProductLcid );
            // The label is recomputed from the drawn angle rather than read from CurrentDegrees.
            // It reads 0 when the cursor sits on the base point.
            double degreesBearing = RadiansToDegrees( radians );
            string tip = degreesBearing.ToString("F", cultureInfo) + PropertyFormats.DegreeText;
            Extents2d size = TipTextStyle.ExtentsBox( tip, false, true, null );
            double height = size.MaxPoint.Y - size.MinPoint.Y;

            // Places the label one text size right of the cursor and one text height plus one text
            // size below it.
            Vector3d offsetVec = new Vector3d( TipTextStyle.TextSize, -height - TipTextStyle.TextSize, 0.0 );
            Point3d textDestination = m_currentPoint + offsetVec;

            draw.Geometry.Text( textDestination, Vector3d.ZAxis, Vector3d.XAxis, tip, true,
                TipTextStyle );
        }

    }
}
