// Stand-in for the phone's Bing Maps control (Microsoft.Phone.Controls.Maps) and System.Device.Location: types holding values, with a flat degrees-per-pixel view (phone platform stand-in).
namespace System.Device.Location
{
    public class GeoCoordinate
    {
        /// <summary>
        /// Latitude and Longitude stay 0 here, whereas the parameterless System.Device.Location
        /// constructor leaves both NaN, the unknown location; MapMode.Center starts from this
        /// constructor, so a fresh view sits at 0,0 rather than at an unknown point.
        /// </summary>
        public GeoCoordinate()
        {
        }

        /// <summary>
        /// No range check, in this constructor or in the setters: System.Device.Location throws
        /// ArgumentOutOfRangeException for a latitude outside -90 to 90 or a longitude outside -180
        /// to 180, while this stub keeps any value.
        /// </summary>
        public GeoCoordinate(double latitude, double longitude)
        {
            this.Latitude = latitude;
            this.Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }
}

namespace Microsoft.Phone.Controls.Maps
{
    using System;
    using System.Collections.Generic;
    using System.Device.Location;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Markup;
    using Microsoft.Phone.Controls.Maps.Core;

    public struct PositionOrigin
    {
        public PositionOrigin(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }

        public static PositionOrigin BottomLeft
        {
            get { return new PositionOrigin(0, 1); }
        }

        public double X { get; set; }

        public double Y { get; set; }
    }

    public class LocationRect
    {
        public LocationRect(double north, double west, double south, double east)
        {
            this.North = north;
            this.West = west;
            this.South = south;
            this.East = east;
        }

        public double North { get; set; }

        public double West { get; set; }

        public double South { get; set; }

        public double East { get; set; }

        public GeoCoordinate Center
        {
            get { return new GeoCoordinate((this.North + this.South) / 2, (this.West + this.East) / 2); }
        }
    }

    public abstract class CredentialsProvider
    {
    }

    public class ApplicationIdCredentialsProvider : CredentialsProvider
    {
        public ApplicationIdCredentialsProvider(string applicationId)
        {
            this.ApplicationId = applicationId;
        }

        public string ApplicationId { get; set; }
    }

    public class LoadingErrorEventArgs : EventArgs
    {
    }

    public class RoadMode : MapMode
    {
    }

    public class AerialMode : MapMode
    {
        public AerialMode()
        {
        }

        public AerialMode(bool labelVisibility)
        {
            this.ShowLabels = labelVisibility;
        }

        public bool ShowLabels { get; set; }
    }

    /// <summary>Pins placed at coordinates: each child keeps its location and origin.</summary>
    public class MapLayer : Panel
    {
        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.RegisterAttached("Position", typeof(GeoCoordinate), typeof(MapLayer), null);

        public static readonly DependencyProperty PositionOriginProperty =
            DependencyProperty.RegisterAttached("PositionOrigin", typeof(PositionOrigin), typeof(MapLayer), null);

        public void AddChild(UIElement element, GeoCoordinate location, PositionOrigin origin)
        {
            element.SetValue(PositionProperty, location);
            element.SetValue(PositionOriginProperty, origin);
            this.Children.Add(element);
        }
    }

    [ContentProperty("Children")]
    public class Map : Control
    {
        public Map()
        {
            this.Children = new UIElementCollection(this);
            this.Mode = new RoadMode();
        }

        public event EventHandler<LoadingErrorEventArgs> LoadingError;

        public UIElementCollection Children { get; private set; }

        public CredentialsProvider CredentialsProvider { get; set; }

        private MapMode mode;

        /// <summary>A new mode takes over the view of the one it replaces, as on the phone.</summary>
        public MapMode Mode
        {
            get
            {
                return this.mode;
            }

            set
            {
                if (this.mode != null && value != null)
                {
                    value.ViewportSize = this.mode.ViewportSize;
                    value.SetView(this.mode.Center, this.mode.ZoomLevel, this.mode.Heading, this.mode.Pitch, false);
                }

                this.mode = value;
            }
        }

        internal override IList<UIElement> VisualChildren
        {
            get { return this.Children; }
        }

        public void SetView(GeoCoordinate center, double zoomLevel)
        {
            this.Mode.SetView(center, zoomLevel, this.Mode.Heading, this.Mode.Pitch, false);
        }
    }
}

namespace Microsoft.Phone.Controls.Maps.Core
{
    using System;
    using System.Device.Location;
    using System.Windows;
    using Microsoft.Phone.Controls.Maps;

    /// <summary>The view: a center and zoom level over a viewport (the phone's screen unless the host sets it), 360/(256*2^zoom) degrees per pixel.</summary>
    public abstract class MapMode
    {
        public GeoCoordinate Center { get; private set; } = new GeoCoordinate();

        public double ZoomLevel { get; private set; } = 1;

        public double Heading { get; private set; }

        public double Pitch { get; private set; }

        public Size ViewportSize { get; internal set; } = new Size(480, 800);

        public LocationRect BoundingRectangle
        {
            get
            {
                GeoCoordinate nw = this.ViewportPointToLocation(new Point(0, 0));
                GeoCoordinate se = this.ViewportPointToLocation(new Point(this.ViewportSize.Width, this.ViewportSize.Height));
                return new LocationRect(nw.Latitude, nw.Longitude, se.Latitude, se.Longitude);
            }
        }

        /// <summary>
        /// One degrees-per-pixel figure serves both axes, so latitude maps to pixels linearly. The
        /// phone's Bing Maps control draws in the Web Mercator projection instead, where a degree
        /// of latitude spans more pixels the farther it lies from the equator. For example, at zoom
        /// 1 this gives 360/(256*2) = 0.703125 degrees per pixel at every latitude.
        /// </summary>
        private double DegreesPerPixel
        {
            get { return 360 / (256 * Math.Pow(2, this.ZoomLevel)); }
        }

        /// <summary>
        /// usePanAndZoomAnimation is ignored and the view changes at once, whereas the phone
        /// control can animate the pan and zoom to the new view.
        /// </summary>
        public void SetView(GeoCoordinate center, double zoomLevel, double heading, double pitch, bool usePanAndZoomAnimation)
        {
            this.Center = new GeoCoordinate(center.Latitude, center.Longitude);
            this.ZoomLevel = zoomLevel;
            this.Heading = heading;
            this.Pitch = pitch;
        }

        /// <summary>Centers the rectangle at the deepest zoom level (1 to 21) that shows all of it.</summary>
        public void SetView(LocationRect boundingRectangle, bool usePanAndZoomAnimation)
        {
            double span = Math.Max(Math.Abs(boundingRectangle.East - boundingRectangle.West) / this.ViewportSize.Width, Math.Abs(boundingRectangle.North - boundingRectangle.South) / this.ViewportSize.Height);
            double zoom = span <= 0 ? 21 : Math.Floor(Math.Log(360 / (256 * span), 2));
            this.SetView(boundingRectangle.Center, Math.Max(1, Math.Min(21, zoom)), this.Heading, this.Pitch, usePanAndZoomAnimation);
        }

        public Point LocationToViewportPoint(GeoCoordinate location)
        {
            return new Point(
                (location.Longitude - this.Center.Longitude) / this.DegreesPerPixel + this.ViewportSize.Width / 2,
                (this.Center.Latitude - location.Latitude) / this.DegreesPerPixel + this.ViewportSize.Height / 2);
        }

        public GeoCoordinate ViewportPointToLocation(Point viewportPoint)
        {
            return new GeoCoordinate(
                this.Center.Latitude - (viewportPoint.Y - this.ViewportSize.Height / 2) * this.DegreesPerPixel,
                this.Center.Longitude + (viewportPoint.X - this.ViewportSize.Width / 2) * this.DegreesPerPixel);
        }
    }

    public class NullMode : MapMode
    {
    }
}
