/*
 * Panel that draws one photo thumbnail bound to the ThumbnailViewModel in its DataContext. Its
 * children are built in the first MeasureOverride. While Source is still null it uses a grey
 * placeholder grid sized to the thumbnail's Width and Height; if Source is already set it uses the
 * image alone. An optional white and grey border is added on top, and it fades in. The control
 * listens to the view model's PropertyChanged: the first "Source" change resizes the placeholder
 * and border and forces a new measure, which copies the source into the image. Unloading drops the
 * subscription and the view model, so the next DataContext is read on the next measure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PicasaPhone.ViewModels;
using System.ComponentModel;
using System.Windows.Shapes;
using System.Windows.Media.Animation;

namespace PicasaPhone
{

    public class ThumbnailPhotoControl : Panel
    {
        /// <summary>
        /// One Image for the control's lifetime. It sits inside backgroundGrid or directly in
        /// Children, depending on whether Source was null at build time.
        /// </summary>
        private Image image;
        private Storyboard borderFadeInStoryboard;
        /// <summary>
        /// Taken from DataContext at the first measure after construction or unload. Later
        /// DataContext changes are not picked up until Unloaded clears it.
        /// </summary>
        private ThumbnailViewModel thumbnailViewModel;
        private Grid backgroundGrid;
        /// <summary>
        /// Stays null unless PhotoBorder was true when the children were built.
        /// </summary>
        private Grid borderGrid;

        /// <summary>
        /// Read only while the children are built, so it must be set before the first measure.
        /// </summary>
        public bool PhotoBorder
        {
            get;
            set;
        }

        public ThumbnailPhotoControl()
        {
            // Fixed size from PhotoGridViewModel constants. ArrangeOverride then gives every child
            // this full area.
            Margin = new Thickness(PhotoGridViewModel.ThumbnailMargin);
            Width = Height = PhotoGridViewModel.ThumbnailSingleWidth;

            image = new Image();
            image.Stretch = Stretch.Fill;

            Unloaded += new RoutedEventHandler(ThumbnailPhotoControl_Unloaded);
        }

        void ThumbnailPhotoControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Previous data model must be freed to allow next one to be loaded
            if (thumbnailViewModel != null)
            {
                thumbnailViewModel.PropertyChanged -= new PropertyChangedEventHandler(thumbnailViewModel_PropertyChanged);
                thumbnailViewModel = null;
            }
        }

        void thumbnailViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the first Source change is handled; the handler unsubscribes itself.
            if (e.PropertyName == "Source")
            {
                // All further updates to source will be ignored
                thumbnailViewModel.PropertyChanged -= new PropertyChangedEventHandler(thumbnailViewModel_PropertyChanged);

                // When source image is first set, thumbnail size can be retreived
                if (thumbnailViewModel != null)
                {
                    if (backgroundGrid != null)
                        SetBackgroundGridSize(backgroundGrid, thumbnailViewModel);

                    if (borderGrid != null)
                        SetBorderGridSize(borderGrid, thumbnailViewModel);
                }

                // The new measure pass takes the else branch of MeasureOverride, because the
                // children already exist, and copies the new Source into the image.
                InvalidateMeasure();
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            if (thumbnailViewModel == null)
            {
                thumbnailViewModel = DataContext as ThumbnailViewModel;
                if (thumbnailViewModel != null)
                    thumbnailViewModel.PropertyChanged += new PropertyChangedEventHandler(thumbnailViewModel_PropertyChanged);
            }
            // The children are never cleared, so this build runs once per control. Later measures
            // only refresh the image source.
            if (Children.Count == 0)
            {

                if (thumbnailViewModel != null)
                {
                    // Background for photos that are still loading
                    if (thumbnailViewModel.Source == null)
                    {
                        backgroundGrid = new Grid();
                        // Opaque dark grey (alpha 255, RGB 70, 70, 70) shows until the photo
                        // arrives.
                        backgroundGrid.Background = new SolidColorBrush(Color.FromArgb(255, 70, 70, 70));
                        SetBackgroundGridSize(backgroundGrid, thumbnailViewModel);
                        // The image goes inside the placeholder with no source yet. When Source
                        // arrives it fills in over the grey.
                        backgroundGrid.Children.Add(image);
                        Children.Add(backgroundGrid);
                    }
                    else
                    {
                        image.Source = thumbnailViewModel.Source;
                        Children.Add(image);
                    }


                    // Stylish photo border (used for Grid Browsing and Grid Select)
                    if (this.PhotoBorder)
                    {
                        // Starts fully transparent so the fade-in storyboard can bring it up to
                        // opacity 1.
                        borderGrid = new Grid()
                        {
                            Margin = new Thickness(-5),
                            Opacity = 0d
                        };
                        SetBorderGridSize(borderGrid, thumbnailViewModel);

                        Children.Add(borderGrid);

                        var borderRect1 = new Rectangle();
                        borderRect1.Stroke = new SolidColorBrush(Colors.White);
                        borderRect1.StrokeThickness = 3;
                        borderGrid.Children.Add(borderRect1);

                        var borderRect2 = new Rectangle();
                        borderRect2.Stroke = new SolidColorBrush(Colors.LightGray);
                        borderRect2.StrokeThickness = 1;
                        borderGrid.Children.Add(borderRect2);

                        // Built at most once per control, which matches the border grid also being
                        // built only once.
                        if (borderFadeInStoryboard == null)
                        {
                            // Fade-in animation (will run once elements are arranged)
                            var fadeInAnimation = new DoubleAnimationUsingKeyFrames();
                            // A single key frame takes opacity from its current value, 0, to 1
                            // over 0.4 seconds with an exponential ease-in.
                            fadeInAnimation.KeyFrames.Add(new EasingDoubleKeyFrame()
                            {
                                KeyTime = TimeSpan.FromSeconds(0.4),
                                Value = 1,
                                EasingFunction = new ExponentialEase() { EasingMode = EasingMode.EaseIn }
                            });
                            Storyboard.SetTarget(fadeInAnimation, borderGrid);
                            Storyboard.SetTargetProperty(fadeInAnimation, new PropertyPath("(UIElement.Opacity)"));
                            borderFadeInStoryboard = new Storyboard();
                            borderFadeInStoryboard.Children.Add(fadeInAnimation);
                        }
                    }

                }
            }
            else if (thumbnailViewModel != null && thumbnailViewModel.Source != null)
            {
                image.Source = thumbnailViewModel.Source;
            }

            // Prepare for arrange (done for both new and existing)
            foreach (var element in Children)
                element.Measure(availableSize);

            // Returns the whole offered size, not the children's desired size. The fixed Width and
            // Height set in the constructor are what bound the panel.
            return availableSize;
        }

        static void SetBackgroundGridSize(Grid grid, ThumbnailViewModel viewModel)
        {
            grid.Width = viewModel.Width;
            grid.Height = viewModel.Height;
        }

        static void SetBorderGridSize(Grid grid, ThumbnailViewModel viewModel)
        {
            // The border is 5 larger than the photo in each direction: a 100 by 75 thumbnail gives
            // a 105 by 80 border grid.
            grid.Width = viewModel.Width + 5;
            grid.Height = viewModel.Height + 5;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var fullSize = new Rect(0, 0, finalSize.Width, finalSize.Height);
            // Every child gets the same full rectangle, so the placeholder, image and border are
            // laid over each other.
            foreach (var element in Children)
                element.Arrange(fullSize);

            // Fade in (after being moved into place)
            if (borderFadeInStoryboard != null)
                borderFadeInStoryboard.Begin();

            return finalSize;
        }


    }
}
