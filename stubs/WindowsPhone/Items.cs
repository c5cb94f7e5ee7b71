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
                    if (this.itemsHost.IsFilledByOwner)
                    {
                        this.FillHost();
                    }
                }

                return this.itemsHost;
            }
        }

        internal override IList<UIElement> VisualChildren
        {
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

        internal DependencyObject CreateContainer(object item)
        {
            return this.IsItemItsOwnContainerOverride(item) ? (DependencyObject)item : this.GetContainerForItemOverride();
        }

        internal void PrepareContainer(DependencyObject container, object item)
        {
            this.PrepareContainerForItemOverride(container, item);
        }

        internal void ClearContainer(DependencyObject container, object item)
        {
            this.ClearContainerForItemOverride(container, item);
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

        protected virtual void ClearContainerForItemOverride(DependencyObject element, object item)
        {
        }

        protected virtual void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
        }

        /// <summary>Items changed (directly or through ItemsSource): containers follow, then OnItemsChanged.</summary>
        internal void OnItemCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (this.itemsHost != null)
            {
                if (this.itemsHost.IsFilledByOwner)
                {
                    this.UpdateHost(e);
                }
                else
                {
                    this.ItemContainerGenerator.OnItemsChanged(e, (VirtualizingPanel)this.itemsHost);
                }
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
            this.ItemContainerGenerator.RemoveAll();
            this.itemsHost.Children.Clear();
            for (int i = 0; i < this.Items.Count; i++)
            {
                this.itemsHost.Children.Add((UIElement)this.ItemContainerGenerator.Realize(i));
            }
        }

        private void UpdateHost(NotifyCollectionChangedEventArgs e)
        {
            ItemContainerGenerator generator = this.ItemContainerGenerator;
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    generator.Shift(e.NewStartingIndex, e.NewItems.Count);
                    for (int i = 0; i < e.NewItems.Count; i++)
                    {
                        this.itemsHost.Children.Insert(e.NewStartingIndex + i, (UIElement)generator.Realize(e.NewStartingIndex + i));
                    }

                    break;
                case NotifyCollectionChangedAction.Remove:
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        this.itemsHost.Children.RemoveAt(e.OldStartingIndex);
                        generator.Unrealize(e.OldStartingIndex, e.OldItems[i]);
                        generator.Shift(e.OldStartingIndex + 1, -1);
                    }

                    break;
                case NotifyCollectionChangedAction.Replace:
                    generator.Unrealize(e.NewStartingIndex, e.OldItems[0]);
                    this.itemsHost.Children[e.NewStartingIndex] = (UIElement)generator.Realize(e.NewStartingIndex);
                    break;
                default:
                    this.FillHost();
                    break;
            }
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

    /// <summary>Keeps the realized containers by item index; an items panel either holds them all or realizes them itself.</summary>
    public sealed class ItemContainerGenerator : IItemContainerGenerator
    {
        private readonly ItemsControl owner;
        private readonly List<Realized> realized = new List<Realized>();
        private int generating = -1;

        internal ItemContainerGenerator(ItemsControl owner)
        {
            this.owner = owner;
        }

        public DependencyObject ContainerFromIndex(int index)
        {
            int k = this.Find(index);
            return k < 0 ? null : this.realized[k].Container;
        }

        public DependencyObject ContainerFromItem(object item)
        {
            foreach (Realized r in this.realized)
            {
                if (r.Container != null && object.Equals(r.Item, item))
                {
                    return r.Container;
                }
            }

            return null;
        }

        public int IndexFromContainer(DependencyObject container)
        {
            foreach (Realized r in this.realized)
            {
                if (r.Container != null && r.Container == container)
                {
                    return r.Index;
                }
            }

            return -1;
        }

        public object ItemFromContainer(DependencyObject container)
        {
            int index = this.IndexFromContainer(container);
            return index < 0 ? DependencyProperty.UnsetValue : this.realized[this.Find(index)].Item;
        }

        public GeneratorPosition GeneratorPositionFromIndex(int itemIndex)
        {
            int k = -1;
            while (k + 1 < this.realized.Count && this.realized[k + 1].Index <= itemIndex)
            {
                k++;
            }

            return k < 0 ? new GeneratorPosition(-1, itemIndex + 1) : new GeneratorPosition(k, itemIndex - this.realized[k].Index);
        }

        public int IndexFromGeneratorPosition(GeneratorPosition position)
        {
            if (position.Index < 0)
            {
                return position.Offset - 1;
            }

            return position.Index < this.realized.Count ? this.realized[position.Index].Index + position.Offset : -1;
        }

        public IDisposable StartAt(GeneratorPosition position, GeneratorDirection direction, bool allowStartAtRealizedItem)
        {
            int index = this.IndexFromGeneratorPosition(position);
            if (!allowStartAtRealizedItem && position.Offset == 0 && this.ContainerFromIndex(index) != null)
            {
                index++;
            }

            this.generating = index;
            return new Batch(this);
        }

        public DependencyObject GenerateNext(out bool isNewlyRealized)
        {
            int index = this.generating++;
            isNewlyRealized = false;
            if (index < 0 || index >= this.owner.Items.Count)
            {
                return null;
            }

            DependencyObject container = this.ContainerFromIndex(index);
            if (container == null)
            {
                container = this.Realize(index, false);
                isNewlyRealized = true;
            }

            return container;
        }

        public void PrepareItemContainer(DependencyObject container)
        {
            int index = this.IndexFromContainer(container);
            this.owner.PrepareContainer(container, this.realized[this.Find(index)].Item);
        }

        public void Remove(GeneratorPosition position, int count)
        {
            for (int i = 0; i < count && position.Index < this.realized.Count; i++)
            {
                Realized r = this.realized[position.Index];
                this.realized.RemoveAt(position.Index);
                if (r.Container != null)
                {
                    this.owner.ClearContainer(r.Container, r.Item);
                }
            }
        }

        internal void RemoveAll()
        {
            while (this.realized.Count > 0)
            {
                this.Remove(new GeneratorPosition(0, 0), 1);
            }
        }

        internal DependencyObject Realize(int index)
        {
            return this.Realize(index, true);
        }

        internal void Unrealize(int index, object item)
        {
            int k = this.Find(index);
            if (k >= 0)
            {
                this.Remove(new GeneratorPosition(k, 0), 1);
            }
        }

        internal void Shift(int from, int by)
        {
            foreach (Realized r in this.realized)
            {
                if (r.Index >= from)
                {
                    r.Index += by;
                }
            }
        }

        /// <summary>For a panel that realizes containers itself: keeps the realized ones in step and tells the panel.</summary>
        internal void OnItemsChanged(NotifyCollectionChangedEventArgs e, VirtualizingPanel panel)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    GeneratorPosition added = this.GeneratorPositionFromIndex(e.NewStartingIndex);
                    this.Shift(e.NewStartingIndex, e.NewItems.Count);
                    panel.RaiseItemsChanged(this, new ItemsChangedEventArgs(e.Action, added, e.NewItems.Count, 0));
                    break;
                case NotifyCollectionChangedAction.Remove:
                    GeneratorPosition removed = this.GeneratorPositionFromIndex(e.OldStartingIndex);
                    int uiCount = 0;
                    for (int i = 0; i < e.OldItems.Count; i++)
                    {
                        int k = this.Find(e.OldStartingIndex);
                        if (k >= 0)
                        {
                            this.Remove(new GeneratorPosition(k, 0), 1);
                            uiCount++;
                        }

                        this.Shift(e.OldStartingIndex + 1, -1);
                    }

                    panel.RaiseItemsChanged(this, new ItemsChangedEventArgs(e.Action, removed, e.OldItems.Count, uiCount));
                    break;
                case NotifyCollectionChangedAction.Replace:
                    int replaced = this.Find(e.NewStartingIndex);
                    if (replaced >= 0)
                    {
                        Realized r = this.realized[replaced];
                        this.owner.ClearContainer(r.Container, r.Item);
                        r.Container = null;
                        r.Item = e.NewItems[0];
                    }

                    panel.RaiseItemsChanged(this, new ItemsChangedEventArgs(e.Action, new GeneratorPosition(replaced, 0), 1, replaced >= 0 ? 1 : 0));
                    break;
                default:
                    this.RemoveAll();
                    panel.ClearInternalChildren();
                    panel.RaiseItemsChanged(this, new ItemsChangedEventArgs(NotifyCollectionChangedAction.Reset, new GeneratorPosition(-1, 0), 0, 0));
                    break;
            }
        }

        private DependencyObject Realize(int index, bool prepare)
        {
            object item = this.owner.Items[index];
            DependencyObject container = this.owner.CreateContainer(item);
            int k = this.Find(index);
            if (k >= 0)
            {
                this.realized[k].Container = container;
                this.realized[k].Item = item;
            }
            else
            {
                int at = 0;
                while (at < this.realized.Count && this.realized[at].Index < index)
                {
                    at++;
                }

                this.realized.Insert(at, new Realized { Index = index, Item = item, Container = container });
            }

            if (prepare)
            {
                this.owner.PrepareContainer(container, item);
            }

            return container;
        }

        private int Find(int index)
        {
            for (int k = 0; k < this.realized.Count; k++)
            {
                if (this.realized[k].Index == index)
                {
                    return k;
                }
            }

            return -1;
        }

        private sealed class Realized
        {
            public int Index;
            public object Item;
            public DependencyObject Container;
        }

        private sealed class Batch : IDisposable
        {
            private readonly ItemContainerGenerator generator;

            public Batch(ItemContainerGenerator generator)
            {
                this.generator = generator;
            }

            public void Dispose()
            {
                this.generator.generating = -1;
            }
        }
    }

    public abstract partial class VirtualizingPanel : Panel
    {
        public IItemContainerGenerator ItemContainerGenerator
        {
            get { return this.ItemsOwner == null ? null : this.ItemsOwner.ItemContainerGenerator; }
        }

        internal override bool IsFilledByOwner
        {
            get { return false; }
        }

        internal void RaiseItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            this.OnItemsChanged(sender, args);
        }

        internal void ClearInternalChildren()
        {
            this.Children.Clear();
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

    /// <summary>Realizes no containers of its own: its items control puts them all in it.</summary>
    public partial class VirtualizingStackPanel : VirtualizingPanel
    {
        public Orientation Orientation { get; set; }

        internal override bool IsFilledByOwner
        {
            get { return true; }
        }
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
    using System.Collections;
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

    public class ItemsChangedEventArgs : EventArgs
    {
        internal ItemsChangedEventArgs(NotifyCollectionChangedAction action, GeneratorPosition position, int itemCount, int itemUICount)
        {
            this.Action = action;
            this.Position = position;
            this.ItemCount = itemCount;
            this.ItemUICount = itemUICount;
        }

        public NotifyCollectionChangedAction Action { get; private set; }

        public GeneratorPosition Position { get; private set; }

        public int ItemCount { get; private set; }

        public int ItemUICount { get; private set; }
    }

    /// <summary>Selection over the items: SelectedItem and SelectedIndex move together and raise SelectionChanged.</summary>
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
            get { return this.selectedItem == null ? -1 : this.Items.IndexOf(this.selectedItem); }
            set { this.Select(value >= 0 && value < this.Items.Count ? this.Items[value] : null); }
        }

        protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
        {
            if (this.selectedItem != null && !this.Items.Contains(this.selectedItem))
            {
                this.Select(null);
            }

            base.OnItemsChanged(e);
        }

        internal void Select(object item)
        {
            object old = this.selectedItem;
            if (object.Equals(old, item))
            {
                return;
            }

            this.selectedItem = item;
            IList removed = old == null ? new object[0] : new[] { old };
            IList added = item == null ? new object[0] : new[] { item };
            this.SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(removed, added));
        }
    }
}
