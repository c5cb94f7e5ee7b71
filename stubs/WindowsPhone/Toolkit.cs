// Stand-in for the phone's Panorama and the toolkit controls and gestures (Microsoft.Phone.Controls): types and members holding values (phone platform stand-in).
namespace Microsoft.Phone.Controls
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    public enum ListPickerMode
    {
        Normal,
        Expanded,
        Full,
    }

    /// <summary>Shows its DefaultItem, or else its first item; setting DefaultItem raises SelectionChanged.</summary>
    public partial class Panorama : ItemsControl
    {
        private object defaultItem;
        private object selectedItem;

        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        public object Title { get; set; }

        public object DefaultItem
        {
            get
            {
                return this.defaultItem;
            }

            set
            {
                this.defaultItem = value;
                this.Select(value);
            }
        }

        public object SelectedItem
        {
            get { return this.selectedItem; }
        }

        public int SelectedIndex
        {
            get { return this.selectedItem == null ? -1 : this.Items.IndexOf(this.selectedItem); }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new PanoramaItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is PanoramaItem;
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            if (this.selectedItem == null || !this.Items.Contains(this.selectedItem))
            {
                this.selectedItem = this.Items.Contains(this.defaultItem) ? this.defaultItem : this.Items.Count > 0 ? this.Items[0] : null;
            }

            base.OnItemsChanged(e);
        }

        private void Select(object item)
        {
            SelectionChangedEventArgs.Change(ref this.selectedItem, item, e => this.SelectionChanged?.Invoke(this, e));
        }
    }

    public partial class PanoramaItem : ContentControl
    {
        public object Header { get; set; }
    }

    /// <summary>A flat or grouped list; only its selection is kept.</summary>
    public partial class LongListSelector : Control
    {
        private object selectedItem;

        public event SelectionChangedEventHandler SelectionChanged;

        public IEnumerable ItemsSource { get; set; }

        public DataTemplate ItemTemplate { get; set; }

        public object SelectedItem
        {
            get
            {
                return this.selectedItem;
            }

            set
            {
                SelectionChangedEventArgs.Change(ref this.selectedItem, value, e => this.SelectionChanged?.Invoke(this, e));
            }
        }
    }

    public partial class ListPicker : Selector
    {
        public object Header { get; set; }

        public ListPickerMode ListPickerMode { get; set; }
    }

    public partial class DatePicker : Control
    {
        public object Header { get; set; }

        public DateTime? Value { get; set; }
    }

    public static class GestureService
    {
        private static readonly DependencyProperty GestureListenerProperty =
            DependencyProperty.RegisterAttached("GestureListener", typeof(GestureListener), typeof(GestureService), null);

        public static GestureListener GetGestureListener(DependencyObject obj)
        {
            GestureListener listener = (GestureListener)obj.GetValue(GestureListenerProperty);
            if (listener == null)
            {
                listener = new GestureListener();
                obj.SetValue(GestureListenerProperty, listener);
            }

            return listener;
        }

        public static void SetGestureListener(DependencyObject obj, GestureListener value)
        {
            obj.SetValue(GestureListenerProperty, value);
        }
    }

    /// <summary>Gestures on an element; the host's part or a test raises them by calling the handlers.</summary>
    public partial class GestureListener
    {
        public event EventHandler<GestureEventArgs> Tap;

        public event EventHandler<GestureEventArgs> GestureBegin;

        public event EventHandler<GestureEventArgs> GestureCompleted;

        public event EventHandler<DragStartedGestureEventArgs> DragStarted;

        public event EventHandler<DragDeltaGestureEventArgs> DragDelta;

        public event EventHandler<PinchStartedGestureEventArgs> PinchStarted;

        public event EventHandler<PinchGestureEventArgs> PinchDelta;

        public event EventHandler<PinchGestureEventArgs> PinchCompleted;
    }

    public class GestureEventArgs : EventArgs
    {
        internal GestureEventArgs()
        {
        }

        public bool Handled { get; set; }

        internal Point Position { get; set; }

        /// <summary>
        /// relativeTo is ignored and the stored Position comes back as set, whereas the toolkit
        /// converts the touch point into coordinates relative to that element.
        /// </summary>
        public Point GetPosition(UIElement relativeTo)
        {
            return this.Position;
        }
    }

    public class DragStartedGestureEventArgs : GestureEventArgs
    {
    }

    public class DragDeltaGestureEventArgs : GestureEventArgs
    {
        public Orientation Direction { get; internal set; }

        public double HorizontalChange { get; internal set; }

        public double VerticalChange { get; internal set; }
    }

    public class PinchStartedGestureEventArgs : GestureEventArgs
    {
    }

    public class PinchGestureEventArgs : GestureEventArgs
    {
        public double DistanceRatio { get; internal set; } = 1;
    }
}
