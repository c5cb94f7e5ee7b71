// Stand-in for Silverlight's System.Windows.Media: brushes, colors, image sources and transforms with their arithmetic (phone platform stand-in).
namespace System.Windows.Media
{
    using System.Collections.Generic;
    using System.Windows.Markup;

    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill,
    }

    public struct Color
    {
        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public static class Colors
    {
        public static Color White
        {
            get { return Color.FromArgb(255, 255, 255, 255); }
        }

        public static Color LightGray
        {
            get { return Color.FromArgb(255, 211, 211, 211); }
        }
    }

    public abstract class Brush : DependencyObject
    {
        /// <summary>
        /// Opacity is a plain property here, not the dependency property it is in Silverlight, so
        /// styles, bindings and animations cannot target it.
        /// </summary>
        public double Opacity { get; set; } = 1.0;
    }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            this.Color = color;
        }

        public Color Color { get; set; }
    }

    public sealed class ImageBrush : Brush
    {
        public ImageSource ImageSource { get; set; }
    }

    public abstract class ImageSource : DependencyObject
    {
    }

    public abstract class Projection : DependencyObject
    {
    }

    public sealed class PlaneProjection : Projection
    {
        public double RotationX { get; set; }
    }

    /// <summary>An affine matrix: x' = x*M11 + y*M21 + OffsetX, y' = x*M12 + y*M22 + OffsetY.</summary>
    internal struct Affine
    {
        public double M11;
        public double M12;
        public double M21;
        public double M22;
        public double OffsetX;
        public double OffsetY;

        public static Affine Identity
        {
            get { return new Affine { M11 = 1, M22 = 1 }; }
        }

        public static Affine Translate(double x, double y)
        {
            return new Affine { M11 = 1, M22 = 1, OffsetX = x, OffsetY = y };
        }

        public static Affine Scale(double x, double y)
        {
            return new Affine { M11 = x, M22 = y };
        }

        public Affine Then(Affine next)
        {
            return new Affine
            {
                M11 = this.M11 * next.M11 + this.M12 * next.M21,
                M12 = this.M11 * next.M12 + this.M12 * next.M22,
                M21 = this.M21 * next.M11 + this.M22 * next.M21,
                M22 = this.M21 * next.M12 + this.M22 * next.M22,
                OffsetX = this.OffsetX * next.M11 + this.OffsetY * next.M21 + next.OffsetX,
                OffsetY = this.OffsetX * next.M12 + this.OffsetY * next.M22 + next.OffsetY,
            };
        }

        public Affine Invert()
        {
            double det = this.M11 * this.M22 - this.M12 * this.M21;
            return new Affine
            {
                M11 = this.M22 / det,
                M12 = -this.M12 / det,
                M21 = -this.M21 / det,
                M22 = this.M11 / det,
                OffsetX = (this.M21 * this.OffsetY - this.M22 * this.OffsetX) / det,
                OffsetY = (this.M12 * this.OffsetX - this.M11 * this.OffsetY) / det,
            };
        }

        public Point Apply(Point p)
        {
            return new Point(p.X * this.M11 + p.Y * this.M21 + this.OffsetX, p.X * this.M12 + p.Y * this.M22 + this.OffsetY);
        }
    }

    public abstract class GeneralTransform : DependencyObject
    {
        internal abstract Affine Value { get; }

        public Point Transform(Point point)
        {
            return this.Value.Apply(point);
        }

        public Rect TransformBounds(Rect rect)
        {
            Affine m = this.Value;
            Point[] corners =
            {
                m.Apply(new Point(rect.Left, rect.Top)), m.Apply(new Point(rect.Right, rect.Top)),
                m.Apply(new Point(rect.Left, rect.Bottom)), m.Apply(new Point(rect.Right, rect.Bottom)),
            };
            double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
            foreach (Point p in corners)
            {
                left = Math.Min(left, p.X);
                top = Math.Min(top, p.Y);
                right = Math.Max(right, p.X);
                bottom = Math.Max(bottom, p.Y);
            }

            return new Rect(left, top, right - left, bottom - top);
        }
    }

    public abstract class Transform : GeneralTransform
    {
    }

    public sealed class TranslateTransform : Transform
    {
        public double X { get; set; }

        public double Y { get; set; }

        internal override Affine Value
        {
            get { return Affine.Translate(this.X, this.Y); }
        }
    }

    public sealed class ScaleTransform : Transform
    {
        public double ScaleX { get; set; } = 1;

        public double ScaleY { get; set; } = 1;

        public double CenterX { get; set; }

        public double CenterY { get; set; }

        internal override Affine Value
        {
            get
            {
                return Affine.Translate(-this.CenterX, -this.CenterY)
                    .Then(Affine.Scale(this.ScaleX, this.ScaleY))
                    .Then(Affine.Translate(this.CenterX, this.CenterY));
            }
        }
    }

    /// <summary>Scale about the center, then translation, as Silverlight composes it.</summary>
    public sealed class CompositeTransform : Transform
    {
        public double CenterX { get; set; }

        public double CenterY { get; set; }

        public double ScaleX { get; set; } = 1;

        public double ScaleY { get; set; } = 1;

        public double TranslateX { get; set; }

        public double TranslateY { get; set; }

        internal override Affine Value
        {
            get
            {
                return Affine.Translate(-this.CenterX, -this.CenterY)
                    .Then(Affine.Scale(this.ScaleX, this.ScaleY))
                    .Then(Affine.Translate(this.CenterX + this.TranslateX, this.CenterY + this.TranslateY));
            }
        }
    }

    public sealed class TransformCollection : PresentationFrameworkCollection<Transform>
    {
    }

    [ContentProperty("Children")]
    public sealed class TransformGroup : Transform
    {
        public TransformGroup()
        {
            this.Children = new TransformCollection();
        }

        public TransformCollection Children { get; set; }

        internal override Affine Value
        {
            get
            {
                Affine m = Affine.Identity;
                foreach (Transform t in this.Children)
                {
                    m = m.Then(t.Value);
                }

                return m;
            }
        }
    }

    public abstract class Geometry : DependencyObject
    {
    }
}

namespace System.Windows.Shapes
{
    using System.Windows.Media;

    public abstract class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }

        public Brush Stroke { get; set; }

        public double StrokeThickness { get; set; } = 1;
    }

    public sealed class Rectangle : Shape
    {
    }

    public sealed class Path : Shape
    {
        public Geometry Data { get; set; }
    }
}
