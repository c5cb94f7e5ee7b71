// Stand-in for Silverlight's ItemsControl family: items, item containers and their generator, selection (phone platform stand-in).
namespace System.Windows.Controls
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Windows.Controls.Primitives;
    using System.Windows.Markup;

    public sealed class ItemCollection : PresentationFrameworkCollection<object>
    {
        private readonly ItemsControl owner;

        internal ItemCollection(ItemsControl owner)
        {
            this.owner = owner;
        }

        internal bool Syncing { get; set; }

        /// <summary>
        /// Nothing here stops direct edits to Items while ItemsSource is set, unlike Silverlight,
        /// which throws InvalidOperationException then.
        /// </summary>
        protected override void InsertItem(int index, object item)
        {
            base.InsertItem(index, item);
            this.Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item, index));
        }

        protected override void RemoveItem(int index)
        {
            object item = this[index];
            base.RemoveItem(index);
            this.Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, item, index));
        }

        protected override void SetItem(int index, object item)
        {
            object old = this[index];
            base.SetItem(index, item);
            this.Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, old, index));
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            this.Changed(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void Changed(NotifyCollectionChangedEventArgs e)
        {
            if (!this.Syncing)
            {
                this.owner.OnItemCollectionChanged(e);
            }
        }
    }

    [ContentProperty("Items")]
    public partial class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ItemsControl), new PropertyMetadata(null, OnItemsSourceChanged));

        private Panel itemsHost;

        public ItemsControl()
        {
            this.Items = new ItemCollection(this);
            this.ItemContainerGenerator = new ItemContainerGenerator(this);
        }

        public ItemCollection Items { get; private set; }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)this.GetValue(ItemsSourceProperty); }
            set { this.SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate { get; set; }

        public ItemsPanelTemplate ItemsPanel { get; set; }

        public ItemContainerGenerator ItemContainerGenerator { get; private set; }

        /// <summary>The panel holding the item containers, made from ItemsPanel when first needed.</summary>
        internal Panel ItemsHost
        {
            get
            {
                if (this.itemsHost == null)
                {
                    this.itemsHost = (this.ItemsPanel == null ? null : this.ItemsPanel.Instantiate() as Panel) ?? this.CreateDefaultItemsHost();
                    this.itemsHost.ItemsOwner = this;
                    this.FillHost();
                }

                return this.itemsHost;
            }
        }

        /// <summary>The item containers made so far, in item order (none before the items host exists).</summary>
        internal IList<UIElement> Containers
        {
            get { return this.itemsHost == null ? new UIElement[0] : (IList<UIElement>)this.itemsHost.Children; }
        }

        internal override IList<UIElement> VisualChildren
        {
            // With no template, the items host is shown as the only child; in Silverlight a
            // control with no template shows nothing.
            get { return this.TemplateRoot == null ? new UIElement[] { this.ItemsHost } : base.VisualChildren; }
        }

        public static ItemsControl GetItemsOwner(DependencyObject element)
        {
            Panel panel = element as Panel;
            return panel == null ? null : panel.ItemsOwner;
        }

        internal virtual Panel CreateDefaultItemsHost()
        {
            return new StackPanel();
        }

        protected virtual DependencyObject GetContainerForItemOverride()
        {
            return new ContentPresenter();
        }

        protected virtual bool IsItemItsOwnContainerOverride(object item)
        {
            return item is UIElement;
        }

        protected virtual void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            if (element == item)
            {
                return;
            }

            ContentPresenter presenter = element as ContentPresenter;
            ContentControl control = element as ContentControl;
            if (presenter != null)
            {
                presenter.DataContext = item;
                presenter.ContentTemplate = this.ItemTemplate;
                presenter.Content = item;
            }
            else if (control != null)
            {
                control.DataContext = item;
                control.ContentTemplate = this.ItemTemplate;
                control.Content = item;
            }
        }

        protected virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>Items changed (directly or through ItemsSource): containers follow, then OnItemsChanged.</summary>
        internal void OnItemCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (this.itemsHost != null)
            {
                this.UpdateHost(e);
            }

            this.OnItemsChanged(e);
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ItemsControl control = (ItemsControl)d;
            INotifyCollectionChanged old = e.OldValue as INotifyCollectionChanged;
            if (old != null)
            {
                old.CollectionChanged -= control.OnSourceCollectionChanged;
            }

            INotifyCollectionChanged source = e.NewValue as INotifyCollectionChanged;
            if (source != null)
            {
                source.CollectionChanged += control.OnSourceCollectionChanged;
            }

            control.OnSourceCollectionChanged(e.NewValue, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.Items.Syncing = true;
            try
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        for (int i = 0; i < e.NewItems.Count; i++)
                        {
                            this.Items.Insert(e.NewStartingIndex + i, e.NewItems[i]);
                        }

                        break;
                    case NotifyCollectionChangedAction.Remove:
                        for (int i = 0; i < e.OldItems.Count; i++)
                        {
                            this.Items.RemoveAt(e.OldStartingIndex);
                        }

                        break;
                    case NotifyCollectionChangedAction.Replace:
                        for (int i = 0; i < e.NewItems.Count; i++)
                        {
                            this.Items[e.NewStartingIndex + i] = e.NewItems[i];
                        }

                        break;
                    default:
                        this.Items.Clear();
                        if (this.ItemsSource != null)
                        {
                            foreach (object item in this.ItemsSource)
                            {
                                this.Items.Add(item);
                            }
                        }

                        e = new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset);
                        break;
                }
            }
            finally
            {
                this.Items.Syncing = false;
            }

            this.OnItemCollectionChanged(e);
        }

        private void FillHost()
        {
            this.itemsHost.Children.Clear();
            foreach (object item in this.Items)
            {
                this.itemsHost.Children.Add(this.Realize(item));
            }
        }

        /// <summary>Every panel holds a container for each item, in item order.</summary>
        private void UpdateHost(NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        this.itemsHost.Children.Insert(e.NewStartingIndex + i, this.Realize(e.NewItems[i]));
                    }

                    break;
                case NotifyCollectionChangedAction.Remove:
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        this.itemsHost.Children.RemoveAt(e.OldStartingIndex);
                    }

                    break;
                case NotifyCollectionChangedAction.Replace:
                    this.itemsHost.Children[e.NewStartingIndex] = this.Realize(e.NewItems[0]);
                    break;
                default:
                    this.FillHost();
                    break;
            }
        }

        private UIElement Realize(object item)
        {
            DependencyObject container = this.IsItemItsOwnContainerOverride(item) ? (DependencyObject)item : this.GetContainerForItemOverride();
            this.PrepareContainerForItemOverride(container, item);
            return (UIElement)container;
        }
    }

    /// <summary>Shows the items host of the ItemsControl whose template holds it.</summary>
    public sealed class ItemsPresenter : FrameworkElement
    {
        internal override IList<UIElement> VisualChildren
        {
            get
            {
                ItemsControl owner = Control.FindTemplatedParent(this) as ItemsControl;
                return owner == null ? new UIElement[0] : new UIElement[] { owner.ItemsHost };
            }
        }
    }

    public interface IItemContainerGenerator
    {
        GeneratorPosition GeneratorPositionFromIndex(int itemIndex);

        int IndexFromGeneratorPosition(GeneratorPosition position);

        IDisposable StartAt(GeneratorPosition position, GeneratorDirection direction, bool allowStartAtRealizedItem);

        DependencyObject GenerateNext(out bool isNewlyRealized);

        void PrepareItemContainer(DependencyObject container);

        void Remove(GeneratorPosition position, int count);
    }

    /// <summary>Answers from the containers its items control holds, one for each item; a panel generates none of its own.</summary>
    public sealed class ItemContainerGenerator : IItemContainerGenerator
    {
        private readonly ItemsControl owner;
        private int next;

        internal ItemContainerGenerator(ItemsControl owner)
        {
            this.owner = owner;
        }

        public DependencyObject ContainerFromIndex(int index)
        {
            IList<UIElement> containers = this.owner.Containers;
            return index >= 0 && index < containers.Count ? containers[index] : null;
        }

        public DependencyObject ContainerFromItem(object item)
        {
            return this.ContainerFromIndex(this.owner.Items.IndexOf(item));
        }

        public int IndexFromContainer(DependencyObject container)
        {
            UIElement element = container as UIElement;
            return element == null ? -1 : this.owner.Containers.IndexOf(element);
        }

        public object ItemFromContainer(DependencyObject container)
        {
            int index = this.IndexFromContainer(container);
            return index < 0 ? DependencyProperty.UnsetValue : this.owner.Items[index];
        }

        public GeneratorPosition GeneratorPositionFromIndex(int itemIndex)
        {
            return new GeneratorPosition(itemIndex, 0);
        }

        public int IndexFromGeneratorPosition(GeneratorPosition position)
        {
            return position.Index + position.Offset;
        }

        public IDisposable StartAt(GeneratorPosition position, GeneratorDirection direction, bool allowStartAtRealizedItem)
        {
            this.next = this.IndexFromGeneratorPosition(position);
            // Returns null rather than the disposable handle Silverlight gives; a using statement
            // over it still works, since C# skips Dispose on null.
            return null;
        }

        public DependencyObject GenerateNext(out bool isNewlyRealized)
        {
            // No container is ever made here: it hands back the one already held at the next
            // index, or null past the end, so isNewlyRealized is always false. Silverlight's
            // generator creates containers for items not yet realized.
            isNewlyRealized = false;
            return this.ContainerFromIndex(this.next++);
        }

        /// <summary>
        /// Does nothing here, unlike Silverlight, where this prepares the container for its item
        /// through the items control. The stub needs no such step, since containers are already
        /// prepared by Realize when the items host is filled.
        /// </summary>
        public void PrepareItemContainer(DependencyObject container)
        {
        }

        /// <summary>
        /// Removes nothing here, unlike Silverlight, which drops the generated containers at that
        /// position.
        /// </summary>
        public void Remove(GeneratorPosition position, int count)
        {
        }
    }

    public abstract partial class VirtualizingPanel : Panel
    {
        public IItemContainerGenerator ItemContainerGenerator
        {
            get { return this.ItemsOwner == null ? null : this.ItemsOwner.ItemContainerGenerator; }
        }

        protected void AddInternalChild(UIElement child)
        {
            this.Children.Add(child);
        }

        protected void InsertInternalChild(int index, UIElement child)
        {
            this.Children.Insert(index, child);
        }

        protected void RemoveInternalChildRange(int index, int range)
        {
            for (int i = 0; i < range && index < this.Children.Count; i++)
            {
                this.Children.RemoveAt(index);
            }
        }

        protected virtual void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
        }
    }

    public partial class VirtualizingStackPanel : VirtualizingPanel
    {
        public Orientation Orientation { get; set; }
    }

    public partial class ListBox : Selector
    {
        internal override Panel CreateDefaultItemsHost()
        {
            return new VirtualizingStackPanel();
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ListBoxItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            return item is ListBoxItem;
        }
    }

    public partial class ListBoxItem : ContentControl
    {
    }
}

namespace System.Windows.Controls.Primitives
{
    using System.Collections.Specialized;

    public enum GeneratorDirection
    {
        Forward,
        Backward,
    }

    public struct GeneratorPosition
    {
        public GeneratorPosition(int index, int offset)
        {
            this.Index = index;
            this.Offset = offset;
        }

        public int Index { get; set; }

        public int Offset { get; set; }
    }

    /// <summary>No panel is told of item changes here (its items control fills it): only the members the app reads.</summary>
    public class ItemsChangedEventArgs : EventArgs
    {
        internal ItemsChangedEventArgs()
        {
        }

        public NotifyCollectionChangedAction Action { get; private set; }

        public GeneratorPosition Position { get; private set; }

        public int ItemUICount { get; private set; }
    }

    /// <summary>Selection over the items: SelectedItem (and with it SelectedIndex) raises SelectionChanged.</summary>
    public abstract partial class Selector : ItemsControl
    {
        private object selectedItem;

        public event SelectionChangedEventHandler SelectionChanged;

        public object SelectedItem
        {
            get { return this.selectedItem; }
            set { this.Select(this.Items.Contains(value) ? value : null); }
        }

        public int SelectedIndex
        {
            // Read-only here, unlike Silverlight, where SelectedIndex can also be set; an item
            // that appears twice reports its first index.
            get { return this.selectedItem == null ? -1 : this.Items.IndexOf(this.selectedItem); }
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            if (this.selectedItem != null && !this.Items.Contains(this.selectedItem))
            {
                this.Select(null);
            }

            base.OnItemsChanged(e);
        }

        private void Select(object item)
        {
            SelectionChangedEventArgs.Change(ref this.selectedItem, item, e => this.SelectionChanged?.Invoke(this, e));
        }
    }
}
