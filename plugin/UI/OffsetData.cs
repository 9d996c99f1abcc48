/*
 * Describes one offset band drawn beside a shaded grip curve: its distance, colour and
 * transparency, and whether the distance is in drawing units or scaled by the shade's pixel width.
 */
using Autodesk.AutoCAD.Colors;
using System;

namespace Autodesk.Civil.Brirono.UI
{
    public class OffsetData
    {
        public enum DistUnitType
        {
            World,
            /// <summary>
            /// Dist is multiplied by the shade's width in pixels rather than used as a world
            /// distance, as ShadeGripData.ViewportDraw does.
            /// </summary>
            CenterLineScaleFactor
        }

        public double Dist { get; set; }
        public EntityColor Color { get; set; }
        public DistUnitType Type { get; set; }
        public Transparency Transparency { get; set; }

        public OffsetData(double offsetDist, EntityColor offsetColor, Transparency offsetTransparency, DistUnitType offsetType)
        {
            Dist = offsetDist;
            Color = offsetColor;
            Type = offsetType;
            Transparency = offsetTransparency;
        }
    }
}
