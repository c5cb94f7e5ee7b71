/*
 * Shows an album's photos one at a time in a panorama that holds at most three reusable slides,
 * relinking them as the user swipes so an album of any size needs only those slide view models.
 * OnNavigatedTo resolves the album view model from the page arguments and loads its images,
 * syncing when the wanted photo isn't found. FillPhotos then builds the window around the selected
 * photo, and OnPanoramaSelectionChanged moves startIndex and endIndex by one and refills the slot
 * left farthest behind through DisplayImage. Window indices are album positions that may run past
 * either end, and RelativeIndexToImageIndex wraps them so browsing loops around the album. A
 * one-second idle timer, restarted by selection changes and gestures, opens the settled photo's
 * details, while pinch handlers swap the panorama for a separate zoom view. Asynchronous callbacks
 * check navigatedAway so they do nothing once the page has been left.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PicasaPhone.Data;
using System.Collections.ObjectModel;
using CommonLibrary;
using CommonLibrary.ApplicationBar;
using PicasaPhone.ViewModels;
using System.Windows.Media;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Xna.Framework.GamerServices;
using System.Linq;
using System.Windows.Shapes;
using System.Collections.Specialized;
using System.Windows.Threading;

namespace PicasaPhone
{
    public partial class AlbumSlideViewPage : PhoneApplicationPage
    {
        /// <summary>
        /// Number of slide slots the panorama holds at once; with an album of at least this many
        /// photos, the panorama wraps through these slots while the album index window slides.
        /// </summary>
        public const int WindowTotalSize = 3;
        /// <summary>
        /// Photos kept on each side of the selected one: a selection at album index 7 gives a
        /// window covering 6 to 8.
        /// </summary>
        public const int WindowSideSize = 1;

        /// <summary>
        /// Navigation target for this page; its arguments travel separately through
        /// PhoneApplicationService.
        /// </summary>
        public static readonly Uri PageUri = new Uri("/AlbumSlideViewPage.xaml", UriKind.Relative);

        /// <summary>
        /// Read from the page-argument store. Album and Photo give direct view model references,
        /// and AlbumData and PhotoId identify them when those references are absent.
        /// OnNavigatedFrom clears the references and saves the current photo's id.
        /// </summary>
        public class Arguments
        {
            public string UserId { get; set; }
            public Album AlbumData { get; set; }
            public string PhotoId { get; set; }
            public AlbumViewModel Album { get; set; }
            public PhotoViewModel Photo { get; set; }
        }

        /// <summary>
        /// Set on leaving the page; every deferred or asynchronous callback on this page returns
        /// early while it is true.
        /// </summary>
        private bool navigatedAway;
        private ApplicationBarMenuItem deletePhotoMenuItem;
        private ApplicationBarMenuItem editPhotoMenuItem;
        /// <summary>
        /// Set only by a real back press. It tells OnNavigatedFrom to release the slides' photo
        /// memory, while other departures leave that data in place.
        /// </summary>
        private bool backButtonPressed;
        private Arguments arguments;
        private AlbumViewModelBase albumViewModel;
        /// <summary>
        /// Created on each arrival and stopped and set to null on leaving; DownloadPhotos checks
        /// for null before queueing.
        /// </summary>
        private PhotoLoadScheduler thumbnailLoadScheduler;
        /// <summary>
        /// At most WindowTotalSize reusable slides bound to the panorama; each slot is relinked to
        /// a different album photo as the window moves.
        /// </summary>
        private ObservableCollection<PhotoSlideViewModel> displayedImages;
        /// <summary>
        /// Album index of the first photo in the inclusive window startIndex..endIndex. It may be
        /// negative or past the last index, and every use maps it through
        /// RelativeIndexToImageIndex.
        /// </summary>
        private int startIndex;
        private int endIndex;
        /// <summary>
        /// True only while SetPanoramaDefaultItem runs, so OnPanoramaSelectionChanged ignores any
        /// selection change raised meanwhile.
        /// </summary>
        private bool initPanoramaDefaultItem;
        private bool showImageNotFoundError;
        /// <summary>
        /// Set by PhoneApplicationPage_Loaded; AdjustImagesSize does nothing before it.
        /// </summary>
        private bool loaded;
        /// <summary>
        /// Fires one second after the selection or a gesture settles, to show the current photo's
        /// details.
        /// </summary>
        private DispatcherTimer detailsIdleTimer;
        /// <summary>
        /// Pinch point in zoomTransform coordinates, recorded at pinch start with its offset from
        /// the scroll position on each axis, so OnPinchCompleted can scroll that point back to the
        /// same place on screen.
        /// </summary>
        private Point origin;
        private double originXScreenOffset;
        private double originYScreenOffset;
        /// <summary>
        /// Product of the scales of all completed pinches. Pinches are clamped so it stays within 1
        /// to 5, and it is reset to 1 once it falls to 1.1 or below.
        /// </summary>
        private double accumulatedScale = 1;
        /// <summary>
        /// Scale transform of the pinch in progress; it is added to zoomScaleGroup at pinch start
        /// and updated on each delta.
        /// </summary>
        private ScaleTransform lastScaleTransform;

        public AlbumSlideViewPage()
        {
            InitializeComponent();

            // Menu items are looked up by name so OnNavigatedTo can enable them according to the
            // user.
            deletePhotoMenuItem = ApplicationBar.FindMenuItem("deletePhoto");
            editPhotoMenuItem = ApplicationBar.FindMenuItem("editPhoto");

            displayedImages = new ObservableCollection<PhotoSlideViewModel>();

            detailsIdleTimer = new DispatcherTimer();
            detailsIdleTimer.Interval = TimeSpan.FromSeconds(1.0f);
            detailsIdleTimer.Tick += OnDetailsIdleTimerTick;

            Loaded += AlbumSlideViewPage_Loaded;
        }

        void AlbumSlideViewPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.showImageNotFoundError)
            {
                this.showImageNotFoundError = false;
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Both flags are reset on every arrival, because the same page instance can be shown
            // again after leaving, as the reuse check on albumViewModel below relies on.
            this.navigatedAway = false;
            this.backButtonPressed = false;

            // A fresh scheduler replaces the one stopped and cleared in OnNavigatedFrom.
            thumbnailLoadScheduler = new PhotoLoadScheduler(1); // only one: lower priority

            // The page and its menu stay disabled until FillPhotos runs, so no action can target a
            // slide before the window exists.
            IsEnabled = false;
            ApplicationBar.IsMenuEnabled = false;

            // Arguments may be null; then nothing is loaded and both user-only menu items end up
            // disabled.
            arguments = PhoneApplicationService.Current.GetPageArgument<Arguments>();
            if (arguments != null)
            {
                // Main data is loaded on demand, since this page can be reached before it has been
                // loaded.
                if (!App.MainViewModel.IsDataLoaded)
                {
                    App.MainViewModel.LoadData();
                }

                // The album view model is kept when returning to the same album, and the panorama
                // then stays visible. Only a different album hides the panorama until FillPhotos
                // restores its opacity.
                if (albumViewModel == null || albumViewModel.Id != arguments.AlbumData.Id)
                {
                    panorama.Opacity = 0;
                    // A direct reference wins. Otherwise the recent-photos album is recognized by
                    // its id, and any other album is looked up by user and album data.
                    if (arguments.Album != null)
                    {
                        albumViewModel = arguments.Album;
                    }
                    else if (arguments.AlbumData.Id == AlbumRecentViewModel.RecentAlbumData.Id)
                    {
                        albumViewModel = App.MainViewModel.RecentPhotosViewModel;
                    }
                    else
                    {
                        albumViewModel = App.MainViewModel.GetUserAlbumViewModel(arguments.UserId, arguments.AlbumData);
                    }
                }

                if (albumViewModel != null)
                {
                    // Deferred through the dispatcher, so binding and loading happen after
                    // OnNavigatedTo returns.
                    Dispatcher.BeginInvoke(() =>
                    {
                        // thumbnails will be rendered later
                        if (navigatedAway) { return; }

                        DataContext = albumViewModel;

                        albumViewModel.LoadImages(() =>
                        {
                            if (navigatedAway) { return; }

                            // Attached only after the images load, and paired with the removal in
                            // OnNavigatedFrom.
                            albumViewModel.Images.CollectionChanged += OnImagesCollectionChanged;

                            // if the image wasn't found via the cached data, sync with the server and look again
                            int index = GetSelectedImageIndex();
                            if (index < 0)
                            {
                                albumViewModel.SyncImages(true, /* forceRefresh */ () =>
                                {
                                    if (navigatedAway) { return; }
                                    index = GetSelectedImageIndex();
                                    if (index < 0)
                                    {
                                        index = 0; // we still didn't find it after syncing, doesn't exist, revert to safe behavior
                                    }
                                    // Whichever branch finds the index calls FillPhotos, so it
                                    // runs once per completed load.
                                    FillPhotos(index);
                                });
                            }
                            else
                            {
                                FillPhotos(index);
                            }
                        });
                    });
                }
            }

            // Editing and deleting are offered only for the user id "default"; any other user, or
            // missing arguments, leaves both disabled.
            editPhotoMenuItem.IsEnabled = (arguments != null && arguments.UserId == "default");
            deletePhotoMenuItem.IsEnabled = (arguments != null && arguments.UserId == "default");

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Set first so that pending dispatcher and load callbacks stop touching the page.
            navigatedAway = true;

            if (albumViewModel != null)
            {
                albumViewModel.Images.CollectionChanged -= OnImagesCollectionChanged;
            }

            if (arguments != null)
            {
                // The view model references are dropped and only the selected photo's id is stored
                // back. A later arrival with these arguments then finds the photo by id through
                // GetSelectedImageIndex.
                arguments.Album = null;
                arguments.Photo = null;

                if (panorama.SelectedItem != null)
                {
                    PhotoSlideViewModel prevSelectedItem = (PhotoSlideViewModel)panorama.SelectedItem;
                    prevSelectedItem.PropertyChanged -= OnSelectedPhotoPropertyChanged;
                    arguments.PhotoId = prevSelectedItem.Id;
                    PhoneApplicationService.Current.SetPageArgument<Arguments>(arguments);
                }
            }

            // Stopping the scheduler ends this visit's queued loads; OnNavigatedTo creates a new
            // one.
            if (thumbnailLoadScheduler != null)
            {
                thumbnailLoadScheduler.Stop();
                thumbnailLoadScheduler = null;
            }

            // Only a back press unbinds the page, disables source updates and frees photo memory
            // for every linked slide. Leaving forward can return to this same instance with the
            // window still bound.
            if (this.backButtonPressed)
            {
                this.DataContext = null;
                if (this.displayedImages != null)
                {
                    foreach (PhotoSlideViewModel psvm in this.displayedImages)
                    {
                        if (psvm.LinkedPhotoViewModel != null)
                        {
                            psvm.CanUpdatePhotoSource(false);
                            psvm.RemoveMemoryFootprint();
                        }
                    }
                }
            }            

            base.OnNavigatedFrom(e);
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // While a crop is active, Back only leaves crop mode, and the navigation is canceled.
            if (IsCropSelecting)
            {
                // first exit crop selection
                EndCropSelection();
                e.Cancel = true;
                return;
            }
            this.backButtonPressed = true;
            base.OnBackKeyPress(e);
        }

        /// <summary>
        /// Linear search of the slots by linked photo reference; returns -1 when the photo isn't
        /// currently in the window.
        /// </summary>
        private int GetDisplayedIndex(IPhotoViewModel photoViewModel)
        {
            for (int i = 0; i < this.displayedImages.Count; i++)
            {
                PhotoSlideViewModel slideViewModel = this.displayedImages[i];
                if (slideViewModel.LinkedPhotoViewModel == photoViewModel)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Keeps the slots in step with edits to the album's image list. Only Replace and Remove
        /// are handled; other actions leave the slots as they are.
        /// </summary>
        private void OnImagesCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            ObservableCollection<PhotoViewModel> images = (ObservableCollection<PhotoViewModel>)sender;

            if (args.Action == NotifyCollectionChangedAction.Replace)
            {
                // Each replaced photo that is shown is relinked, in the same slot, to its
                // replacement at NewStartingIndex plus its offset. If that slot is selected, the
                // idle timer restarts so details reappear for the new photo.
                for (int i = 0; i < args.OldItems.Count; i++)
                {
                    IPhotoViewModel photoViewModel = (IPhotoViewModel)args.OldItems[i];
                    int displayedIndex = GetDisplayedIndex(photoViewModel);
                    if (displayedIndex >= 0)
                    {
                        DisplayImage(args.NewStartingIndex + i, displayedIndex, true);

                        if (displayedIndex == panorama.SelectedIndex)
                        {
                            this.detailsIdleTimer.Stop();
                            this.detailsIdleTimer.Start();
                        }
                    }
                }
            }
            else if (args.Action == NotifyCollectionChangedAction.Remove)
            {
                for (int i = 0; i < args.OldItems.Count; i++)
                {
                    IPhotoViewModel photoViewModel = (IPhotoViewModel)args.OldItems[i];
                    // A removed photo stops updating and frees its image whether or not it is
                    // shown.
                    photoViewModel.CanUpdatePhotoSource(false);
                    photoViewModel.RemoveMemoryFootprint();

                    int displayedIndex = GetDisplayedIndex(photoViewModel);
                    if (displayedIndex >= 0)
                    {
                        if (displayedIndex == panorama.SelectedIndex)
                        {
                            this.detailsIdleTimer.Stop();
                            this.detailsIdleTimer.Start();
                        }

                        // With at least as many photos left as slots, every slot is unlinked and
                        // the same index range is redisplayed, so later photos shift into the
                        // freed position; removing one of five photos leaves four, enough for
                        // three slots. With fewer photos left, as when one of three is removed,
                        // the slot itself is dropped.
                        if (images.Count >= this.displayedImages.Count)
                        {
                            // reset displayed images with new settings
                            for (int j = 0; j < this.displayedImages.Count; j++)
                            {
                                PhotoSlideViewModel photoSlideViewModel = this.displayedImages[j];
                                if (photoSlideViewModel.LinkedPhotoViewModel != null)
                                {
                                    photoSlideViewModel.CanUpdatePhotoSource(false);
                                    photoSlideViewModel.RemoveMemoryFootprint();
                                    photoSlideViewModel.SetPhotoViewModel(null);
                                }
                            }

                            for (int j = this.startIndex; j <= this.endIndex; j++)
                            {
                                DisplayImage(j, j - this.startIndex, true);
                            }
                        }
                        else
                        {
                            this.displayedImages.RemoveAt(displayedIndex);
                        }

                        // An emptied album leaves the page. Otherwise the photo now at the removed
                        // position becomes the selected slide if it is in the window; removing
                        // index 4 of five photos leaves four, so min(4, 3) selects index 3.
                        if (images.Count == 0)
                        {
                            NavigationService.GoBack();
                        }
                        else
                        {
                            int index = Math.Min(args.OldStartingIndex, images.Count - 1);
                            int newDisplayedIndex = GetDisplayedIndex(images[index]);
                            if (newDisplayedIndex >= 0)
                            {
                                this.SetPanoramaDefaultItem(this.displayedImages[newDisplayedIndex]);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The selected item gets the Source handler, and the progress indicator binds to it here,
        /// since any selection change raised by setting DefaultItem is ignored. The finally block
        /// clears the flag even if a step throws.
        /// </summary>
        private void SetPanoramaDefaultItem(PhotoSlideViewModel item)
        {
            initPanoramaDefaultItem = true;
            try
            {
                item.PropertyChanged += OnSelectedPhotoPropertyChanged;
                panorama.DefaultItem = item;
                PhotoProgressIndicatorGrid.DataContext = item;
                PhotoProgressIndicatorGrid.Visibility = Visibility.Visible;
            }
            finally
            {
                initPanoramaDefaultItem = false;
            }
        }

        /// <summary>
        /// Builds the window around the selected album index and binds it to the panorama. It also
        /// re-enables the page and menu that OnNavigatedTo disabled, even for an empty album, which
        /// returns right after.
        /// </summary>
        private void FillPhotos(int selectedImageIndex)
        {
            panorama.Opacity = 1;
            IsEnabled = true;
            ApplicationBar.IsMenuEnabled = true;

            displayedImages.Clear();
            int imageCount = albumViewModel.Images.Count;

            if (imageCount == 0) { return; }

            // A new collection replaces the cleared one and holds min(imageCount, 3) empty slides.
            displayedImages = new ObservableCollection<PhotoSlideViewModel>();
            for (int i = 0; i < Math.Min(imageCount, WindowTotalSize); i++)
            {
                displayedImages.Add(new PhotoSlideViewModel());
            }

            // With three or more photos the window is centered on the selection and may extend
            // past either end; selection 0 gives start -1 and end 1, where -1 wraps to the last
            // photo. With fewer photos the window is simply 0 to count-1, so slot positions equal
            // album indices.
            if (imageCount >= WindowTotalSize)
            {                
                startIndex = selectedImageIndex - WindowSideSize;
                endIndex = selectedImageIndex + WindowSideSize;
            }
            else
            {
                startIndex = 0;
                endIndex = imageCount - 1;
            }

            for (int index = startIndex; index <= endIndex; index++)
            {
                // Nothing is queued here; DownloadPhotos queues the loads afterwards, nearest
                // first.
                DisplayImage(index, index - startIndex, false);
            }

            panorama.ItemsSource = displayedImages;
            // The selected slide sits at selectedImageIndex - startIndex, which is slot 1 for a
            // centered window.
            SetPanoramaDefaultItem(displayedImages[selectedImageIndex - startIndex]);

            UpdateItemsWidth();
            this.DownloadPhotos(selectedImageIndex);
            detailsIdleTimer.Start();
        }

        /// <summary>
        /// Queues missing images from the selection outward, alternating sides: for selection 5 in
        /// a window 4 to 6 the order is 5, 6, 4. Only photos whose Source is null are queued, and
        /// indices are wrapped into the album.
        /// </summary>
        private void DownloadPhotos(int selectedImageIndex)
        {
            if (thumbnailLoadScheduler == null)
            {
                return;
            }

            int leftIndex = selectedImageIndex;
            int rightIndex = selectedImageIndex + 1;
            while (leftIndex >= startIndex || rightIndex <= endIndex)
            {
                if (leftIndex >= startIndex)
                {
                    int index = RelativeIndexToImageIndex(leftIndex);
                    if (albumViewModel.Images[index].Source == null) { thumbnailLoadScheduler.QueueJob(albumViewModel.Images[index], index); }
                    leftIndex--;
                }
                if (rightIndex <= endIndex)
                {
                    int index = RelativeIndexToImageIndex(rightIndex);
                    if (albumViewModel.Images[index].Source == null) { thumbnailLoadScheduler.QueueJob(albumViewModel.Images[index], index); }
                    rightIndex++;
                }
            }
        }

        /// <summary>
        /// Looks the photo up by reference first, then by id, scanning from the end. An empty album
        /// or no match returns -1, because the backward loop stops at -1.
        /// </summary>
        private int GetSelectedImageIndex()
        {
            int index = -1;
            int albumCount = albumViewModel.Images.Count;

            if (arguments.Photo != null)
            {
                index = albumViewModel.Images.IndexOf(arguments.Photo);
            }

            if (index < 0)
            {
                index = albumCount - 1;

                for (; index >= 0; index--)
                {
                    if (albumViewModel.Images[index].Id == arguments.PhotoId)
                    {
                        break;
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Links slot pos to the album photo at the wrapped index i. A photo already in that slot
        /// first stops updating and frees its image before the new one is linked.
        /// </summary>
        private void DisplayImage(int i, int pos, bool queueImageLoad)
        {
            int index = RelativeIndexToImageIndex(i);

            IPhotoViewModel photoViewModel = this.albumViewModel.Images[index];

            PhotoSlideViewModel targetViewModel = this.displayedImages[pos];

            if (targetViewModel.LinkedPhotoViewModel != null)
            {
                targetViewModel.CanUpdatePhotoSource(false);
                targetViewModel.RemoveMemoryFootprint();
            }

            targetViewModel.SetPhotoViewModel(photoViewModel);

            // Sizing is deferred to a later dispatcher pass, since the panorama may not have
            // generated this item's container yet. A missing container is skipped, and
            // AdjustImagesSize can size it later.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (navigatedAway) { return; }

                var panoramaItem = (PanoramaItem)panorama.ItemContainerGenerator.ContainerFromItem(targetViewModel);
                if (panoramaItem != null) { UpdateImageContainer(panoramaItem, targetViewModel); }
            }));

            targetViewModel.CanUpdatePhotoSource(true);

            // Callers choose whether to queue; FillPhotos passes false and lets DownloadPhotos
            // order the loads.
            if (queueImageLoad && photoViewModel.Source == null)
            {
                thumbnailLoadScheduler.QueueJob(photoViewModel, index);
            }
        }

        private void UpdateImageContainer(PanoramaItem container, PhotoSlideViewModel item)
        {
            Image image = container.FindVisualChild<Image>();

            /* The image sits in a grid whose size is computed here so that the image fits the
             * panorama item: the width follows the item width and the height follows the photo ratio,
             * limited to the panorama height. The surrounding border gets half of the remaining space
             * so that the image is centered vertically.
             */

            Grid imageGrid = image.FindVisualParent<Grid>();
            Border imageContainer = image.FindVisualParent<Border>();

            // A container not yet measured (NaN, or narrower than 20) is left alone. Example: a
            // 480-wide item gives width 460, and an 800x600 photo has ratio 0.75, so height 345.
            // With a 700-high panorama the border becomes min(700, 522.5). A 600x1200 photo would
            // need 920, so it is capped at 700 high and 350 wide.
            double targetWidth = container.ActualWidth - 20;
            if (double.IsNaN(targetWidth) || targetWidth < 0)
            {
                return;
            }
            // A photo with no width gives ratio 0 and so a grid of zero height.
            double imageRatio = (item.Width > 0) ? (double)item.Height / item.Width : 0;
            double targetHeight = targetWidth * imageRatio;

            if (targetHeight > panorama.ActualHeight)
            {
                targetHeight = panorama.ActualHeight;
                targetWidth = (imageRatio > 0) ? targetHeight / imageRatio : 0;
            }

            imageContainer.Width = targetWidth;

            imageContainer.Height = Math.Min(panorama.ActualHeight, (panorama.ActualHeight + targetHeight) / 2);

            imageGrid.Width = targetWidth;
            imageGrid.Height = targetHeight;
            imageGrid.VerticalAlignment = VerticalAlignment.Center;

            // Each resize also returns the slide's scroll position to the top.
            ScrollViewer scrollViewer = container.FindVisualChild<ScrollViewer>();
            scrollViewer.ScrollToVerticalOffset(0);
        }

        /// <summary>
        /// Wraps a window index into 0..count-1 so browsing loops; the album must not be empty.
        /// With 5 photos, -1 becomes 5 + (-1 % 5) = 4, and 7 becomes 2. For -5 the first step gives
        /// 5, which the second step reduces to 0.
        /// </summary>
        private int RelativeIndexToImageIndex(int index)
        {
            int count = albumViewModel.Images.Count;
            if (index < 0)
            {
                index = count + (index % count);
            }
            if (index >= count)
            {
                index %= count;
            }

            return index;
        }

        /// <summary>
        /// While the zoom view is showing, a new Source on the selected photo replaces the zoomed
        /// image. When the zoom view is closed its Source is null and nothing happens.
        /// </summary>
        private void OnSelectedPhotoPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            IPhotoViewModel photoViewModel = (IPhotoViewModel)sender;
            if (args.PropertyName == "Source")
            {
                if (this.zoomTopImage.Source != null)
                {
                    this.zoomTopImage.Source = photoViewModel.Source;
                }
            }
        }

        /// <summary>
        /// Runs on each swipe. It moves the Source handler and progress indicator to the new slide.
        /// Then, when at least three slots exist, it slides the album window one step and refills
        /// the slot that is now farthest from the selection.
        /// </summary>
        private void OnPanoramaSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (this.initPanoramaDefaultItem) { return; }

            if (args.RemovedItems.Count == 1)
            {
                PhotoSlideViewModel removedItem = (PhotoSlideViewModel)args.RemovedItems[0];
                removedItem.PropertyChanged -= OnSelectedPhotoPropertyChanged;
                removedItem.IsShowingDetails = false;
            }

            if (args.AddedItems.Count == 1)
            {
                PhotoSlideViewModel addedItem = (PhotoSlideViewModel)args.AddedItems[0];
                addedItem.PropertyChanged += OnSelectedPhotoPropertyChanged;
                this.PhotoProgressIndicatorGrid.DataContext = addedItem;
            }

            if (displayedImages.Count >= WindowTotalSize)
            {
                // previousIndex defaults to the new index, so when no item was removed neither
                // direction is chosen and the window stays put.
                int previousIndex = panorama.SelectedIndex;
                int selectedIndex = panorama.SelectedIndex;

                if (args.RemovedItems.Count == 1)
                {
                    PhotoSlideViewModel removedItem = (PhotoSlideViewModel)args.RemovedItems[0];
                    previousIndex = displayedImages.IndexOf(removedItem);
                    if (previousIndex < 0)
                    {
                        previousIndex = selectedIndex;
                    }
                }

                // We need to calculate the direction of movement. If we are at the beginning or at the end,
                // the default calculation (target < origin for right or opposite) isn't accurate.

                bool right = false;
                bool left = false;

                // The panorama wraps, so going from the last slot to slot 0 is a forward move
                // (left) and from slot 0 to the last slot a backward move (right). For example,
                // previous 2 to selected 0 counts as left, not right.
                if (previousIndex == 0 && selectedIndex == displayedImages.Count - 1)
                {
                    right = true;
                }
                else if (previousIndex == displayedImages.Count - 1 && selectedIndex == 0)
                {
                    left = true;
                }
                else if (previousIndex > selectedIndex)
                {
                    right = true;
                }
                else if (previousIndex < selectedIndex)
                {
                    left = true;
                }

                // Forward: the window moves up one, and the slot after the selection, (selected +
                // 1) % 3, receives the new endIndex photo. With slots showing photos 4, 5 and 6
                // and a move from slot 1 to 2, slot 0 receives photo 7.
                if (left)
                {
                    int index = (selectedIndex + 1) % WindowTotalSize;
                    startIndex++;
                    endIndex++;
                    DisplayImage(endIndex, index, true);
                }
                if (right)
                {
                    // Backward: C# % keeps the sign, so from slot 0 the result -1 is corrected to
                    // 2, and that slot receives the new startIndex photo.
                    int index = (selectedIndex - 1) % WindowTotalSize;
                    if (index < 0)
                    {
                        index += WindowTotalSize;
                    }
                    endIndex--;
                    startIndex--;
                    DisplayImage(startIndex, index, true);
                }

                // Passes the selected slot and the one after it so the scheduler can reorder its
                // pending loads.
                thumbnailLoadScheduler.OrderJobsIntoView(selectedIndex, selectedIndex + 1);
            }

            // Every selection change restarts the one-second wait before details open.
            this.detailsIdleTimer.Stop();
            this.detailsIdleTimer.Start();
        }

        /// <summary>
        /// The timer stops itself, so it acts once per start. It opens details and loads comments
        /// for the selected slide unless that slide is uploading, deleting or already showing them.
        /// </summary>
        private void OnDetailsIdleTimerTick(object sender, EventArgs args)
        {
            this.detailsIdleTimer.Stop();

            PhotoSlideViewModel currentViewModel = (PhotoSlideViewModel)this.panorama.SelectedItem;
            if (currentViewModel != null &&
                !currentViewModel.IsUploading &&
                !currentViewModel.IsShowingDetails &&
                !currentViewModel.IsUploading &&
                !currentViewModel.IsDeleting)
            {
                currentViewModel.IsShowingDetails = true;
                currentViewModel.LoadComments();
            }
        }

        /// <summary>
        /// A gesture on the panorama holds off the details; its completion restarts the full
        /// second.
        /// </summary>
        private void OnPanoramaGestureBegin(object sender, GestureEventArgs e)
        {
            this.detailsIdleTimer.Stop();
        }

        private void OnPanoramaGestureCompleted(object sender, GestureEventArgs e)
        {
            this.detailsIdleTimer.Start();
        }

        /// <summary>
        /// Marks the page as loaded, unless it has already been left, and sizes any containers
        /// generated so far.
        /// </summary>
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (navigatedAway)
            {
                return;
            }

            this.loaded = true;
            AdjustImagesSize();
        }

        /// <summary>
        /// Rotation changes the item sizes, so the glass rectangles, the image containers and,
        /// during a crop, the crop area are all resized.
        /// </summary>
        private void PhoneApplicationPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            UpdateItemsWidth();
            AdjustImagesSize();

            if (IsCropSelecting)
            {
                SetCropSelectionSize();
            }
        }

        // We need to update the width of the container, because relative size is calculated
        // after the size of the panorama container which is wrong when the screen is rotated
        private void UpdateItemsWidth()
        {
            foreach (PhotoSlideViewModel item in displayedImages)
            {
                PanoramaItem container = (PanoramaItem)panorama.ItemContainerGenerator.ContainerFromItem(item);
                if (container != null)
                {
                    Rectangle glass = container.FindVisualChild<Rectangle>();
                    if (glass != null)
                    {
                        glass.Width = container.ActualWidth;
                        glass.Height = container.ActualHeight;
                    }
                }
            }
        }

        private void AdjustImagesSize()
        {
            if (!this.loaded)
            {
                return;
            }

            // Goes over the bound slides and skips those without a generated container.
            foreach (PhotoSlideViewModel item in panorama.Items)
            {
                PanoramaItem container = (PanoramaItem)panorama.ItemContainerGenerator.ContainerFromItem(item);
                if (container != null)
                {
                    this.UpdateImageContainer(container, item);
                }
            }
        }

        /// <summary>
        /// Jumping to OperationDoneStart without a transition, then moving to OperationDone with
        /// one, lets the confirmation play again even when the last one ended in that state.
        /// </summary>
        private void ShowDoneMessage()
        {
            VisualStateManager.GoToState(this, "OperationDoneStart", false);
            VisualStateManager.GoToState(this, "OperationDone", true);
        }

        /// <summary>
        /// Scrolls the enclosing ScrollViewer as far down as it goes whenever the comment text
        /// changes.
        /// </summary>
        private void AddCommentControl_TextChanged(object sender, RoutedEventArgs e)
        {
            AddCommentControl addCommentControl = (AddCommentControl)sender;
            ScrollViewer scrollViewer = addCommentControl.FindVisualParent<ScrollViewer>();
            scrollViewer.ScrollToVerticalOffset(Double.MaxValue);
        }

        /// <summary>
        /// Acts on the selected slide; nothing happens when none is selected.
        /// </summary>
        private void AddCommentControl_SendClicked(object sender, RoutedEventArgs e)
        {
            PhotoSlideViewModel currentViewModel = (PhotoSlideViewModel)this.panorama.SelectedItem;
            if (currentViewModel != null)
            {
                currentViewModel.AddNewComment();
            }
        }

        /// <summary>
        /// Trial users get a purchase prompt instead. The confirmation focuses button 1 (cancel),
        /// and only a non-null result of 0, the ok button, leads to deletion.
        /// </summary>
        private void OnDeleteMenuItemClick(object sender, EventArgs args)
        {
            if (TrialHelper.IsTrial())
            {
                TrialHelper.Buy("Delete photo is only available in the paid version. Would you like to buy it?");
                return;
            }

            PhotoSlideViewModel imageViewModel = (PhotoSlideViewModel)this.panorama.SelectedItem;
            if (imageViewModel != null)
            {
                Guide.BeginShowMessageBox("Delete Photo",
                                          "Are you sure you want to delete this photo?",
                                          new string[] { "ok", "cancel" },
                                          1,
                                          MessageBoxIcon.None,
                                          ar =>
                                          {
                                              int? result = Guide.EndShowMessageBox(ar);
                                              if (result.GetValueOrDefault() == 0 && result != null)
                                              {
                                                  // The deletion runs through the dispatcher. Details
                                                  // are hidden first, and the outcome is reported only
                                                  // if the page is still shown.
                                                  Dispatcher.BeginInvoke(() =>
                                                  {
                                                      imageViewModel.IsShowingDetails = false;
                                                      albumViewModel.DeleteImage(imageViewModel.Id, err =>
                                                      {
                                                          if (navigatedAway) { return; }

                                                          if (err == null)
                                                          {
                                                              ShowDoneMessage();
                                                          }
                                                          else
                                                          {
                                                              MessageHelper.ShowMessageBox("Delete Photo", "Unable to delete the photo at this time. Please try again later.");
                                                          }
                                                      });
                                                  });
                                              }
                                          },
                                          null);
            }
        }

        /// <summary>
        /// The add dialog keeps its default buttons. Its result goes to the same
        /// OnCaptionDialogClosed as editing, which acts on whichever slide is selected when the
        /// dialog closes.
        /// </summary>
        private void OnAddCaptionButtonClick(object sender, RoutedEventArgs e)
        {
            var editCaptionDialog = new EditCaptionDialog();
            editCaptionDialog.Title = "Add Caption";
            editCaptionDialog.Closed += OnCaptionDialogClosed;
            ((App)Application.Current).RootFrame.ShowDialog(editCaptionDialog);
        }

        private void OnEditCaptionButtonClick(object sender, RoutedEventArgs e)
        {
            PhotoSlideViewModel photoSlideViewModel = (PhotoSlideViewModel)this.panorama.SelectedItem;

            if (photoSlideViewModel != null)
            {
                var editCaptionDialog = new EditCaptionDialog();
                editCaptionDialog.Title = "Edit Caption";
                editCaptionDialog.Text = photoSlideViewModel.Caption;
                editCaptionDialog.Buttons = EditCaptionButton.Save | EditCaptionButton.Delete | EditCaptionButton.Cancel;
                editCaptionDialog.Closed += OnCaptionDialogClosed;
                ((App)Application.Current).RootFrame.ShowDialog(editCaptionDialog);
            }
        }

        /// <summary>
        /// Save writes the dialog text and Delete writes an empty caption; any other result, such
        /// as Cancel, changes nothing. Both report through one callback that shows the done
        /// animation or an error, unless the page was left.
        /// </summary>
        private void OnCaptionDialogClosed(object sender, EventArgs args)
        {
            var editCaptionDialog = (EditCaptionDialog)sender;

            Action<Exception> callback = (err) =>
            {
                if (navigatedAway) { return; }

                if (err == null)
                {
                    ShowDoneMessage();
                }
                else
                {
                    MessageHelper.ShowMessageBox("Photo Caption", "Unable to update the photo caption at this time. Please try again later.");
                }
            };

            PhotoSlideViewModel photoSlideViewModel = (PhotoSlideViewModel)this.panorama.SelectedItem;
            if (photoSlideViewModel != null)
            {
                switch (editCaptionDialog.DialogResult)
                {
                    case EditCaptionButton.Save:
                        photoSlideViewModel.SetCaption(editCaptionDialog.Text, callback);
                        break;
                    case EditCaptionButton.Delete:
                        photoSlideViewModel.SetCaption(String.Empty, callback);
                        break;
                }
            }
        }

        /// <summary>
        /// Trial users are offered the purchase instead. A MediaSavePictureException gets its own
        /// message about the phone's connection to a computer, and other errors get a generic one.
        /// </summary>
        private void OnSaveToPhoneMenuItemClick(object sender, EventArgs args)
        {
            if (TrialHelper.IsTrial())
            {
                TrialHelper.Buy("Saving the photo to your phone is only available in the paid version. Would you like to buy it?");
                return;
            }

            PhotoSlideViewModel photoSlideViewModel = (PhotoSlideViewModel)this.panorama.SelectedItem;
            if (photoSlideViewModel != null)
            {
                photoSlideViewModel.SaveToPhone(err =>
                {
                    if (navigatedAway) { return; }

                    if (err == null)
                    {
                        ShowDoneMessage();
                    }
                    else if (err is MediaSavePictureException)
                    {
                        MessageHelper.ShowMessageBox("Saving Photo", "Unable to save the photo at this time. If the phone is connected to Zune, disconnect your phone from the computer and try again.");
                    }
                    else
                    {
                        MessageHelper.ShowMessageBox("Saving Photo", "Unable to save the photo at this time. Please try again later.");
                    }
                });
            }
        }

        /// <summary>
        /// Crop mode has no separate flag: it is on exactly while the crop container is visible.
        /// </summary>
        private bool IsCropSelecting
        {
            get { return cropSelectionContainer.Visibility == Visibility.Visible; }
        }

        /// <summary>
        /// Enters crop mode for the selected slide, returning false and changing nothing when there
        /// is no slide or no container yet. The panorama and menu stay disabled, and done and
        /// cancel buttons stay on the bar, until EndCropSelection.
        /// </summary>
        private bool StartCropSelection()
        {            
            PhotoSlideViewModel photoSlideViewModel = (PhotoSlideViewModel)this.panorama.SelectedItem;
            if (photoSlideViewModel == null) { return false; }

            PanoramaItem item = (PanoramaItem)panorama.ItemContainerGenerator.ContainerFromItem(photoSlideViewModel);
            if (item == null) { return false; }

            // scroll back to the top of the image
            ScrollViewer imageScrollViewer = item.FindVisualChild<ScrollViewer>();
            imageScrollViewer.ScrollToVerticalOffset(0);

            // Phone stuff / Navigation
            panorama.IsEnabled = false;
            photoSlideViewModel.IsShowingDetails = false;
            ApplicationBar.IsMenuEnabled = false;

            // Construct menu
            ApplicationBarIconButton btnDone = new ApplicationBarIconButton(new Uri(@"Images/ApplicationBar.Check.png", UriKind.Relative));
            btnDone.Text = "done";
            btnDone.Click += OnSetAsBackgroundDoneButtonClick;
            ApplicationBarIconButton btnCancel = new ApplicationBarIconButton(new Uri(@"Images/ApplicationBar.Cancel.png", UriKind.Relative));
            btnCancel.Text = "cancel";
            btnCancel.Click += OnSetAsBackgroundCancelButtonClick;
            ApplicationBar.Buttons.Add(btnCancel);
            ApplicationBar.Buttons.Add(btnDone);

            SetCropSelectionSize();

            // The selection is held to a 4:3 ratio. This control is the container's only child,
            // which the done handler reads back as its first.
            cropSelectionContainer.Children.Add(new CropSelectionControl { AspectRatio = 4.0 / 3.0 });
            cropSelectionContainer.Visibility = Visibility.Visible;

            return true;
        }

        /// <summary>
        /// Matches the crop area to the selected slide's image grid, whose size
        /// UpdateImageContainer sets.
        /// </summary>
        private void SetCropSelectionSize()
        {
            PhotoSlideViewModel photoSlideViewModel = (PhotoSlideViewModel)this.panorama.SelectedItem;

            if (photoSlideViewModel != null)
            {
                PanoramaItem item = (PanoramaItem)panorama.ItemContainerGenerator.ContainerFromItem(photoSlideViewModel);
                if (item != null)
                {
                    Grid imageGrid = item.FindVisualChild<Grid>("imageGrid");
                    cropSelectionContainer.Width = imageGrid.Width;
                    cropSelectionContainer.Height = imageGrid.Height;
                }
            }
        }

        /// <summary>
        /// Reverses StartCropSelection: removes the crop control and every application bar button,
        /// re-enables the menu and panorama, and restarts the idle timer.
        /// </summary>
        private void EndCropSelection()
        {
            cropSelectionContainer.Children.Clear();
            cropSelectionContainer.Visibility = Visibility.Collapsed;
            ApplicationBar.Buttons.Clear();
            ApplicationBar.IsMenuEnabled = true;
            panorama.IsEnabled = true;
            detailsIdleTimer.Stop();
            detailsIdleTimer.Start();
        }

        private void OnSetAsBackgroundMenuItemClick(object sender, EventArgs args)
        {
            StartCropSelection();
        }

        /// <summary>
        /// The finally block ends crop mode on every path, including the early returns. The
        /// background is applied asynchronously; on success the app's background brush is cleared
        /// and the done animation shown.
        /// </summary>
        private void OnSetAsBackgroundDoneButtonClick(object sender, EventArgs args)
        {
            try
            {
                PhotoSlideViewModel photoSlideViewModel = (PhotoSlideViewModel)this.panorama.SelectedItem;
                if (photoSlideViewModel == null)
                {
                    return;
                }

                CropSelectionControl cropSelection = (CropSelectionControl)cropSelectionContainer.Children.FirstOrDefault();
                if (cropSelection == null)
                {
                    return;
                }

                CropRegion region = cropSelection.GetCropRegion();

                photoSlideViewModel.SetAsBackground(region, e =>
                {
                    if (navigatedAway) { return; }

                    if (e == null)
                    {
                        App.MainViewModel.ClearBackgroundBrush();
                        ShowDoneMessage();
                    }
                    else
                    {
                        MessageHelper.ShowMessageBox("Set as Background", "Unable to retrieve the photo at this time. Please try again later.");
                    }
                });                                
            }
            finally
            {
                EndCropSelection();
            }
        }

        private void OnSetAsBackgroundCancelButtonClick(object sender, EventArgs args)
        {
            EndCropSelection();
        }

        /// <summary>
        /// Each pinch adds its own ScaleTransform to zoomScaleGroup, centered on the touch point
        /// mapped through the earlier pinches' transforms, so successive zooms compose.
        /// </summary>
        private void OnPinchStarted(object sender, PinchStartedGestureEventArgs e)
        {
            Image image = sender as Image;
            e.Handled = true;

            // Central Point in Pinched Area
            Point touch = zoomScaleGroup.Transform(e.GetPosition(image));

            // Scale transformation
            lastScaleTransform = new ScaleTransform
            {
                CenterX = touch.X,
                CenterY = touch.Y
            };

            zoomScaleGroup.Children.Add(lastScaleTransform);

            // Point of origin of the screen during transformation
            origin = zoomTransform.Transform(e.GetPosition(image));

            // The gap between the pinch point and the scroll position is what OnPinchCompleted
            // keeps constant on screen.
            originXScreenOffset = origin.X - zoomScrollViewer.HorizontalOffset;
            originYScreenOffset = origin.Y - zoomScrollViewer.VerticalOffset;
        }

        private void OnPinchDelta(object sender, PinchGestureEventArgs e)
        {
            Image image = (Image)sender;
            e.Handled = true;

            // The live scale is clamped so the total stays within 1 to 5. With accumulatedScale 2,
            // a ratio of 3 would give 6 and is cut to 2.5, and a ratio of 0.4 would give 0.8 and
            // is raised to 0.5.
            lastScaleTransform.ScaleX = lastScaleTransform.ScaleY = e.DistanceRatio;

            double currentScale = accumulatedScale * e.DistanceRatio;
            if (currentScale < 1)
            {
                lastScaleTransform.ScaleX = lastScaleTransform.ScaleY = 1 / accumulatedScale;
            }
            if (currentScale > 5)
            {
                lastScaleTransform.ScaleX = lastScaleTransform.ScaleY = 5 / accumulatedScale;
            }

            // Once zoom passes 1.1, the panorama is swapped for the zoom view showing this image's
            // source at the current scale, and the application bar is hidden.
            if (currentScale > 1.1 && panorama.Visibility == Visibility.Visible)
            {
                ApplicationBar.IsVisible = false;
                panorama.Visibility = Visibility.Collapsed;
                zoomScrollViewer.Visibility = Visibility.Visible;

                zoomTopImage.Source = image.Source;
                zoomCanvasOut.Width = zoomTopImage.Width = image.ActualWidth * currentScale;
                zoomCanvasOut.Height = zoomTopImage.Height = image.ActualHeight * currentScale;
            }
        }

        private void OnPinchCompleted(object sender, PinchGestureEventArgs e)
        {
            e.Handled = true;

            // The finished pinch's clamped scale is folded into the total.
            accumulatedScale *= lastScaleTransform.ScaleX;

            // Resize the Scroll if necessary
            Point translatedOrigin = zoomScaleGroup.Transform(new Point(0, 0));
            // Translating by minus the scaled position of (0,0) keeps the image's top-left corner
            // at the canvas origin. The canvas then takes the scaled image bounds so the scroll
            // viewer can reach all of it.
            zoomTranslate.X = -translatedOrigin.X;
            zoomTranslate.Y = -translatedOrigin.Y;

            Rect baseImageRect = new Rect(0, 0, zoomTopImage.ActualWidth, zoomTopImage.ActualHeight);
            Rect translatedBaseImageRect = zoomScaleGroup.TransformBounds(baseImageRect);

            zoomCanvasOut.Width = translatedBaseImageRect.Width;
            zoomCanvasOut.Height = translatedBaseImageRect.Height;

            // We update it so we have the new scrollbars values
            zoomScrollViewer.UpdateLayout();

            // Recomputed the origin of the page relative to the newly scaled actual Image size
            zoomScrollViewer.ScrollToHorizontalOffset(origin.X * lastScaleTransform.ScaleX - originXScreenOffset);
            // Scaled origin minus its recorded screen offset keeps the pinch point where it was.
            // For example, a point at x 100 shown 40 from the left edge, scaled by 2, gives offset
            // 200 - 40 = 160.
            zoomScrollViewer.ScrollToVerticalOffset(origin.Y * lastScaleTransform.ScaleX - originYScreenOffset);

            // Recover initial size
            if (accumulatedScale <= 1.1)
            {
                // Zooming back to 1.1 or less drops all pinch transforms and restores the panorama
                // and application bar. Clearing the zoom image also stops
                // OnSelectedPhotoPropertyChanged from updating it.
                zoomScaleGroup.Children.Clear();

                zoomTranslate.X = 0;
                zoomTranslate.Y = 0;

                accumulatedScale = 1;

                panorama.Visibility = Visibility.Visible;
                zoomScrollViewer.Visibility = Visibility.Collapsed;
                zoomTopImage.Source = null;
                ApplicationBar.IsVisible = true;
            }
        }

        /// <summary>
        /// Hands the edit page the album data and the selected photo's id through the page-argument
        /// store; nothing happens when no slide is selected.
        /// </summary>
        private void OnEditPhotoMenuItemClick(object sender, EventArgs e)
        {
            PhotoSlideViewModel photoSlideViewModel = (PhotoSlideViewModel)this.panorama.SelectedItem;
            if (photoSlideViewModel != null)
            {
                var photoEditPageArgs = new PhotoEditPage.Arguments
                {
                    AlbumData = arguments.AlbumData,
                    PhotoId = photoSlideViewModel.Id
                };

                PhoneApplicationService.Current.SetPageArgument<PhotoEditPage.Arguments>(photoEditPageArgs);
                this.NavigationService.SafeNavigate(PhotoEditPage.PageUri);
            }
        }
    }
}
