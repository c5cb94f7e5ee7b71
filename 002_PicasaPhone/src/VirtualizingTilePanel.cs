/*
 * Lays out items as a grid of square tiles, each ChildSize wide and high, filling rows left to
 * right, and creates containers only for rows near the visible area. Instead of scrolling itself,
 * it finds or is given an outer ScrollViewer, sets its own Width and Height to the full grid
 * extent and follows that ScrollViewer's VerticalOffset. Each offset change triggers a measure
 * pass, which computes the extent and the visible item range, generates missing containers in item
 * order and discards the rest; arrange then places each container in the cell given by its item
 * index.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CommonLibrary;

namespace PicasaPhone {
  public class VirtualizingTilePanel : VirtualizingPanel {
    /// <summary>
    /// Declared as attached but read and written on the panel itself; its change callback casts the
    /// owner to VirtualizingTilePanel and starts passing that ScrollViewer's VerticalOffset to
    /// SetVerticalOffset.
    /// </summary>
    public static readonly DependencyProperty OwnerScrollViewerProperty = DependencyProperty.RegisterAttached(
      "OwnerScrollViewer",
      typeof(ScrollViewer),
      typeof(VirtualizingTilePanel),
      new PropertyMetadata(null, (s, a) => ((VirtualizingTilePanel)s).OnOwnerScrollViewerPropertyChanged(a)));

    /// <summary>
    /// Side length of every square tile, 200 by default; a change re-runs measure and arrange.
    /// </summary>
    public static readonly DependencyProperty ChildSizeProperty = DependencyProperty.RegisterAttached(
      "ChildSize",
      typeof(double),
      typeof(VirtualizingTilePanel),
      new PropertyMetadata(200d, (s, a) => ((VirtualizingTilePanel)s).OnChildSizePropertyChanged(a)));

    public double ChildSize {
      get { return (double)GetValue(ChildSizeProperty); }
      set { SetValue(ChildSizeProperty, value); }
    }

    public ScrollViewer OwnerScrollViewer {
      get { return (ScrollViewer)GetValue(OwnerScrollViewerProperty); }
      set { SetValue(OwnerScrollViewerProperty, value); }
    }

    public VirtualizingTilePanel() {
    }

    private void OnChildSizePropertyChanged(DependencyPropertyChangedEventArgs a) {
      InvalidateMeasure();
      InvalidateArrange();
    }

    private void OnOwnerScrollViewerPropertyChanged(DependencyPropertyChangedEventArgs a) {
      WpfHelpers.RegisterForNotification("VerticalOffset", OwnerScrollViewer, (sender, args) => {
        SetVerticalOffset((double)args.NewValue);
      });
    }

    // --- layout ---

    protected override Size MeasureOverride(Size availableSize) {
      lastMeasurePos = offset.Y;

      // An unbounded width becomes zero, which CalculateChildrenPerRow turns into a single column.
      if(Double.IsInfinity(availableSize.Width)) {
        availableSize.Width = 0.0;
      }

      if(OwnerScrollViewer == null) {
        OwnerScrollViewer = WpfHelpers.FindVisualParent<ScrollViewer>(this);
      }

      // The height used is the owner's viewport rather than the offered height; with no owner it
      // is zero, and at offset zero the range then ends at -1 so no items are realized.
      availableSize.Height = OwnerScrollViewer != null
        ? OwnerScrollViewer.ViewportHeight
        : 0.0;

      this.viewport = availableSize;
      // Must run before GetVisibleRange, which reads the extent and viewport fields set here.
      this.UpdateScrollInfo(availableSize);

      int firstVisibleItemIndex, lastVisibleItemIndex;
      this.GetVisibleRange(out firstVisibleItemIndex, out lastVisibleItemIndex);

      var children = this.Children;
      var generator = this.ItemContainerGenerator;

      var startPos = generator.GeneratorPositionFromIndex(firstVisibleItemIndex);
      // An offset of zero means the first visible item already has a container at Index; otherwise
      // the position lies after that container, so new children go at Index + 1 to keep Children
      // in item order.
      int childIndex = (startPos.Offset == 0) ? startPos.Index : startPos.Index + 1;
      // Starting at a realized item is allowed, so GenerateNext returns existing containers with
      // newlyRealized false and only new ones are inserted and prepared.
      using(generator.StartAt(startPos, GeneratorDirection.Forward, true)) {
        for(int itemIndex = firstVisibleItemIndex; itemIndex <= lastVisibleItemIndex; ++itemIndex, ++childIndex) {
          bool newlyRealized;
          var child = generator.GenerateNext(out newlyRealized) as UIElement;
          if(newlyRealized) {
            if(childIndex >= children.Count) {
              this.AddInternalChild(child);
            }
            else {
              this.InsertInternalChild(childIndex, child);
            }
            generator.PrepareItemContainer(child);
          }

          child.Measure(this.GetChildSize());
        }
      }

      this.CleanUpItems(firstVisibleItemIndex, lastVisibleItemIndex);

      return availableSize;
    }

    protected override Size ArrangeOverride(Size finalSize) {
      var generator = this.ItemContainerGenerator;

      this.UpdateScrollInfo(finalSize);

      for(int i = 0; i < this.Children.Count; ++i) {
        var child = this.Children[i];

        // Children are in item order but may start at any item, so each child's item index is
        // looked up from its generator position to find its cell.
        int itemIndex = generator.IndexFromGeneratorPosition(new GeneratorPosition(i, 0));
        this.ArrangeChild(itemIndex, child, finalSize);
      }

      return finalSize;
    }

    private void CleanUpItems(int minDesiredGenerated, int maxDesiredGenerated) {
      var children = this.Children;
      var generator = this.ItemContainerGenerator;

      // Walks backwards so removing a child does not shift the positions still to be visited.
      for(int i = children.Count - 1; i >= 0; i--) {
        GeneratorPosition childGeneratorPos = new GeneratorPosition(i, 0);
        int itemIndex = generator.IndexFromGeneratorPosition(childGeneratorPos);
        if(itemIndex < minDesiredGenerated || itemIndex > maxDesiredGenerated) {
          generator.Remove(childGeneratorPos, 1);
          this.RemoveInternalChildRange(i, 1);
        }
      }
    }

    protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args) {
      switch(args.Action) {
      case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
        // The flag is cleared when the queued remeasure runs, so a later Add can queue another.
        if(!requestedInvalidateOnItemsAdd) {
          requestedInvalidateOnItemsAdd = true;
          this.Dispatcher.BeginInvoke(() => {
            requestedInvalidateOnItemsAdd = false;
            this.InvalidateMeasure();
          });
        }
        break;
      case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
        this.RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
        break;
      case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
        this.InvalidateMeasure();
        break;
      case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
        this.OnItemsReplace(args);
        break;
      }
    }

    private void OnItemsReplace(ItemsChangedEventArgs args) {
      // Only replaced items that had realized containers are regenerated; each new container takes
      // the old one's place at the same child index and is prepared.
      if(args.ItemUICount > 0) {
        var children = this.Children;
        var generator = this.ItemContainerGenerator;

        using(generator.StartAt(args.Position, GeneratorDirection.Forward, true)) {
          for(int i = 0; i < args.ItemUICount; ++i) {
            int childIndex = args.Position.Index + i;

            bool newlyRealized;
            var child = generator.GenerateNext(out newlyRealized) as UIElement;
            this.RemoveInternalChildRange(childIndex, 1);
            this.InsertInternalChild(childIndex, child);
            generator.PrepareItemContainer(child);
          }
        }
      }
    }

    /// <summary>
    /// Width 480 with ChildSize 200 gives floor(2.4) = 2 tiles per row, and 5 items need ceil(2.5)
    /// = 3 rows, an extent of 400 by 600.
    /// </summary>
    private Size CalculateExtent(Size availableSize, int itemCount) {
      int childrenPerRow = this.CalculateChildrenPerRow(availableSize);
      return new Size(childrenPerRow * ChildSize,
        ChildSize * Math.Ceiling(itemCount / (double)childrenPerRow));
    }

    private void GetVisibleRange(out int firstVisibleItemIndex, out int lastVisibleItemIndex) {
      var childrenPerRow = this.CalculateChildrenPerRow(extent);

      double dy = Math.Max(0.0, offset.Y - ChildSize * 1);  // One more row is rendered.
      double height = viewport.Height + 2 * (offset.Y - dy);  // Render one more row below as well.

      // Offset 450, ChildSize 200, viewport 800, 2 per row: dy = 250 and height = 800 + 400 =
      // 1200, so the first index is floor(1.25) * 2 = 2 and the last is ceil(7.25) * 2 - 1 = 15,
      // then capped at the item count minus one.
      firstVisibleItemIndex = (int)Math.Floor(dy / ChildSize) * childrenPerRow;
      lastVisibleItemIndex = (int)Math.Ceiling((dy + height) / ChildSize) * childrenPerRow - 1;

      var itemsControl = ItemsControl.GetItemsOwner(this);
      int itemCount = itemsControl.Items == null ? 0 : itemsControl.Items.Count;
      // With no items the last index becomes -1, below the first, so the realization loop in
      // MeasureOverride runs zero times.
      if(lastVisibleItemIndex >= itemCount) {
        lastVisibleItemIndex = itemCount - 1;
      }
    }

    private Size GetChildSize() {
      return new Size(this.ChildSize, this.ChildSize);
    }

    // --- ZPanel stuff ---

    /// <summary>Arrange a single item in its tile cell.</summary>
    private void ArrangeChild(int itemIndex, UIElement child, Size finalSize) {
      var childrenPerRow = this.CalculateChildrenPerRow(finalSize);

      int row = itemIndex / childrenPerRow;
      int col = itemIndex % childrenPerRow;
      child.Arrange(new Rect(col * this.ChildSize, row * this.ChildSize, this.ChildSize, this.ChildSize));
    }

    /// <summary>Calculate how many items fit per row for the given available size.</summary>
    private int CalculateChildrenPerRow(Size availableSize) {
      int result;

      // An infinite width puts every realized child in one row; any finite width yields at least
      // one tile per row, even when narrower than a tile.
      if(availableSize.Width == Double.PositiveInfinity) {
        result = this.Children.Count;
      }
      else {
        result = Math.Max(1, (int)Math.Floor(availableSize.Width / this.ChildSize));
      }

      return result;
    }

    // --- scroll support ---

    /// <summary>Recalculate the extent and resize the panel to it when it changes.</summary>
    private void UpdateScrollInfo(Size availableSize) {
      var itemsControl = ItemsControl.GetItemsOwner(this);
      int itemCount = itemsControl.Items == null ? 0 : itemsControl.Items.Count;

      var newExtent = this.CalculateExtent(availableSize, itemCount);
      // Only a changed extent queues a resize; Width and Height are set later through the
      // dispatcher, not inside the running layout pass, and give the owner ScrollViewer the full
      // content size to scroll.
      if(this.extent != newExtent) {
        this.extent = newExtent;

        this.Dispatcher.BeginInvoke(() => {
          this.Width = newExtent.Width;
          this.Height = newExtent.Height;
        });
      }
    }

    private void SetVerticalOffset(double offset) {
      // Negative offsets, or content that fits the viewport, give 0; past the end the offset stops
      // at extent minus viewport, so extent 600 and viewport 400 turn 300 into 200.
      if(offset < 0 || this.viewport.Height >= this.extent.Height) {
        offset = 0;
      }
      else if(offset + this.viewport.Height >= this.extent.Height) {
        offset = this.extent.Height - this.viewport.Height;
      }

      this.offset.Y = offset;

      // The remeasure realizes rows for the new offset and removes those that left the range.
      this.InvalidateMeasure();
    }

    // --- private helpers ---

    Point offset;
    Size viewport;                              // Gets updated when a new ScrollViewer decides my size (on MeasureOverride).
    Size extent;                                // Gets updated when a new ScrollViewer decides my size (on MeasureOverride).
    bool requestedInvalidateOnItemsAdd;         // We only want to queue a single asynchronous request for a remeasure on items added.
                                                // This could save us a lot of time if many items are added at (about) the same time.

    double lastMeasurePos;
  }
}
