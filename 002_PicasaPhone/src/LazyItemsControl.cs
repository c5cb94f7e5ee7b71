/*
 * An ItemsControl that swaps the ContentTemplate of each realized item container to
 * LoadedItemTemplate in small batches on a dispatcher timer, once layout has created the
 * containers and scrolling has stopped. Item changes, the Loaded event and the end of scrolling
 * all call DeferredOnListChangesComplete, which merges repeated calls into one dispatcher callback
 * that runs OnListChangesComplete. Scrolling is detected by watching the "ScrollStates" visual
 * state group of the ScrollViewer's template, which sets IsScrolling and raises
 * ScrollingStateChanged. The template must contain a ScrollViewer and the items panel must be a
 * VirtualizingPanel, or the control throws.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommonLibrary;

namespace PicasaPhone
{
    public class LazyItemsControl : ItemsControl
    {
        /// <summary>
        /// Indicates the tick interval when updating root item's templates
        /// </summary>
        const int TemplateBatchUpdateInterval = 25; //ms

        /// <summary>
        /// Represents the scroll viewer visual in scrolling state
        /// </summary>
        const string ScrollingVisualStateName = "Scrolling";

        /// <summary>
        /// Name the scrolling state group visual state
        /// </summary>
        const string ScrollingVisualStateGroupName = "ScrollStates";

        //Members
        VirtualizingPanel panel;
        /// <summary>
        /// Set once the items panel has been found and the scrolling hooks are installed, so
        /// CompleteVisualSetup does that work only on the first arrange.
        /// </summary>
        bool visualTreeCreated = false;
        /// <summary>
        /// Cleared whenever a pass is queued and set when OnListChangesComplete finishes. A pass
        /// that returns early because of scrolling or unfinished layout leaves it false, so the
        /// next call retries.
        /// </summary>
        bool visibleItemsComputed = false;
        /// <summary>
        /// True from the moment a pass is queued until its dispatcher callback has run, so further
        /// change notifications in between add no second callback.
        /// </summary>
        bool alreadyDeferredListChanged = false;

        /// <summary>
        /// Index into panel.Children of the next container that will receive LoadedItemTemplate.
        /// </summary>
        int templateBatchUpdateStartIndex = 0;
        DispatcherTimer templateBatchUpdateTimer;
        /// <summary>
        /// Kept so UnhookScrollingEvents detaches from the same group that HookScrollingEvents
        /// attached to.
        /// </summary>
        VisualStateGroup scrollViewerVisualStateGroup = null;

        /// <summary>
        /// Gets the ScrollViewer owned by LazyItemsControl
        /// </summary>
        internal ScrollViewer ScrollViewer { get; private set; }

        /// <summary>
        /// Scrolls the item to the top of the view; the ScrollViewer's offsets count items.
        /// </summary>
        public void ScrollIntoView(object item)
        {
            this.ScrollViewer.ScrollToVerticalOffset(this.Items.IndexOf(item));
        }

        /// <summary>
        /// Template for each of outer items after the item is rendered.
        /// </summary>
        public static readonly DependencyProperty LoadedItemTemplateProperty = DependencyProperty.Register(
            "LoadedItemTemplate", typeof(DataTemplate), typeof(LazyItemsControl), null);
        /// <summary>
        /// Value of <see cref="LazyItemsControl.LoadedItemTemplateProperty"/>.
        /// </summary>
        public DataTemplate LoadedItemTemplate
        {
            get { return (DataTemplate)GetValue(LoadedItemTemplateProperty); }
            set { SetValue(LoadedItemTemplateProperty, value); }
        }

        /// <summary>
        /// To raise the event when the scrolling state going to be changed
        /// </summary>
        public event EventHandler<ScrollingStateChangedEventArgs> ScrollingStateChanged;

        /// <summary>
        /// Determines whether the scrolling is working or not.
        /// </summary>
        public static readonly DependencyProperty IsScrollingProperty = DependencyProperty.Register(
            "IsScrolling", typeof(bool), typeof(LazyItemsControl),
            new PropertyMetadata(false, new PropertyChangedCallback(IsScrollingPropertyChanged)));
        /// <summary>
        /// Value of <see cref="LazyItemsControl.IsScrollingProperty"/>.
        /// </summary>
        public bool IsScrolling
        {
            get { return (bool)GetValue(IsScrollingProperty); }
            private set { SetValue(IsScrollingProperty, value); }
        }
        private static void IsScrollingPropertyChanged(DependencyObject source, DependencyPropertyChangedEventArgs e)
        {
            var control = source as LazyItemsControl;
            var sscArgs = new ScrollingStateChangedEventArgs((bool)e.OldValue, (bool)e.NewValue);
            control.OnScrollingStateChanged(sscArgs);

            var evtHandler = control.ScrollingStateChanged;
            if (evtHandler != null)
            {
                evtHandler(control, sscArgs);
            }

            //スクロールが終了したので、遅延した ItemsChanged を実行
            if (!(bool)e.NewValue)
            {
                // Passes skipped while IsScrolling was true left visibleItemsComputed false, so
                // queuing one here applies the templates once the scroll has settled.
                control.DeferredOnListChangesComplete();
            }
        }

        /// <summary>
        /// Raises the event of <see cref="ScrollingStateChanged"/>
        /// </summary>
        protected virtual void OnScrollingStateChanged(ScrollingStateChangedEventArgs e)
        { }

        private void HookScrollingEvents()
        {
            if (DesignerProperties.IsInDesignTool) return;

            FrameworkElement view = null;
            try
            {
                // The ScrollViewer's first visual child is its template root, where the visual
                // state groups are defined. If the call throws because no template is applied yet,
                // there is nothing to hook.
                view = WpfHelpers.GetVisualChild(ScrollViewer, 0) as FrameworkElement;
            }
            catch
            {
                //not templated
                return;
            }
            if (null == view) return;

            scrollViewerVisualStateGroup = WpfHelpers.GetVisualStateGroup(view, ScrollingVisualStateGroupName);
            if (scrollViewerVisualStateGroup != null)
            {
                scrollViewerVisualStateGroup.CurrentStateChanging += ScrollingStateChanging;
            }
        }
        private void UnhookScrollingEvents()
        {
            if (DesignerProperties.IsInDesignTool) return;

            if (scrollViewerVisualStateGroup != null)
            {
                scrollViewerVisualStateGroup.CurrentStateChanging -= ScrollingStateChanging;
            }
        }
        private void ScrollingStateChanging(object sender, VisualStateChangedEventArgs e)
        {
            // Any other state in the group sets IsScrolling to false.
            IsScrolling = e.NewState.Name == ScrollingVisualStateName;
        }

        /// <summary>
        /// Construct an instance of LazyItemsControl
        /// </summary>
        public LazyItemsControl()
            : base()
        {
            templateBatchUpdateTimer = new DispatcherTimer();
            templateBatchUpdateTimer.Interval = TimeSpan.FromMilliseconds(TemplateBatchUpdateInterval);
            templateBatchUpdateTimer.Tick += TemplateBatchUpdateTimer_Tick;
            // Loaded queues a pass so that items present before the control entered the tree also
            // get LoadedItemTemplate.
            Loaded += LazyItemsControl_Loaded;
        }

        void LazyItemsControl_Loaded(object sender, RoutedEventArgs e)
        {
            DeferredOnListChangesComplete();
        }
        protected override void OnItemsChanged(System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // The pass runs later on the dispatcher, so it runs after the base handling below has
            // processed the change.
            DeferredOnListChangesComplete();
            base.OnItemsChanged(e);
        }
        protected override Size ArrangeOverride(Size finalSize)
        {
            var size = base.ArrangeOverride(finalSize);
            // Setup waits until the first arrange, when the ScrollViewer template and the items
            // panel exist in the visual tree.
            CompleteVisualSetup();
            return size;
        }
        public override void OnApplyTemplate()
        {
            // Detaches from the old template's state group before the ScrollViewer reference is
            // replaced.
            UnhookScrollingEvents();
            this.ScrollViewer = null;

            base.OnApplyTemplate();

            this.ScrollViewer = WpfHelpers.FindVisualChild<ScrollViewer>(this);
            if (null == this.ScrollViewer)
            {
                // ScrollIntoView and the scrolling hooks depend on this ScrollViewer being
                // present.
                throw new NotSupportedException();
            }
        }
        protected override DependencyObject GetContainerForItemOverride()
        {
            // Every container is a LazyItem, and TemplateBatchUpdateTimer_Tick depends on that
            // when it casts panel children.
            return new LazyItem() { Owner = this };
        }
        private void CompleteVisualSetup()
        {
            if (visualTreeCreated) return;

            HookScrollingEvents();

            // Takes the first VirtualizingPanel found below the ScrollViewer.
            panel = WpfHelpers.GetVisualDescendents<VirtualizingPanel>(ScrollViewer, true).FirstOrDefault();
            if (null == panel)
            {
                throw new InvalidOperationException("LazyItemsControl can only be used with VirtualizingPanel; are you missing an ItemTemplate?");
            }

            visualTreeCreated = true;
        }
        private void DeferredOnListChangesComplete()
        {
            if (alreadyDeferredListChanged) return;

            alreadyDeferredListChanged = true;
            visibleItemsComputed = false;

            // Stops any batch still in progress so it does not keep walking the children from
            // before the change. The new pass restarts at index 0.
            templateBatchUpdateTimer.Stop();

            Dispatcher.BeginInvoke((Action)delegate()
            {
                OnListChangesComplete();
                // Cleared only after the pass has run, so any change that comes later queues a new
                // pass.
                alreadyDeferredListChanged = false;
            });
        }
        private void OnListChangesComplete()
        {
            if (visibleItemsComputed) return;
            if (DesignerProperties.IsInDesignTool) return;
            // While scrolling the pass waits; the end of scrolling queues it again.
            if (IsScrolling) return;

            if (panel != null && null != LoadedItemTemplate)
            {
                // An empty panel while an ICollection ItemsSource has items means layout has not
                // created the containers yet. The pass queues itself again and returns without
                // setting visibleItemsComputed, and it keeps retrying until containers appear. A
                // source that is not an ICollection skips this check.
                if (null != panel.Children && panel.Children.Count == 0
                    && null != ItemsSource && ItemsSource is System.Collections.ICollection
                    && ((System.Collections.ICollection)ItemsSource).Count > 0)
                {
                    //この後の処理を事前にキューに詰めておく。
                    Dispatcher.BeginInvoke((Action)delegate()
                    {
                        OnListChangesComplete();
                    });

                    //レイアウトに時間がかかっている様なので、後で再度試行する。
                    return;
                }

                templateBatchUpdateStartIndex = 0;
                // The first batch is applied right away, and the timer then delivers the remaining
                // batches every 25 ms.
                TemplateBatchUpdateTimer_Tick(templateBatchUpdateTimer, EventArgs.Empty);
                templateBatchUpdateTimer.Start();
            }

            // This is also set when panel or LoadedItemTemplate is null, so nothing more happens
            // until another pass is queued.
            visibleItemsComputed = true;
        }
        private void TemplateBatchUpdateTimer_Tick(object sender, EventArgs e)
        {
            if (templateBatchUpdateStartIndex < panel.Children.Count)
            {
                int start = templateBatchUpdateStartIndex;
                // Five containers per tick. With 12 children, the direct call covers 0–4, the next
                // ticks cover 5–9 and then 10–11 (end is clamped to 12), and the tick after that
                // stops the timer.
                int end = templateBatchUpdateStartIndex + 5;
                if (end >= panel.Children.Count)
                {
                    end = panel.Children.Count;
                }

                for (int i = start; i < end; ++i)
                {
                    var child = (LazyItem)panel.Children[i];
                    child.ContentTemplate = LoadedItemTemplate;
                }

                templateBatchUpdateStartIndex = end;
            }
            else
            {
                templateBatchUpdateTimer.Stop();
            }
        }
    }

    /// <summary>
    /// A class proxy for LazyItemsControl
    /// </summary>
    public class LazyItem : ContentPresenter
    {
        /// <summary>
        /// Gets/Sets the LazyItemsControl which this instance belongs to.
        /// </summary>
        internal LazyItemsControl Owner { get; set; }
    }
}
