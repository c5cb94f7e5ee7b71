// Stand-in for Silverlight's System.Windows value types, event arguments, Application and MessageBox (phone platform stand-in).
namespace System.Windows
{
    using System.Globalization;

    public enum Visibility
    {
        Visible,
        Collapsed,
    }

    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch,
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch,
    }

    public enum GridUnitType
    {
        Auto,
        Pixel,
        Star,
    }

    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
    }

    public struct Size
    {
        public Size(double width, double height)
        {
            this.Width = width;
            this.Height = height;
        }

        public double Width { get; set; }

        public double Height { get; set; }

        public static bool operator ==(Size a, Size b)
        {
            return a.Width == b.Width && a.Height == b.Height;
        }

        public static bool operator !=(Size a, Size b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Size && this == (Size)obj;
        }

        public override int GetHashCode()
        {
            return this.Width.GetHashCode() ^ this.Height.GetHashCode();
        }
    }

    public struct Rect
    {
        /// <summary>
        /// Negative width or height is stored as given here; Silverlight's Rect throws
        /// ArgumentException for either.
        /// </summary>
        public Rect(double x, double y, double width, double height)
        {
            this.X = x;
            this.Y = y;
            this.Width = width;
            this.Height = height;
        }

        public Rect(Point point1, Point point2)
        {
            this.X = Math.Min(point1.X, point2.X);
            this.Y = Math.Min(point1.Y, point2.Y);
            this.Width = Math.Abs(point2.X - point1.X);
            this.Height = Math.Abs(point2.Y - point1.Y);
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public double Left
        {
            get { return this.X; }
        }

        public double Top
        {
            get { return this.Y; }
        }

        public double Right
        {
            get { return this.X + this.Width; }
        }

        public double Bottom
        {
            get { return this.Y + this.Height; }
        }

        public static bool operator ==(Rect a, Rect b)
        {
            return a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height;
        }

        public static bool operator !=(Rect a, Rect b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Rect && this == (Rect)obj;
        }

        public override int GetHashCode()
        {
            return this.X.GetHashCode() ^ this.Y.GetHashCode() ^ this.Width.GetHashCode() ^ this.Height.GetHashCode();
        }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            this.Left = left;
            this.Top = top;
            this.Right = right;
            this.Bottom = bottom;
        }

        public double Left { get; set; }

        public double Top { get; set; }

        public double Right { get; set; }

        public double Bottom { get; set; }
    }

    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel)
        {
        }

        public GridLength(double value, GridUnitType type)
        {
            this.Value = value;
            this.GridUnitType = type;
        }

        public double Value { get; private set; }

        public GridUnitType GridUnitType { get; private set; }

        public static GridLength Auto
        {
            get { return new GridLength(1, GridUnitType.Auto); }
        }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public sealed class SizeChangedEventArgs : RoutedEventArgs
    {
        internal SizeChangedEventArgs(Size previousSize, Size newSize)
        {
            this.PreviousSize = previousSize;
            this.NewSize = newSize;
        }

        public Size PreviousSize { get; private set; }

        public Size NewSize { get; private set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled)
        {
            this.ExceptionObject = ex;
            this.Handled = handled;
        }

        public Exception ExceptionObject { get; set; }

        public bool Handled { get; set; }
    }

    public sealed class PropertyPath
    {
        /// <summary>
        /// pathParameters is dropped, so a path with indexed tokens such as "(0)" keeps them
        /// unresolved, whereas Silverlight fills them from these parameters.
        /// </summary>
        public PropertyPath(string path, params object[] pathParameters)
        {
            this.Path = path;
        }

        public string Path { get; private set; }
    }

    public partial class Application
    {
        private static Application current;

        public Application()
        {
            current = this;
        }

        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static Application Current
        {
            get { return current; }
        }

        public UIElement RootVisual { get; set; }

        public Interop.SilverlightHost Host { get; } = new Interop.SilverlightHost();

        /// <summary>Host side: raises UnhandledException for an exception the app did not catch; answers whether a handler marked it handled.</summary>
        public static bool RaiseUnhandledException(Exception exception)
        {
            Application app = current;
            EventHandler<ApplicationUnhandledExceptionEventArgs> handler = app == null ? null : app.UnhandledException;
            if (handler == null)
            {
                return false;
            }

            ApplicationUnhandledExceptionEventArgs args = new ApplicationUnhandledExceptionEventArgs(exception, false);
            handler(app, args);
            return args.Handled;
        }
    }

    /// <summary>Prints the box to standard output and answers as a user who takes the default, OK.</summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[MessageBox] {0}: {1} [{2}] -> OK", caption, messageBoxText, button));
            return MessageBoxResult.OK;
        }
    }
}

namespace System.Windows.Interop
{
    public sealed class SilverlightHost
    {
        public Settings Settings { get; } = new Settings();
    }

    public sealed class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.ComponentModel
{
    public static class DesignerProperties
    {
        /// <summary>
        /// Fixed at false in this stub; Silverlight answers true while the code runs inside a
        /// design tool.
        /// </summary>
        public static bool IsInDesignTool
        {
            get { return false; }
        }
    }
}
