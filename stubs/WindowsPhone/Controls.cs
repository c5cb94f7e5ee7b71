// Stand-in for Silverlight's System.Windows.Controls: controls, panels and content hosts holding values (phone platform stand-in).
namespace System.Windows
{
    using System.Collections.ObjectModel;

    public abstract class PresentationFrameworkCollection<T> : Collection<T>
    {
    }
}

namespace System.Windows.Controls
{
    using System.Collections.Generic;
    using System.Windows.Markup;
    using System.Windows.Media;

    public enum Orientation
    {
        Vertical,
        Horizontal,
    }

    public enum ScrollBarVisibility
    {
        Disabled,
        Auto,
        Hidden,
        Visible,
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class TextChangedEventArgs : RoutedEventArgs
    {
    }

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(System.Collections.IList removedItems, System.Collections.IList addedItems)
        {
            this.RemovedItems = removedItems;
            this.AddedItems = addedItems;
        }

        public System.Collections.IList AddedItems { get; private set; }

        public System.Collections.IList RemovedItems { get; private set; }

        /// <summary>Moves a selection to the item; when it changes, hands the change to <paramref name="raise"/>.</summary>
        internal static void Change(ref object selected, object item, Action<SelectionChangedEventArgs> raise)
        {
            object old = selected;
            if (object.Equals(old, item))
            {
                return;
            }

            selected = item;
            raise(new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, item == null ? new object[0] : new[] { item }));
        }
    }

    /// <summary>Children of a panel: adding links the child to the panel (and loads it when the panel is live).</summary>
    public sealed class UIElementCollection : PresentationFrameworkCollection<UIElement>
    {
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner)
        {
            this.owner = owner;
        }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            this.owner.AddVisualChild(item);
        }

        protected override void RemoveItem(int index)
        {
            UIElement item = this[index];
            base.RemoveItem(index);
            this.owner.RemoveVisualChild(item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            UIElement old = this[index];
            base.SetItem(index, item);
            this.owner.RemoveVisualChild(old);
            this.owner.AddVisualChild(item);
        }

        protected override void ClearItems()
        {
            List<UIElement> old = new List<UIElement>(this);
            base.ClearItems();
            foreach (UIElement item in old)
            {
                this.owner.RemoveVisualChild(item);
            }
        }
    }

    /// <summary>Holds and shows content: an element as it is, other content through a DataTemplate (whose root gets the content as DataContext).</summary>
    internal sealed class ContentSlot
    {
        private readonly UIElement owner;
        private object content;
        private DataTemplate template;

        internal ContentSlot(UIElement owner)
        {
            this.owner = owner;
        }

        internal object Content
        {
            get { return this.content; }
            set { this.Show(value, this.template); }
        }

        internal DataTemplate Template
        {
            get { return this.template; }
            set { this.Show(this.content, value); }
        }

        internal UIElement Child { get; private set; }

        internal IList<UIElement> AsList()
        {
            return this.Child == null ? new UIElement[0] : new[] { this.Child };
        }

        private void Show(object content, DataTemplate template)
        {
            UIElement wanted = content as UIElement;
            if (wanted == null && content != null && template != null)
            {
                wanted = content == this.content && template == this.template && this.Child != null
                    ? this.Child
                    : template.LoadContent() as UIElement;
                FrameworkElement root = wanted as FrameworkElement;
                if (root != null)
                {
                    root.DataContext = content;
                }
            }

            this.content = content;
            this.template = template;
            if (wanted != this.Child)
            {
                this.owner.RemoveVisualChild(this.Child);
                this.Child = wanted;
                this.owner.AddVisualChild(wanted);
            }
        }
    }

    public partial class Control : FrameworkElement
    {
        private static Control focused;

        /// <summary>
        /// IsEnabled is an auto-property here, so setting it raises no IsEnabledChanged and does
        /// not pass to child controls, unlike Silverlight, where a disabled parent disables its
        /// children.
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        public Brush Foreground { get; set; }

        public Brush Background { get; set; }

        public Thickness Padding { get; set; }

        internal override IList<UIElement> VisualChildren
        {
            get { return this.TemplateRoot == null ? base.VisualChildren : new UIElement[] { this.TemplateRoot }; }
        }

        /// <summary>
        /// Focus always moves focus and returns true here, even for a disabled control or one
        /// outside the visual tree. Silverlight's Focus returns false when the control cannot take
        /// focus.
        /// </summary>
        public bool Focus()
        {
            Control old = focused;
            focused = this;
            if (old != this)
            {
                if (old != null)
                {
                    old.RaiseLostFocus();
                }

                this.RaiseGotFocus();
            }

            return true;
        }

        internal static Control FindTemplatedParent(UIElement element)
        {
            UIElement child = element;
            for (UIElement e = element.VisualParent as UIElement; e != null; child = e, e = e.VisualParent as UIElement)
            {
                Control control = e as Control;
                if (control != null && control.TemplateRoot == child)
                {
                    return control;
                }
            }

            return null;
        }
    }

    [ContentProperty("Content")]
    public partial class ContentControl : Control
    {
        public ContentControl()
        {
            this.Slot = new ContentSlot(this);
        }

        public object Content
        {
            get
            {
                return this.Slot.Content;
            }

            set
            {
                object old = this.Slot.Content;
                this.Slot.Content = value;
                this.OnContentChanged(old, value);
            }
        }

        public DataTemplate ContentTemplate
        {
            get { return this.Slot.Template; }
            set { this.Slot.Template = value; }
        }

        internal ContentSlot Slot { get; private set; }

        internal override IList<UIElement> VisualChildren
        {
            get { return this.TemplateRoot == null ? this.Slot.AsList() : base.VisualChildren; }
        }

        protected virtual void OnContentChanged(object oldContent, object newContent)
        {
        }
    }

    /// <summary>Shows its own content, or, inside a ContentControl's template, that control's content.</summary>
    [ContentProperty("Content")]
    public partial class ContentPresenter : FrameworkElement
    {
        private readonly ContentSlot slot;

        public ContentPresenter()
        {
            this.slot = new ContentSlot(this);
        }

        public object Content
        {
            get { return this.slot.Content; }
            set { this.slot.Content = value; }
        }

        public DataTemplate ContentTemplate
        {
            get { return this.slot.Template; }
            set { this.slot.Template = value; }
        }

        internal override IList<UIElement> VisualChildren
        {
            get
            {
                if (this.slot.Content == null && this.slot.Template == null)
                {
                    ContentControl owner = Control.FindTemplatedParent(this) as ContentControl;
                    if (owner != null)
                    {
                        return owner.Slot.AsList();
                    }
                }

                return this.slot.AsList();
            }
        }
    }

    [ContentProperty("Content")]
    public partial class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get
            {
                return this.content;
            }

            set
            {
                this.RemoveVisualChild(this.content);
                this.content = value;
                this.AddVisualChild(value);
            }
        }

        internal override IList<UIElement> VisualChildren
        {
            get { return this.content == null ? base.VisualChildren : new[] { this.content }; }
        }
    }

    [ContentProperty("Children")]
    public partial class Panel : FrameworkElement
    {
        public Panel()
        {
            this.Children = new UIElementCollection(this);
        }

        public UIElementCollection Children { get; private set; }

        public Brush Background { get; set; }

        /// <summary>The items control this panel hosts the containers of.</summary>
        internal ItemsControl ItemsOwner { get; set; }

        internal override IList<UIElement> VisualChildren
        {
            get { return this.Children; }
        }
    }

    public partial class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public sealed class RowDefinitionCollection : PresentationFrameworkCollection<RowDefinition>
    {
    }

    public sealed class ColumnDefinitionCollection : PresentationFrameworkCollection<ColumnDefinition>
    {
    }

    public sealed class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public sealed class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public partial class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty =
            DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);

        public static readonly DependencyProperty ColumnProperty =
            DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);

        public Grid()
        {
            this.RowDefinitions = new RowDefinitionCollection();
            this.ColumnDefinitions = new ColumnDefinitionCollection();
        }

        public RowDefinitionCollection RowDefinitions { get; private set; }

        public ColumnDefinitionCollection ColumnDefinitions { get; private set; }

        public static void SetRow(FrameworkElement element, int value)
        {
            element.SetValue(RowProperty, value);
        }

        public static void SetColumn(FrameworkElement element, int value)
        {
            element.SetValue(ColumnProperty, value);
        }
    }

    public partial class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty =
            DependencyProperty.RegisterAttached("Left", typeof(double), typeof(Canvas), null);

        public static readonly DependencyProperty TopProperty =
            DependencyProperty.RegisterAttached("Top", typeof(double), typeof(Canvas), null);

        public static void SetLeft(UIElement element, double length)
        {
            element.SetValue(LeftProperty, length);
        }

        public static void SetTop(UIElement element, double length)
        {
            element.SetValue(TopProperty, length);
        }
    }

    /// <summary>An element with one child (the stand-in's common base of Border and Popup).</summary>
    [ContentProperty("Child")]
    public abstract partial class SingleChildElement : FrameworkElement
    {
        private UIElement child;

        public UIElement Child
        {
            get
            {
                return this.child;
            }

            set
            {
                this.RemoveVisualChild(this.child);
                this.child = value;
                this.AddVisualChild(value);
            }
        }

        internal override IList<UIElement> VisualChildren
        {
            get { return this.child == null ? new UIElement[0] : new[] { this.child }; }
        }
    }

    public sealed partial class Border : SingleChildElement
    {
        public Brush Background { get; set; }

        public Brush BorderBrush { get; set; }

        public Thickness BorderThickness { get; set; }
    }

    [ContentProperty("Text")]
    public sealed partial class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = string.Empty;
    }

    public partial class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty, OnTextChanged));

        public event TextChangedEventHandler TextChanged;

        public string Text
        {
            get { return (string)this.GetValue(TextProperty); }
            set { this.SetValue(TextProperty, value ?? string.Empty); }
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBox box = (TextBox)d;
            box.TextChanged?.Invoke(box, new TextChangedEventArgs { OriginalSource = box });
        }
    }

    public sealed partial class PasswordBox : Control
    {
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register("Password", typeof(string), typeof(PasswordBox), new PropertyMetadata(string.Empty, OnPasswordChanged));

        public event RoutedEventHandler PasswordChanged;

        public string Password
        {
            get { return (string)this.GetValue(PasswordProperty); }
            set { this.SetValue(PasswordProperty, value ?? string.Empty); }
        }

        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox box = (PasswordBox)d;
            box.PasswordChanged?.Invoke(box, new RoutedEventArgs { OriginalSource = box });
        }
    }

    public partial class Button : System.Windows.Controls.Primitives.ButtonBase
    {
    }

    public partial class CheckBox : System.Windows.Controls.Primitives.ToggleButton
    {
    }

    public sealed partial class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }

        public Stretch Stretch { get; set; } = Stretch.Uniform;
    }

    public partial class ProgressBar : System.Windows.Controls.Primitives.RangeBase
    {
        public bool IsIndeterminate { get; set; }
    }

    public sealed partial class ScrollViewer : ContentControl
    {
        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.Register("VerticalOffset", typeof(double), typeof(ScrollViewer), null);

        public static readonly DependencyProperty HorizontalOffsetProperty =
            DependencyProperty.Register("HorizontalOffset", typeof(double), typeof(ScrollViewer), null);

        public double VerticalOffset
        {
            get { return (double)this.GetValue(VerticalOffsetProperty); }
        }

        public double HorizontalOffset
        {
            get { return (double)this.GetValue(HorizontalOffsetProperty); }
        }

        /// <summary>No layout measures the content here, so the viewport stays 0.</summary>
        public double ViewportWidth { get; private set; }

        public double ViewportHeight { get; private set; }

        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; } = ScrollBarVisibility.Disabled;

        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; } = ScrollBarVisibility.Visible;

        /// <summary>Without an extent to clamp to, the offset is held as asked (not below 0).</summary>
        public void ScrollToVerticalOffset(double offset)
        {
            this.SetValue(VerticalOffsetProperty, Math.Max(0, offset));
        }

        public void ScrollToHorizontalOffset(double offset)
        {
            this.SetValue(HorizontalOffsetProperty, Math.Max(0, offset));
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    using System.Windows.Markup;

    public abstract partial class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
    }

    public partial class ToggleButton : ButtonBase
    {
        /// <summary>
        /// IsChecked is a plain value here, so changing it raises no Checked, Unchecked or
        /// Indeterminate event, unlike Silverlight's ToggleButton.
        /// </summary>
        public bool? IsChecked { get; set; } = false;
    }

    public sealed partial class Popup : SingleChildElement
    {
        /// <summary>
        /// IsOpen is only a flag here. In Silverlight, setting it shows or hides the child and
        /// raises Opened or Closed.
        /// </summary>
        public bool IsOpen { get; set; }
    }

    public abstract partial class RangeBase : Control
    {
        public double Minimum { get; set; }

        public double Maximum { get; set; } = 1;

        /// <summary>
        /// Value is stored as given and is not kept between Minimum and Maximum, which
        /// Silverlight's RangeBase does.
        /// </summary>
        public double Value { get; set; }
    }
}
