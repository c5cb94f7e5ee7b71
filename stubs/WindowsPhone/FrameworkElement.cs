// Stand-in for Silverlight's element base classes, UIElement and FrameworkElement (phone platform stand-in).
namespace System.Windows
{
    using System.Collections.Generic;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using System.Windows.Media;

    public partial class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), null);

        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.Register("Opacity", typeof(double), typeof(UIElement), new PropertyMetadata(1.0));

        private static readonly UIElement[] NoChildren = new UIElement[0];

        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;

        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;

        public event KeyEventHandler KeyDown;

        public event RoutedEventHandler GotFocus;

        public event RoutedEventHandler LostFocus;

        public Visibility Visibility
        {
            get { return (Visibility)this.GetValue(VisibilityProperty); }
            set { this.SetValue(VisibilityProperty, value); }
        }

        public double Opacity
        {
            get { return (double)this.GetValue(OpacityProperty); }
            set { this.SetValue(OpacityProperty, value); }
        }

        public Transform RenderTransform { get; set; }

        public Point RenderTransformOrigin { get; set; }

        public Projection Projection { get; set; }

        public bool IsHitTestVisible { get; set; } = true;

        /// <summary>The element this one was added to (panel, content, border, template, items host).</summary>
        internal DependencyObject VisualParent { get; set; }

        /// <summary>True while the element is in the tree under the root frame (between Loaded and Unloaded).</summary>
        internal bool IsInLiveTree { get; private set; }

        internal virtual IList<UIElement> VisualChildren
        {
            get { return NoChildren; }
        }

        /// <summary>No layout pass runs here: measuring and arranging do nothing.</summary>
        public void Measure(Size availableSize)
        {
        }

        public void Arrange(Rect finalRect)
        {
        }

        public void InvalidateMeasure()
        {
        }

        public void InvalidateArrange()
        {
        }

        /// <summary>
        /// UpdateLayout runs no layout pass here, so ActualWidth and ActualHeight stay as Width and
        /// Height give them; in Silverlight it runs measure and arrange at once.
        /// </summary>
        public void UpdateLayout()
        {
        }

        /// <summary>
        /// Only the RenderTransform of this element and of each parent below visual goes into the
        /// group. Layout offsets and RenderTransformOrigin are left out, unlike Silverlight, whose
        /// result includes where layout placed each element. If visual is not an ancestor, the walk
        /// goes on to the top of the tree.
        /// </summary>
        public GeneralTransform TransformToVisual(UIElement visual)
        {
            TransformGroup group = new TransformGroup();
            for (UIElement e = this; e != null && e != visual; e = e.VisualParent as UIElement)
            {
                if (e.RenderTransform != null)
                {
                    group.Children.Add(e.RenderTransform);
                }
            }

            return group;
        }

        internal void RaiseGotFocus()
        {
            this.GotFocus?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal void RaiseLostFocus()
        {
            this.LostFocus?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        /// <summary>Links a child to this element; a child joining the live tree is loaded through the dispatcher.</summary>
        internal void AddVisualChild(UIElement child)
        {
            if (child == null)
            {
                return;
            }

            child.VisualParent = this;
            if (this.IsInLiveTree)
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    UIElement parent = child.VisualParent as UIElement;
                    if (parent != null && parent.IsInLiveTree)
                    {
                        child.Load();
                    }
                });
            }
        }

        internal void RemoveVisualChild(UIElement child)
        {
            if (child == null || child.VisualParent != this)
            {
                return;
            }

            child.VisualParent = null;
            child.Unload();
        }

        /// <summary>Applies the templates of every control in the subtree, then raises Loaded parent first.</summary>
        internal void Load()
        {
            List<UIElement> entering = new List<UIElement>();
            this.CollectForLoad(entering);
            foreach (UIElement element in entering)
            {
                FrameworkElement fe = element as FrameworkElement;
                if (fe != null && element.IsInLiveTree)
                {
                    fe.RaiseLoaded();
                }
            }
        }

        internal void Unload()
        {
            if (!this.IsInLiveTree)
            {
                return;
            }

            this.IsInLiveTree = false;
            foreach (UIElement child in this.VisualChildren)
            {
                child.Unload();
            }

            FrameworkElement fe = this as FrameworkElement;
            if (fe != null)
            {
                fe.RaiseUnloaded();
            }
        }

        private void CollectForLoad(List<UIElement> entering)
        {
            if (this.IsInLiveTree)
            {
                return;
            }

            this.IsInLiveTree = true;
            Control control = this as Control;
            if (control != null)
            {
                control.ApplyTemplate();
            }

            entering.Add(this);
            foreach (UIElement child in this.VisualChildren)
            {
                if (child.VisualParent == null)
                {
                    child.VisualParent = this;
                }

                child.CollectForLoad(entering);
            }
        }
    }

    public partial class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.Register("Width", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN, OnSizePropertyChanged));

        public static readonly DependencyProperty HeightProperty =
            DependencyProperty.Register("Height", typeof(double), typeof(FrameworkElement), new PropertyMetadata(double.NaN, OnSizePropertyChanged));

        public static readonly DependencyProperty DataContextProperty =
            DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), null);

        private Dictionary<DependencyProperty, BindingExpression> bindings;

        public event RoutedEventHandler Loaded;

        public event RoutedEventHandler Unloaded;

        public event SizeChangedEventHandler SizeChanged;

        public string Name { get; set; }

        public double Width
        {
            get { return (double)this.GetValue(WidthProperty); }
            set { this.SetValue(WidthProperty, value); }
        }

        public double Height
        {
            get { return (double)this.GetValue(HeightProperty); }
            set { this.SetValue(HeightProperty, value); }
        }

        /// <summary>Without a layout pass, the size the element was given (0 if none).</summary>
        public double ActualWidth
        {
            get { return double.IsNaN(this.Width) ? 0 : this.Width; }
        }

        public double ActualHeight
        {
            get { return double.IsNaN(this.Height) ? 0 : this.Height; }
        }

        public Thickness Margin { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        /// <summary>Inherited from the parent unless set here, as in Silverlight.</summary>
        public object DataContext
        {
            get
            {
                object value = this.ReadLocalValue(DataContextProperty);
                if (value != DependencyProperty.UnsetValue)
                {
                    return value;
                }

                FrameworkElement parent = this.VisualParent as FrameworkElement;
                return parent == null ? null : parent.DataContext;
            }

            set
            {
                this.SetValue(DataContextProperty, value);
            }
        }

        public object Tag { get; set; }

        /// <summary>One-way copy from a dependency property of a DependencyObject source, now and on each change.</summary>
        public BindingExpression SetBinding(DependencyProperty dp, Binding binding)
        {
            // A Source that is not a DependencyObject, or a Path naming no registered dependency
            // property on it, reaches BindingExpression as null. Silverlight instead reads plain
            // CLR properties and falls back to the DataContext when Source is unset.
            DependencyObject source = binding.Source as DependencyObject;
            DependencyProperty sourceProperty = source == null || binding.Path == null ? null : DependencyProperty.Find(source.GetType(), binding.Path.Path);
            BindingExpression expression = new BindingExpression(binding, this, dp, source, sourceProperty);
            if (this.bindings == null)
            {
                this.bindings = new Dictionary<DependencyProperty, BindingExpression>();
            }

            this.bindings[dp] = expression;
            expression.Attach();
            return expression;
        }

        public BindingExpression GetBindingExpression(DependencyProperty dp)
        {
            BindingExpression expression = null;
            if (this.bindings != null)
            {
                this.bindings.TryGetValue(dp, out expression);
            }

            return expression;
        }

        protected virtual Size MeasureOverride(Size availableSize)
        {
            return new Size();
        }

        protected virtual Size ArrangeOverride(Size finalSize)
        {
            return finalSize;
        }

        internal void RaiseLoaded()
        {
            this.Loaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal void RaiseUnloaded()
        {
            this.Unloaded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        /// <summary>
        /// SizeChanged fires as soon as Width or Height is set, with NaN counted as 0. For example,
        /// with Height unset, setting Width from NaN to 100 gives an old size of 0 by 0 and a new
        /// size of 100 by 0. In Silverlight it comes only after a layout pass changes the actual
        /// size.
        /// </summary>
        private static void OnSizePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = (FrameworkElement)d;
            double oldValue = double.IsNaN((double)e.OldValue) ? 0 : (double)e.OldValue;
            Size old = e.Property == WidthProperty ? new Size(oldValue, element.ActualHeight) : new Size(element.ActualWidth, oldValue);
            Size now = new Size(element.ActualWidth, element.ActualHeight);
            if (old != now)
            {
                element.SizeChanged?.Invoke(element, new SizeChangedEventArgs(old, now));
            }
        }
    }
}
