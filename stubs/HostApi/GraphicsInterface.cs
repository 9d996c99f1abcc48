// Stand-in for the CAD host's API (Autodesk.AutoCAD.GraphicsInterface), written from the plug-in's callers.
// Nothing is rendered: each drawing call is recorded (in world coordinates) on the Geometry object's Drawn list.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.GraphicsInterface
{
    public enum ArcType
    {
        ArcSimple = 0
    }

    public enum FillType
    {
        FillAlways = 1,
        FillNever = 2
    }

    public partial struct Extents2d
    {
        public Extents2d(Point2d min, Point2d max)
        {
            MinPoint = min;
            MaxPoint = max;
        }

        public Point2d MinPoint { get; }

        public Point2d MaxPoint { get; }
    }

    /// <summary>The traits applied to what is drawn next.</summary>
    public partial class SubEntityTraits
    {
        private short color = 256;

        /// <summary>Colour index; setting it also sets TrueColor to the index's colour.</summary>
        public short Color
        {
            get
            {
                return color;
            }
            set
            {
                color = value;
                var c = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, value);
                TrueColor = new EntityColor(c.Red, c.Green, c.Blue);
            }
        }

        public EntityColor TrueColor { get; set; } = new EntityColor(255, 255, 255);

        public FillType FillType { get; set; } = FillType.FillNever;

        public Transparency Transparency { get; set; } = new Transparency(255);
    }

    /// <summary>One recorded drawing call. stand-in helper</summary>
    public partial class DrawnPrimitive
    {
        /// <summary>The call's name: WorldLine, Ray, Circle, CircularArc, Polygon, Polyline or Text.</summary>
        public string Kind { get; set; }

        /// <summary>Points in world coordinates (the model transform applied): line/ray ends, polygon or polyline vertices, circle/arc centre, text position.</summary>
        public List<Point3d> Points { get; set; } = new List<Point3d>();

        public double Radius { get; set; }

        public Vector3d Normal { get; set; }

        /// <summary>Arc start vector or text direction.</summary>
        public Vector3d Direction { get; set; }

        public double SweepAngle { get; set; }

        public string Text { get; set; }

        public double TextSize { get; set; }

        /// <summary>What was drawn from, e.g. the polyline.</summary>
        public object Source { get; set; }

        public EntityColor TrueColor { get; set; }

        public short Color { get; set; }

        public FillType FillType { get; set; }

        public Transparency Transparency { get; set; }

        public override string ToString()
        {
            return Kind + " " + string.Join(" ", Points.Select(p => p.ToString())) + (Text != null ? " \"" + Text + "\"" : "")
                + " color " + TrueColor;
        }
    }

    /// <summary>Records what is drawn on its Drawn list.</summary>
    public partial class Geometry
    {
        private readonly Stack<Matrix3d> transforms = new Stack<Matrix3d>();

        // stand-in helper
        public Geometry(SubEntityTraits traits)
        {
            Traits = traits;
        }

        // stand-in helper
        public SubEntityTraits Traits { get; }

        /// <summary>Everything drawn, in order. stand-in helper</summary>
        public List<DrawnPrimitive> Drawn { get; } = new List<DrawnPrimitive>();

        // stand-in helper
        public Matrix3d ModelTransform => transforms.Count == 0 ? Matrix3d.Identity : transforms.Peek();

        public bool PushModelTransform(Matrix3d matrix)
        {
            transforms.Push(ModelTransform * matrix);
            return true;
        }

        public bool PopModelTransform()
        {
            if (transforms.Count == 0)
            {
                return false;
            }
            transforms.Pop();
            return true;
        }

        public bool WorldLine(Point3d startPoint, Point3d endPoint)
        {
            Record("WorldLine", startPoint, endPoint);
            return true;
        }

        public bool Circle(Point3d center, double radius, Vector3d normal)
        {
            DrawnPrimitive d = Record("Circle", center);
            d.Radius = TransformLength(radius, normal);
            d.Normal = normal.TransformBy(ModelTransform).GetNormal();
            return true;
        }

        public bool CircularArc(Point3d center, double radius, Vector3d normal, Vector3d startVector, double sweepAngle, ArcType arcType)
        {
            DrawnPrimitive d = Record("CircularArc", center);
            d.Radius = TransformLength(radius, normal);
            d.Normal = normal.TransformBy(ModelTransform).GetNormal();
            d.Direction = startVector.TransformBy(ModelTransform);
            d.SweepAngle = sweepAngle;
            return true;
        }

        public bool Polygon(Point3dCollection points)
        {
            Record("Polygon", points.ToArray());
            return true;
        }

        /// <summary>Records the polyline's points from vertex fromIndex over the given number of segments.</summary>
        public bool Polyline(Autodesk.AutoCAD.DatabaseServices.Polyline value, int fromIndex, int segments)
        {
            var points = new List<Point3d>();
            if (value != null && value.NumberOfVertices > 0 && segments >= 0)
            {
                Curve3d curve = value.GetGeCurve();
                if (curve != null)
                {
                    using (Interval iv = curve.GetInterval())
                    {
                        double from = Math.Max(iv.LowerBound, Math.Min(iv.UpperBound, fromIndex));
                        double to = Math.Max(from, Math.Min(iv.UpperBound, fromIndex + segments));
                        points.AddRange(curve.GetSamplePoints(from, to, 0.01).Select(s => s.Point));
                    }
                }
            }
            DrawnPrimitive d = Record("Polyline", points.ToArray());
            d.Source = value;
            return true;
        }

        public bool Text(Point3d position, Vector3d normal, Vector3d direction, string message, bool raw, TextStyle textStyle)
        {
            DrawnPrimitive d = Record("Text", position);
            d.Normal = normal.TransformBy(ModelTransform).GetNormal();
            d.Direction = direction.TransformBy(ModelTransform);
            d.Text = message;
            d.TextSize = textStyle != null ? textStyle.TextSize : 0;
            d.Source = textStyle;
            return true;
        }

        protected DrawnPrimitive Record(string kind, params Point3d[] points)
        {
            var d = new DrawnPrimitive
            {
                Kind = kind,
                Points = points.Select(p => p.TransformBy(ModelTransform)).ToList(),
                TrueColor = Traits.TrueColor,
                Color = Traits.Color,
                FillType = Traits.FillType,
                Transparency = Traits.Transparency
            };
            Drawn.Add(d);
            return d;
        }

        private double TransformLength(double length, Vector3d normal)
        {
            Vector3d inPlane = normal.GetPerpendicularVector().GetNormal();
            if (inPlane.IsZeroLength())
            {
                inPlane = Vector3d.XAxis;
            }
            return length * inPlane.TransformBy(ModelTransform).Length;
        }
    }

    public partial class WorldGeometry : Geometry
    {
        // stand-in helper
        public WorldGeometry(SubEntityTraits traits)
            : base(traits)
        {
        }
    }

    public partial class ViewportGeometry : Geometry
    {
        // stand-in helper
        public ViewportGeometry(SubEntityTraits traits)
            : base(traits)
        {
        }

        /// <summary>Records a ray from first through second.</summary>
        public bool Ray(Point3d first, Point3d second)
        {
            Record("Ray", first, second);
            return true;
        }
    }

    /// <summary>A plan view at a fixed scale.</summary>
    public partial class Viewport
    {
        // stand-in helper
        public Viewport(double pixelsPerUnit)
        {
            PixelsPerUnit = pixelsPerUnit;
        }

        /// <summary>Screen pixels per drawing unit. stand-in helper</summary>
        public double PixelsPerUnit { get; set; }

        public Point2d GetNumPixelsInUnitSquare(Point3d givenWorldpt)
        {
            return new Point2d(PixelsPerUnit, PixelsPerUnit);
        }
    }

    public abstract partial class CommonDraw
    {
        protected CommonDraw()
        {
            Last = this;
        }

        public SubEntityTraits SubEntityTraits { get; } = new SubEntityTraits();

        /// <summary>The draw context made last (e.g. by a jig drag), so its drawing can be read. stand-in helper</summary>
        public static CommonDraw Last { get; private set; }

        /// <summary>What was drawn on this context. stand-in helper</summary>
        public abstract List<DrawnPrimitive> Drawn { get; }
    }

    public partial class WorldDraw : CommonDraw
    {
        // stand-in helper
        public WorldDraw()
        {
            Geometry = new WorldGeometry(SubEntityTraits);
        }

        public WorldGeometry Geometry { get; }

        public override List<DrawnPrimitive> Drawn => Geometry.Drawn;
    }

    public partial class ViewportDraw : CommonDraw
    {
        /// <summary>A plan view with 10 pixels per drawing unit. stand-in helper</summary>
        public ViewportDraw()
            : this(10.0)
        {
        }

        // stand-in helper
        public ViewportDraw(double pixelsPerUnit)
        {
            Geometry = new ViewportGeometry(SubEntityTraits);
            Viewport = new Viewport(pixelsPerUnit);
        }

        public ViewportGeometry Geometry { get; }

        public Viewport Viewport { get; }

        public override List<DrawnPrimitive> Drawn => Geometry.Drawn;
    }

    /// <summary>Text style for drawn text. Each character is taken as 0.6 of the text size wide.</summary>
    public partial class TextStyle
    {
        public double TextSize { get; set; } = 1.0;

        // stand-in helper
        public string StyleName { get; private set; }

        public void FromTextStyleTableRecord(string textStyleName)
        {
            StyleName = textStyleName;
        }

        public Extents2d ExtentsBox(string text, bool bRaw, bool bNegatedTracking, object drawContext)
        {
            int length = text == null ? 0 : text.Length;
            return new Extents2d(new Point2d(0, 0), new Point2d(length * 0.6 * TextSize, TextSize));
        }
    }
}
