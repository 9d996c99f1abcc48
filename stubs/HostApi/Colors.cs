// Stand-in for the CAD host's API (Autodesk.AutoCAD.Colors), written from the plug-in's callers.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod
    {
        ByLayer = 192,
        ByBlock = 193,
        ByColor = 194,
        ByAci = 195,
        ByPen = 196,
        Foreground = 197,
        LayerOff = 198,
        /// <summary>
        /// This stub stops at LayerFrozen, unlike AutoCAD, whose ColorMethod also has None (200).
        /// </summary>
        LayerFrozen = 199
    }

    /// <summary>
    /// A colour given either as red/green/blue (ByColor) or as a colour index (ByAci, ByLayer = 256,
    /// ByBlock = 0, ...). ColorValue is the colour as seen: the RGB, or the index's colour.
    /// </summary>
    public sealed partial class Color
    {
        private readonly byte red;
        private readonly byte green;
        private readonly byte blue;

        private Color(ColorMethod method, short index, byte red, byte green, byte blue)
        {
            ColorMethod = method;
            ColorIndex = index;
            this.red = red;
            this.green = green;
            this.blue = blue;
        }

        public ColorMethod ColorMethod { get; }

        public short ColorIndex { get; }

        public byte Red => red;

        public byte Green => green;

        public byte Blue => blue;

        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(red, green, blue);

        public static Color FromRgb(byte red, byte green, byte blue)
        {
            return new Color(ColorMethod.ByColor, -1, red, green, blue);
        }

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            AciToRgb(colorIndex, out byte r, out byte g, out byte b);
            return new Color(colorMethod, colorIndex, r, g, b);
        }

        public override string ToString()
        {
            return ColorMethod == ColorMethod.ByColor
                ? string.Format("{0},{1},{2}", red, green, blue)
                : ColorMethod + ":" + ColorIndex;
        }

        /// <summary>
        /// Colour of an index: 1-7 the standard red, yellow, green, cyan, blue, magenta, white;
        /// 8 and 9 greys; 10-249 a hue every 15 degrees per ten indices (even: full colour, odd:
        /// pale), darker with the last digit; 250-255 greys; 0, 256 and others white.
        /// </summary>
        private static void AciToRgb(short index, out byte r, out byte g, out byte b)
        {
            switch (index)
            {
                case 1: r = 255; g = 0; b = 0; return;
                case 2: r = 255; g = 255; b = 0; return;
                case 3: r = 0; g = 255; b = 0; return;
                case 4: r = 0; g = 255; b = 255; return;
                case 5: r = 0; g = 0; b = 255; return;
                case 6: r = 255; g = 0; b = 255; return;
                case 8: r = 128; g = 128; b = 128; return;
                case 9: r = 192; g = 192; b = 192; return;
            }
            if (index >= 10 && index <= 249)
            {
                double hue = (index / 10 - 1) * 15.0;
                int digit = index % 10;
                double[] values = { 1.0, 0.8, 0.6, 0.5, 0.3 };
                double value = values[digit / 2];
                double saturation = digit % 2 == 0 ? 1.0 : 0.5;
                HsvToRgb(hue, saturation, value, out r, out g, out b);
                return;
            }
            if (index >= 250 && index <= 255)
            {
                byte grey = (byte)Math.Round(51 + (index - 250) * (204.0 / 5));
                r = g = b = grey;
                return;
            }
            r = g = b = 255;
        }

        private static void HsvToRgb(double hue, double saturation, double value, out byte r, out byte g, out byte b)
        {
            double c = value * saturation;
            double h = hue / 60.0;
            double x = c * (1 - Math.Abs(h % 2 - 1));
            double rr = 0, gg = 0, bb = 0;
            if (h < 1) { rr = c; gg = x; }
            else if (h < 2) { rr = x; gg = c; }
            else if (h < 3) { gg = c; bb = x; }
            else if (h < 4) { gg = x; bb = c; }
            else if (h < 5) { rr = x; bb = c; }
            else { rr = c; bb = x; }
            double m = value - c;
            r = (byte)Math.Round((rr + m) * 255);
            g = (byte)Math.Round((gg + m) * 255);
            b = (byte)Math.Round((bb + m) * 255);
        }
    }

    public partial struct EntityColor
    {
        private readonly byte red;
        private readonly byte green;
        private readonly byte blue;

        public EntityColor(byte red, byte green, byte blue)
        {
            this.red = red;
            this.green = green;
            this.blue = blue;
        }

        public override string ToString()
        {
            return string.Format("{0},{1},{2}", red, green, blue);
        }
    }

    /// <summary>Transparency by alpha: 255 opaque, 0 clear.</summary>
    public partial struct Transparency
    {
        private readonly byte alpha;

        public Transparency(byte alpha)
        {
            this.alpha = alpha;
        }

        public override string ToString()
        {
            return "Alpha " + alpha;
        }
    }
}
