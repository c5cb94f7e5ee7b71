/*
 * Keeps a crop rectangle in the control's own coordinates, holds it inside the control area and
 * optionally to a fixed width-to-height ratio, and shows it by sizing the grid tracks around it.
 * Size changes rescale the rectangle, two-point touch frames redefine it and drags move it, and
 * each path ends in UpdateGrid, which clamps the rectangle and then lays out the grid. The touch
 * handler is attached on Loaded and detached on Unloaded. GetCropRegion passes the rectangle and
 * the current size to CropRegion for conversion into bitmap pixels.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PicasaPhone
{
	public partial class CropSelectionControl : UserControl
	{
        /// <summary>
        /// Width divided by height, since heights are derived as width / AspectRatio; 0 leaves both
        /// sides free. A change re-clamps the rectangle at once through UpdateGrid.
        /// </summary>
        public static DependencyProperty AspectRatioProperty =
            DependencyProperty.Register("AspectRatio", typeof(double), typeof(CropSelectionControl), new PropertyMetadata(0.0, AspectRatioPropertyChanged));

        private Rect cropRect;

        public CropSelectionControl()
        {
            InitializeComponent();

            // Placeholder only: the first SizeChanged, when the previous width is 0, replaces it
            // with the full control area.
            cropRect = new Rect(40, 40, 320, 320);
        }

        private static void AspectRatioPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ((CropSelectionControl)sender).AspectRatioPropertyChanged(args);
        }

        public double AspectRatio
        {
            get { return (double)GetValue(AspectRatioProperty); }
            set { SetValue(AspectRatioProperty, value); }
        }

        /// <summary>
        /// The current ActualWidth and ActualHeight go along so CropRegion can scale the rectangle
        /// to bitmap pixels, so this is only meaningful after layout.
        /// </summary>
        public CropRegion GetCropRegion()
        {
            return new CropRegion(ActualWidth, ActualHeight, cropRect);
        }

        internal void ResetCropRegion()
        {
            // The actual size, so an unset (NaN) Width or Height still resets to the control area.
            ResetCropRegion(ActualWidth, ActualHeight);
        }

        /// <summary>
        /// Starts from the whole area; with an aspect ratio set, UpdateGrid then shrinks one side
        /// to match it.
        /// </summary>
        private void ResetCropRegion(double width, double height)
        {
            cropRect.X = 0;
            cropRect.Y = 0;
            cropRect.Width = width;
            cropRect.Height = height;

            UpdateGrid(width, height);
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Touch.FrameReported is a static, application-wide event. The removal in Unloaded
            // works because a new delegate for the same instance and method compares equal to the
            // one added here.
            System.Windows.Input.Touch.FrameReported += new TouchFrameEventHandler(Touch_FrameReported);
            VisualStateManager.GoToState(this, "HideHelpMessage", true);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Input.Touch.FrameReported -= new TouchFrameEventHandler(Touch_FrameReported);
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs args)
        {
            // First time in, configure control so that crop area is
            // pre-selected to occupy the larger proportion of the page.
            if (args.PreviousSize.Width == 0)
            {
                ResetCropRegion(args.NewSize.Width, args.NewSize.Height);
                return;
            }

            Point ratio = new Point();

            // No aspect ratio set => proportionally stretch in both dimensions
            if (AspectRatio == 0)
            {
                // Each axis scales by its own factor, e.g. 480 to 800 wide gives 1.667
                // horizontally, independent of the height factor.
                ratio.X = args.PreviousSize.Width == 0 ? 1 : args.NewSize.Width / args.PreviousSize.Width;
                ratio.Y = args.PreviousSize.Height == 0 ? 1 : args.NewSize.Height / args.PreviousSize.Height;
            }
            else
            {
                ratio.X = args.PreviousSize.Width == 0 ? 1 : args.NewSize.Width / args.PreviousSize.Width;

                // With a ratio set, the width factor is used for both axes so the rectangle keeps
                // its shape.
                ratio.Y = ratio.X;
            }

            double newWidth = cropRect.Width * ratio.X;
            // E.g. newWidth 300 with AspectRatio 1.5 gives a height of 200.
            double newHeight = AspectRatio == 0 ? cropRect.Height * ratio.Y : newWidth / AspectRatio;

            cropRect.X *= ratio.X;
            cropRect.Y *= ratio.Y;
            cropRect.Width = newWidth;
            cropRect.Height = newHeight;

            UpdateGrid(args.NewSize.Width, args.NewSize.Height);
        }

        private void AspectRatioPropertyChanged(DependencyPropertyChangedEventArgs args)
        {
            UpdateGrid(ActualWidth, ActualHeight);
        }

        private void UpdateGrid(double width, double height)
        {
            if (double.IsNaN(width) || double.IsNaN(height))
            {
                return;
            }

            Rect temp;

            // Clamps horizontally, then vertically. With a ratio set, shrinking the height also
            // shrinks the width, which can undo the horizontal fit, so passes repeat until one
            // changes nothing. E.g. a 480x200 area, ratio 2 and width 480: height 240 is cut to
            // 200, width becomes 400, and the next pass is stable.
            do
            {
                temp = cropRect;

                if (cropRect.X < 0)
                {
                    cropRect.X = 0;
                }

                if (cropRect.Width > width)
                {
                    cropRect.Width = width;
                }

                if (cropRect.X + cropRect.Width > width)
                {
                    cropRect.X = width - cropRect.Width;
                }

                if (AspectRatio != 0)
                {
                    cropRect.Height = cropRect.Width / AspectRatio;
                }

                if (cropRect.Y < 0)
                {
                    cropRect.Y = 0;
                }

                if (cropRect.Height > height)
                {
                    cropRect.Height = height;
                }

                if (cropRect.Y + cropRect.Height > height)
                {
                    cropRect.Y = height - cropRect.Height;
                }

                if (AspectRatio != 0)
                {
                    cropRect.Width = cropRect.Height * AspectRatio;
                }
            }
            while (temp != cropRect);

            // Each margin track stays at least 2 wide even when the rectangle touches an edge.
            columnLeft.Width = new GridLength(Math.Max(2, cropRect.Left));
            columnRight.Width = new GridLength(Math.Max(2, width - (cropRect.Left + cropRect.Width)));
            rowTop.Height = new GridLength(Math.Max(2, cropRect.Top));
            rowBottom.Height = new GridLength(Math.Max(2, height - (cropRect.Top + cropRect.Height)));
        }

        private void Touch_FrameReported(object sender, TouchFrameEventArgs e)
        {
            var points = e.GetTouchPoints(LayoutRoot);

            if (points.Count >= 2)
            {
                // The Rect spans the first two touch points in either order; it is then widened by
                // 20 on every side, hence 40 added to width and height.
                cropRect = new Rect(points[0].Position, points[1].Position);
                cropRect.X -= 20;
                cropRect.Y -= 20;
                cropRect.Width += 40;
                cropRect.Height += 40;
                UpdateGrid(ActualWidth, ActualHeight);
            }
        }

        private void Border_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            // The event is marked handled only when the rectangle actually moved.
            if (e.DeltaManipulation.Translation.X != 0 || e.DeltaManipulation.Translation.Y != 0)
            {
                cropRect.X += e.DeltaManipulation.Translation.X;
                cropRect.Y += e.DeltaManipulation.Translation.Y;

                UpdateGrid(ActualWidth, ActualHeight);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Caps the new size to the control, keeping the ratio if set, then resizes about the
        /// centre. E.g. width 200 to 300 moves X left by 50. It does not call UpdateGrid, so the
        /// grid is not redrawn here.
        /// </summary>
        private void ScaleCropRect(double newWidth, double newHeight)
        {
            // If we're bigger than the containing control then
            // cap the figures and respect the aspect ratio (if set).
            if (newWidth > ActualWidth)
            {
                newWidth = ActualWidth;

                if (AspectRatio != 0)
                {
                    newHeight = newWidth / AspectRatio;
                }
            }

            if (newHeight > ActualHeight)
            {
                newHeight = ActualHeight;

                if (AspectRatio != 0)
                {
                    newWidth = AspectRatio * newHeight;
                }
            }

            cropRect.X -= (newWidth - cropRect.Width) / 2;
            cropRect.Width = newWidth;

            cropRect.Y -= (newHeight - cropRect.Height) / 2;
            cropRect.Height = newHeight;
        }
    }
}
