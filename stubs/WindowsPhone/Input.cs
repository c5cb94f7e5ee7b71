// Stand-in for Silverlight's System.Windows.Input: key, touch and manipulation event arguments (phone platform stand-in).
namespace System.Windows.Input
{
    using System.Collections.Generic;

    public enum Key
    {
        None = 0,
        Enter = 3,
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public delegate void TouchFrameEventHandler(object sender, TouchFrameEventArgs e);

    public sealed class KeyEventArgs : RoutedEventArgs
    {
        public Key Key { get; internal set; }

        public bool Handled { get; set; }
    }

    public sealed class ManipulationDelta
    {
        public Point Translation { get; internal set; }
    }

    public sealed class ManipulationDeltaEventArgs : RoutedEventArgs
    {
        public ManipulationDelta DeltaManipulation { get; internal set; } = new ManipulationDelta();

        public bool Handled { get; set; }
    }

    public sealed class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        public ManipulationDelta TotalManipulation { get; internal set; } = new ManipulationDelta();

        public bool Handled { get; set; }
    }

    public sealed class TouchPoint
    {
        public Point Position { get; internal set; }
    }

    public sealed class TouchPointCollection : PresentationFrameworkCollection<TouchPoint>
    {
    }

    public sealed class TouchFrameEventArgs : EventArgs
    {
        internal TouchPointCollection Points { get; set; } = new TouchPointCollection();

        /// <summary>
        /// relativeTo is ignored and the points come back as the host stored them, unlike
        /// Silverlight, which gives positions relative to that element.
        /// </summary>
        public TouchPointCollection GetTouchPoints(UIElement relativeTo)
        {
            return this.Points;
        }
    }

    /// <summary>Touch frames come from the screen; none arrive here unless the host raises them.</summary>
    public static class Touch
    {
        public static event TouchFrameEventHandler FrameReported;
    }
}
