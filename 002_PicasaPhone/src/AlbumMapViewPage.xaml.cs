/*
 * Shows an album's photos as pins on a Bing map next to a strip of thumbnails, and lets the user
 * move, add or remove photo locations and send them back. Navigation arguments carry the user,
 * album, selected photo and last map view. OnNavigatedTo builds the pin layer and thumbnail
 * scheduler, then in deferred dispatcher steps binds the view model, loads images, queues
 * thumbnails and places pins; OnNavigatedFrom saves the selection and view into the same arguments
 * object and tears everything down. Strip selection, pin taps and map taps go through SelectPhoto
 * and SelectPhotoPin, which raise and animate the chosen pin. In edit mode, dragging a pin or
 * dragging a thumbnail out of the strip writes a pending location on the photo: Cancel drops
 * pending values and redraws, and Done submits them one photo at a time.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Phone.Controls.Maps.Core;
using Microsoft.Phone.Shell;
using System.Device.Location;
using CommonLibrary;
using CommonLibrary.ApplicationBar;
using Google.DataAPI.Photo;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PicasaPhone.ViewModels;
using System.Collections.Specialized;
using PicasaPhone.Data;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;

namespace PicasaPhone
{
    public partial class AlbumMapViewPage : PhoneApplicationPage
    {
        /// <summary>
        /// Relative URI that other pages navigate to, paired with a page argument of type Arguments
        /// set on PhoneApplicationService.
        /// </summary>
        public static readonly Uri PageUri = new Uri("/AlbumMapViewPage.xaml", UriKind.Relative);

        #region Arguments

        /// <summary>
        /// Map view saved as two corners, with X holding longitude and Y latitude, as built in
        /// OnNavigatedFrom and read back in PinPhotosOnMap.
        /// </summary>
        public class ArgumentsLocationRect
        {
            public Point NorthWest { get; set; }
            public Point SouthEast { get; set; }
        }

        /// <summary>
        /// Passed in through PhoneApplicationService page arguments. The same instance is written
        /// back on navigating away, so SelectedPhotoId and MapView restore the page state when the
        /// user returns.
        /// </summary>
        public class Arguments
        {
            public string UserId { get; set; }
            public Album AlbumData { get; set; }
            public string SelectedPhotoId { get; set; }
            public ArgumentsLocationRect MapView { get; set; }
        }
        #endregion

        /// <summary>
        /// Key handed to ApplicationIdCredentialsProvider when InitMapControl creates the Map
        /// control.
        /// </summary>
        private const string BingMapsApplicationId = "YOUR_BING_MAPS_KEY";

        // ApplicationBar menu items
        private const string ApplicationBarNamedMenuItem_EditMap = "editMap";
        private const string ApplicationBarNamedMenuItem_AerialViewMap = "aerialViewMap";
        private const string ApplicationBarNamedMenuItem_ResetMap = "resetMap";

        // ApplicationBar menu item texts
        private const string AerialViewMapText_AerialViewOn = "aerial view on";
        /// <summary>
        /// The aerial menu item's text doubles as its state: the click handler switches on it, so
        /// the item's text must equal one of these two values for a click to do anything.
        /// </summary>
        private const string AerialViewMapText_AerialViewOff = "aerial view off";

        /// <summary>
        /// Set in OnNavigatedFrom and checked in each deferred callback, so that work queued before
        /// leaving the page does nothing once the page has gone.
        /// </summary>
        private bool navigatedAway;
        private Arguments arguments;
        /// <summary>
        /// Obtained from App.MainViewModel on navigation and cleared on leaving. Its Images
        /// collection feeds both the strip and the pins.
        /// </summary>
        private AlbumViewModel albumViewModel;

        private Map locationMap;
        /// <summary>
        /// Holds one pin element per located photo, with the photo as the pin's DataContext; the
        /// index helpers find a photo's pin this way. A new layer is created on each navigation.
        /// </summary>
        private MapLayer photoPinsLayer;
        /// <summary>
        /// Created with 8 on each navigation and stopped on leaving. FetchThumbnails queues
        /// unloaded thumbnails on it.
        /// </summary>
        private PhotoLoadScheduler thumbnailLoadScheduler;
        /// <summary>
        /// Storyboard running on the currently highlighted pin. It is stopped before another pin is
        /// highlighted.
        /// </summary>
        private Storyboard selectedPinStoryboard;

        /// <summary>
        /// Centre of the dragged pin in map coordinates when the drag started. It is shifted
        /// whenever auto-panning moves the map, so the edge tests in OnPinGridDragDelta stay in map
        /// space.
        /// </summary>
        private Point pinStartDragPos;

        /// <summary>
        /// pinDragged records whether any delta arrived since the drag started. pinDragging blocks
        /// a second drag from starting and makes the delta and completion handlers ignore gestures
        /// outside a drag.
        /// </summary>
        private bool pinDragged;
        private bool pinDragging;

        /// <summary>
        /// True while ShowUpdateProgress shows progress; OnBackKeyPress then asks before leaving.
        /// </summary>
        private bool updatingPhotos;

        /// <summary>
        /// Read by the strip selection handler. SelectPhoto lowers it only for the duration of its
        /// own selection change and restores true in finally, so user taps on the strip still
        /// centre the map.
        /// </summary>
        private bool centerMapAroundSelection;

        private bool inEditMode;
        /// <summary>
        /// Switching mode reselects the current pin so its storyboard swaps to the edit or normal
        /// variant. It also disables the edit menu item while editing and moves the visual state to
        /// show or hide the confirm controls. Assigning the current value does nothing.
        /// </summary>
        public bool InEditMode
        {
            get { return inEditMode; }
            set
            {
                if (value != inEditMode)
                {
                    inEditMode = value;
                    ApplicationBarMenuItem editMapMenuItem = base.ApplicationBar.FindMenuItem(ApplicationBarNamedMenuItem_EditMap);
                    if (value)
                    {
                        // SelectPhotoPin picks the storyboard from InEditMode, so the field must
                        // already hold the new value before this call.
                        PhotoViewModel selectedPhoto = (PhotoViewModel)photoStripListBox.SelectedItem;
                        if (selectedPhoto != null)
                            SelectPhotoPin(selectedPhoto, false, false);

                        editMapMenuItem.IsEnabled = false;

                        VisualStateManager.GoToState(this, "ConfirmEditVisible", true);
                    }
                    else
                    {
                        PhotoViewModel selectedPhoto = (PhotoViewModel)photoStripListBox.SelectedItem;
                        if (selectedPhoto != null)
                            SelectPhotoPin(selectedPhoto, false, false);

                        editMapMenuItem.IsEnabled = true;

                        VisualStateManager.GoToState(this, "ConfirmEditHidden", true);
                    }
                }
            }
        }
        

        #region phone application override

        /// <summary>
        /// centerMapAroundSelection starts true so that selections made by the user in the strip
        /// centre the map.
        /// </summary>
        public AlbumMapViewPage()
        {
            InitializeComponent();

            centerMapAroundSelection = true;

            Loaded += AlbumMapViewPage_Loaded;
        }

        /// <summary>
        /// Runs once the visual tree exists, which HandleOrientation needs in order to find the
        /// strip's panel and scroll viewer. It may also create the map if OnNavigatedTo's deferred
        /// step has not done so yet.
        /// </summary>
        private void AlbumMapViewPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (navigatedAway)
                return;

            HandleOrientation(Orientation);

            InitMapControl();
        }

        /// <summary>
        /// Creates the map at most once per visit. Both Loaded and the deferred step in
        /// OnNavigatedTo call it, and whichever runs first creates it. It adds photoPinsLayer, so
        /// it must run after OnNavigatedTo has created that layer.
        /// </summary>
        private void InitMapControl()
        {
            if (locationMap != null)
                return;

            locationMap = new Map
            {
                CredentialsProvider = new ApplicationIdCredentialsProvider(BingMapsApplicationId)
            };
            locationMap.LoadingError += OnLocationMapLoadingError;
            mapContentControl.Content = locationMap;

            locationMap.Children.Add(photoPinsLayer);
        }

        /// <summary>
        /// A back press first leaves edit mode and discards pending changes. During an update it
        /// asks for confirmation and stays if the user cancels; otherwise normal back navigation
        /// proceeds.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            if (InEditMode)
            {
                CancelMapEdit();
                e.Cancel = true;
            }
            else if (updatingPhotos && MessageBox.Show("Are you sure you want to go back and dismiss updating the remaining photos?",
                    "Updating Photos", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
            }
            else
            {
                base.OnBackKeyPress(e);
            }
        }

        /// <summary>
        /// Unsubscribes so the error is handled once, shows the error grid, and disables the menu
        /// because every menu action works on the map.
        /// </summary>
        private void OnLocationMapLoadingError(object sender, LoadingErrorEventArgs e)
        {
            locationMap.LoadingError -= OnLocationMapLoadingError;

            MapErrorGrid.Visibility = Visibility.Visible;
            base.ApplicationBar.IsMenuEnabled = false;
        }

        /// <summary>
        /// A fresh layer and scheduler are made on each visit because OnNavigatedFrom discards
        /// them. Work is staged through two BeginInvoke calls: the title shows first, then the
        /// binding, then image loading. Each stage returns early if the page was left in the
        /// meantime.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            navigatedAway = false;

            photoPinsLayer = new MapLayer();
            thumbnailLoadScheduler = new PhotoLoadScheduler(8);

            // Null when the page is reached without arguments; then nothing loads and the edit
            // item stays disabled.
            arguments = PhoneApplicationService.Current.GetPageArgument<Arguments>();
            if (arguments != null)
            {
                AlbumInstantTitle.Text = arguments.AlbumData.Title;

                // Makes sure the main data exists before asking it for the album view model. If
                // none comes back, the page keeps only the instant title.
                if (!App.MainViewModel.IsDataLoaded)
                    App.MainViewModel.LoadData();
                if (albumViewModel == null)
                    albumViewModel = App.MainViewModel.GetUserAlbumViewModel(arguments.UserId, arguments.AlbumData);
                if (albumViewModel != null)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (navigatedAway)
                            return;

                        InitMapControl();

                        AlbumInstantTitle.Visibility = Visibility.Collapsed;
                        DataContext = albumViewModel;

                        Dispatcher.BeginInvoke(() =>
                        {
                            if (navigatedAway)
                                return;

                            albumViewModel.LoadImages(() =>
                            {
                                if (navigatedAway)
                                    return;

                                // Thumbnails are queued before pins are placed. The null selection
                                // clears any stale selection; then the saved SelectedPhotoId, if
                                // present, is selected without centring so that a restored MapView
                                // is kept.
                                FetchThumbnails(0, albumViewModel.Images);
                                PinPhotosOnMap();

                                SelectPhoto(null, false);
                                if (!string.IsNullOrEmpty(arguments.SelectedPhotoId))
                                {
                                    // FirstOrDefault yields null when the id is no longer in the
                                    // album, which leaves nothing selected.
                                    PhotoViewModel selectedPhoto = albumViewModel.Images.FirstOrDefault(p => p.Id == arguments.SelectedPhotoId);
                                    SelectPhoto(selectedPhoto, false);
                                }

                                // Subscribed only after the first full pass, so later additions
                                // get their thumbnails through OnImagesCollectionChanged. The
                                // handler is removed in OnNavigatedFrom.
                                albumViewModel.Images.CollectionChanged += OnImagesCollectionChanged;
                            });
                        });
                    });
                }
            }

            ApplicationBarMenuItem editMapMenuItem = base.ApplicationBar.FindMenuItem(ApplicationBarNamedMenuItem_EditMap);
            // Editing locations is offered only for the "default" user id; without arguments the
            // item stays disabled.
            editMapMenuItem.IsEnabled = arguments != null && arguments.UserId == "default";

            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Records the selected photo and the current map bounds into the arguments object, which
        /// is the stored page argument. It then unhooks and drops the map, layer, scheduler and
        /// view model. All of this happens only when arguments exist.
        /// </summary>
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            navigatedAway = true;

            if (arguments != null)
            {
                PhotoViewModel selectedPhoto = (PhotoViewModel)photoStripListBox.SelectedItem;
                arguments.SelectedPhotoId = selectedPhoto == null ? null : selectedPhoto.Id;
                if (albumViewModel != null)
                {
                    albumViewModel.Images.CollectionChanged -= OnImagesCollectionChanged;
                }

                if (thumbnailLoadScheduler != null)
                {
                    thumbnailLoadScheduler.Stop();
                    thumbnailLoadScheduler = null;
                }

                if (photoPinsLayer != null)
                {
                    // Clearing DataContext detaches each pin from its photo before the layer is
                    // emptied and dropped.
                    foreach (FrameworkElement pin in photoPinsLayer.Children)
                    {
                        pin.DataContext = null;
                    }
                    photoPinsLayer.Children.Clear();
                    photoPinsLayer = null;
                }

                if (locationMap != null)
                {
                    if (locationMap.Mode.BoundingRectangle != null)
                    {
                        // Bounds are saved as (longitude, latitude) points; PinPhotosOnMap
                        // rebuilds a LocationRect from them on return.
                        LocationRect rect = locationMap.Mode.BoundingRectangle;
                        arguments.MapView = new ArgumentsLocationRect
                        {
                            NorthWest = new Point(rect.West, rect.North),
                            SouthEast = new Point(rect.East, rect.South),
                        };
                    }

                    locationMap.Children.Clear();
                    locationMap.LoadingError -= OnLocationMapLoadingError;
                    locationMap.Mode = new NullMode();
                    locationMap = null;
                }
                mapContentControl.Content = null;
                
                albumViewModel = null;
                selectedPinStoryboard = null;

                arguments = null;

                GC.Collect();
            }

            base.OnNavigatedFrom(e);
        }
        #endregion

        #region photo map pin management
        /// <summary>
        /// Rebuilds all pins from stored locations only. It first clears each PendingGeoLocaiton,
        /// so any unsaved edit is lost, then adds a bottom-left anchored pin for each photo with a
        /// stored point. Finally it fits all photos if no view was saved, or restores the saved
        /// rectangle.
        /// </summary>
        private void PinPhotosOnMap()
        {
            photoPinsLayer.Children.Clear();

            foreach (PhotoViewModel photo in albumViewModel.Images)
            {
                photo.PendingGeoLocaiton = null;

                if (photo.HasGeoLocation)
                {
                    if (photo.GeoLocaiton.HasValue)
                    {
                        Point geoLocation = photo.GeoLocaiton.Value;
                        UIElement photoPin = GetPhotoPin(photo);
                        // Points keep longitude in X and latitude in Y, while GeoCoordinate takes
                        // latitude first.
                        var location = new GeoCoordinate(geoLocation.Y, geoLocation.X);
                        photoPinsLayer.AddChild(photoPin, location, PositionOrigin.BottomLeft);
                    }
                }
            }

            // MapView is set only after an earlier visit saved it, so the first visit fits all
            // photos and a return restores the old view.
            if (arguments.MapView == null)
            {
                MapSetViewAllPhotos();
            }
            else
            {
                var view = arguments.MapView;
                {
                    // LocationRect takes north, west, south, east. For example, a saved NorthWest
                    // of (10, 50) and SouthEast of (12, 48) give north 50, west 10, south 48 and
                    // east 12.
                    var rect = new LocationRect(view.NorthWest.Y, view.NorthWest.X, view.SouthEast.Y, view.SouthEast.X);
                    locationMap.Mode.SetView(rect, usePanAndZoomAnimation: true);
                }
            }
        }

        /// <summary>
        /// Each call builds a new element from the PhotoPinTemplate resource with the photo as
        /// DataContext. The same template serves both map pins and the floating pin dragged out of
        /// the strip.
        /// </summary>
        private UIElement GetPhotoPin(PhotoViewModel photo)
        {
            var template = (DataTemplate)Resources["PhotoPinTemplate"];
            var photoContainer = (FrameworkElement)template.LoadContent();
            photoContainer.DataContext = photo;
            return photoContainer;
        }
        #endregion

        #region thumbnail load schedule management
        /// <summary>
        /// Add and Replace carry new items in NewItems, so only those items get thumbnails queued.
        /// </summary>
        private void OnImagesCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // don't do anything when items removed or moved
            if (args.Action == NotifyCollectionChangedAction.Add || args.Action == NotifyCollectionChangedAction.Replace)
            {
                FetchThumbnails(args.NewStartingIndex, args.NewItems.Cast<PhotoViewModel>());
            }
        }

        /// <summary>
        /// Queues every thumbnail that is not yet loaded, passing 0 as the second argument. Once
        /// the scheduler has been stopped and cleared on leaving, nothing is queued.
        /// </summary>
        private void FetchThumbnails(int startingIndex, IEnumerable<PhotoViewModel> imageViewModels)
        {
            foreach (PhotoViewModel imageViewModel in imageViewModels)
            {
                if (!imageViewModel.Thumbnail.IsSourceLoaded())
                {
                    if (thumbnailLoadScheduler != null)
                        thumbnailLoadScheduler.QueueJob(imageViewModel.Thumbnail, 0);
                }
                ++startingIndex;
            }
        }
        #endregion

        #region layout orientation managemnt

        protected override void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            HandleOrientation(e.Orientation);

            base.OnOrientationChanged(e);
        }

        /// <summary>
        /// Portrait places the strip as a horizontal row below the map (row 1, height 115).
        /// Landscape places it as a vertical column on the right (column 1, width 115). The method
        /// returns without changes if the strip's templated parts do not exist yet, which is why
        /// Loaded calls it again.
        /// </summary>
        private void HandleOrientation(PageOrientation orientation)
        {
            VirtualizingStackPanel stripPanel = photoStripListBox.FindVisualChild<VirtualizingStackPanel>();
            if (stripPanel == null)
                return;
            ScrollViewer stripPanelScroller = photoStripListBox.FindVisualChild<ScrollViewer>();
            if (stripPanelScroller == null)
                return;

            switch (orientation)
            {
                case PageOrientation.LandscapeLeft:
                case PageOrientation.LandscapeRight:
                case PageOrientation.Landscape:
                    {
                        stripPanel.Orientation = System.Windows.Controls.Orientation.Vertical;
                        Grid.SetRow(photoStripListBox, 0);
                        Grid.SetColumn(photoStripListBox, 1);
                        stripPanelScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                        stripPanelScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;

                        photoStripHeight.Height = new GridLength(0d);
                        photoStripWidth.Width = new GridLength(115d);
                    }
                    break;
                default:
                    {
                        stripPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
                        Grid.SetRow(photoStripListBox, 1);
                        Grid.SetColumn(photoStripListBox, 0);
                        stripPanelScroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                        stripPanelScroller.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;

                        photoStripHeight.Height = new GridLength(115d);
                        photoStripWidth.Width = new GridLength(0d);
                    }
                    break;
            }
        }
        #endregion

        #region user interaction handlers
        /// <summary>
        /// Any change stops the old highlight. A non-null new item is highlighted with animation,
        /// and the map is centred on it unless SelectPhoto has turned centring off for this change.
        /// </summary>
        private void OnPhotoStripListBoxSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            if (selectedPinStoryboard != null)
            {
                selectedPinStoryboard.Stop();
                selectedPinStoryboard = null;
            }

            if (photoStripListBox.SelectedItem != null)
            {
                PhotoViewModel selectedPhoto = (PhotoViewModel)photoStripListBox.SelectedItem;
                SelectPhotoPin(selectedPhoto, centerMapAroundSelection, true);
            }
        }

        /// <summary>
        /// Setting SelectedItem raises the selection handler inside this try, so the centerMap
        /// value reaches that handler. The finally block resets the flag so later user taps centre
        /// again. Passing null clears the selection.
        /// </summary>
        private void SelectPhoto(PhotoViewModel photo, bool centerMap)
        {
            centerMapAroundSelection = centerMap;
            try
            {
                photoStripListBox.SelectedItem = photo;
                if (photo != null)
                {
                    ScrollViewer photoStripScrollViewer = photoStripListBox.FindVisualChild<ScrollViewer>();
                    if (photoStripScrollViewer.HorizontalScrollBarVisibility == ScrollBarVisibility.Visible)
                    {
                        // The scroll target is the selected index minus half the viewport, clamped
                        // at 0, with offsets treated as item counts. For example, index 10 with a
                        // viewport of 4 scrolls to 8.
                        int half = (int)(photoStripScrollViewer.ViewportWidth / 2);
                        photoStripScrollViewer.ScrollToHorizontalOffset(Math.Max(0, photoStripListBox.SelectedIndex - half));
                    }
                    else
                    {
                        int half = (int)(photoStripScrollViewer.ViewportHeight / 2);
                        photoStripScrollViewer.ScrollToVerticalOffset(Math.Max(0, photoStripListBox.SelectedIndex - half));
                    }
                }
            }
            finally
            {
                centerMapAroundSelection = true;
            }
        }

        /// <summary>
        /// Uses the photo's current coordinate, pending or stored; without one, nothing happens.
        /// Centring keeps the zoom at 15 or closer. The pin is then raised and its edit or normal
        /// storyboard started; without animate it jumps straight to the final frame.
        /// </summary>
        private void SelectPhotoPin(PhotoViewModel photo, bool centerMap, bool animate)
        {
            if (selectedPinStoryboard != null)
            {
                selectedPinStoryboard.Stop();
                selectedPinStoryboard = null;
            }

            GeoCoordinate geoCoord = GetPhotoCoordinate(photo);
            if (geoCoord != null)
            {
                if (centerMap)
                {
                    // For example, a current zoom of 12 becomes 15, while a zoom of 17 stays 17.
                    var zoomLevel = Math.Max(locationMap.Mode.ZoomLevel, 15);
                    locationMap.SetView(geoCoord, zoomLevel);
                }

                int pinIndex = MapLayerIndexOfPhotoVm(photo);
                if (pinIndex >= 0)
                {
                    // Move the selected pin at the toplevel
                    FrameworkElement pinContainer = (FrameworkElement)photoPinsLayer.Children[pinIndex];
                    // MapLayer draws later children over earlier ones, so moving the pin to the
                    // end puts it on top.
                    photoPinsLayer.Children.RemoveAt(pinIndex);
                    photoPinsLayer.Children.Add(pinContainer);

                    selectedPinStoryboard = InEditMode ?
                        (Storyboard)pinContainer.Resources["SelectedStoryboardEditMode"] :
                        (Storyboard)pinContainer.Resources["SelectedStoryboard"];
                    selectedPinStoryboard.Begin();
                    if (!animate)
                        selectedPinStoryboard.SkipToFill();
                }
            }
        }

        private void OnApplicationBarRestMapMenuItemClick(object sender, EventArgs e)
        {
            MapSetViewAllPhotos();
        }

        /// <summary>
        /// Computes the bounding box of every photo's current coordinate, starting from inverted
        /// extremes so the first photo sets all four edges. Padding is 10% of the larger span,
        /// added on every side and clamped to valid latitude and longitude. For example, longitudes
        /// 10 to 12 and latitudes 48 to 49 give spans 2 and 1, padding 0.2, and a rectangle of
        /// north 49.2, west 9.8, south 47.8, east 12.2.
        /// </summary>
        private void MapSetViewAllPhotos()
        {
            // do manual lat long bounding rectangle calculation
            Point northWest = new Point(double.MaxValue, double.MinValue),
                    southEast = new Point(double.MinValue, double.MaxValue);
            foreach (PhotoViewModel photo in albumViewModel.Images)
            {
                GeoCoordinate photoCoord = GetPhotoCoordinate(photo);
                if (photoCoord != null)
                {
                    if (photoCoord.Longitude < northWest.X)
                        northWest.X = photoCoord.Longitude;
                    if (photoCoord.Latitude > northWest.Y)
                        northWest.Y = photoCoord.Latitude;
                    if (photoCoord.Longitude > southEast.X)
                        southEast.X = photoCoord.Longitude;
                    if (photoCoord.Latitude < southEast.Y)
                        southEast.Y = photoCoord.Latitude;
                }
            }
            if (photoPinsLayer.Children.Count > 0)
            {
                double degreesPadding = 0; //degrees
                double longitudeDist = southEast.X - northWest.X;
                // The 0.01 degree floor stops a single photo, or photos at one spot, from giving a
                // zero-size view. One photo gives spans of 0.01 and padding of 0.001.
                if (longitudeDist < 0.01)
                    longitudeDist = 0.01;
                double latitudeDist = northWest.Y - southEast.Y;
                if (latitudeDist < 0.01)
                    latitudeDist = 0.01;
                if (longitudeDist > latitudeDist)
                {
                    degreesPadding = longitudeDist * 0.1; //add 10% padding
                }
                else
                {
                    degreesPadding = latitudeDist * 0.1; //add 10% padding
                }
                LocationRect rect = new LocationRect(Math.Min(90,northWest.Y + degreesPadding), Math.Max(-180, northWest.X - degreesPadding), Math.Max(-90, southEast.Y - degreesPadding), Math.Min(180, southEast.X + degreesPadding));
                locationMap.Mode.SetView(rect, usePanAndZoomAnimation: true);
            }
        }

        /// <summary>
        /// Switches between aerial and road mode based on the item's current text, then flips the
        /// text to offer the opposite choice.
        /// </summary>
        private void OnApplicationBarAerialViewMenuItemClick(object sender, EventArgs e)
        {
            ApplicationBarMenuItem aerialViewMenuItem = base.ApplicationBar.FindMenuItem(ApplicationBarNamedMenuItem_AerialViewMap);
            switch (aerialViewMenuItem.Text)
            {
                case AerialViewMapText_AerialViewOn:
                    {
                        locationMap.Mode = new AerialMode(true);
                        aerialViewMenuItem.Text = AerialViewMapText_AerialViewOff;
                    }
                    break;
                case AerialViewMapText_AerialViewOff:
                    {
                        locationMap.Mode = new RoadMode();
                        aerialViewMenuItem.Text = AerialViewMapText_AerialViewOn;
                    }
                    break;
            }
        }

        private void OnApplicationBarEditMapMenuItemClick(object sender, EventArgs e)
        {
            InEditMode = true;
        }

        private void OnEditMapCancelButtonClick(object sender, RoutedEventArgs e)
        {
            CancelMapEdit();
        }

        /// <summary>
        /// Discards every pending location. Pins are rebuilt only if something was pending; then
        /// edit mode ends, which reselects the current pin.
        /// </summary>
        private void CancelMapEdit()
        {
            if (!InEditMode)
                return;

            bool refresh = false;

            foreach (PhotoViewModel photo in albumViewModel.Images)
            {
                Point? pendingGeoLocation = photo.PendingGeoLocaiton;
                if (pendingGeoLocation.HasValue)
                {
                    refresh = true;
                    photo.PendingGeoLocaiton = null;
                }
            }

            if (refresh)
                PinPhotosOnMap();

            InEditMode = false;
        }

        // Start: Update pin management and callbacks
        private void ShowUpdateProgress(bool show, string message)
        {
            // updatingPhotos drives the back-key prompt, and the menu stays disabled while the
            // update runs.
            updatingPhotos = show;
            UpdateProgressText.Text = message;
            base.ApplicationBar.IsMenuEnabled = !show;

            if (show)
                VisualStateManager.GoToState(this, "UpdatePhotosStart", true);
            else
                VisualStateManager.GoToState(this, "UpdatePhotosDone", true);
        }

        /// <summary>
        /// Leaves edit mode, then submits each photo with a pending location one at a time. Each
        /// callback either stops with an error message or advances the progress bar and starts the
        /// next photo. "Done..." appears only after the queue empties. Leaving the page stops the
        /// chain at its next step.
        /// </summary>
        private void OnEditMapDoneButtonClick(object sender, RoutedEventArgs args)
        {
            InEditMode = false;

            // Only pending values are sent; photos whose pins were never changed are skipped.
            Queue<PhotoViewModel> photosToUpdate = new Queue<PhotoViewModel>();
            foreach (PhotoViewModel photo in albumViewModel.Images)
            {
                if (photo.PendingGeoLocaiton.HasValue)
                    photosToUpdate.Enqueue(photo);
            }

            if (photosToUpdate.Count > 0)
            {
                ShowUpdateProgress(true, "Updating Photos...");

                UpdateProgress.Value = 0d;
                // The progress bar counts photos, advancing one step per successful submit.
                UpdateProgress.Maximum = photosToUpdate.Count;

                // Declared as null first so the lambda can refer to itself for the next step.
                Action updateDelegate = null;
                updateDelegate = () =>
                {
                    if (navigatedAway)
                        return;

                    if (photosToUpdate.Count > 0)
                    {
                        var photo = photosToUpdate.Dequeue();
                        photo.SubmitPendingGeoLoccation((e) =>
                        {
                            if (navigatedAway)
                                return;

                            // After the first failure the remaining photos are not attempted, and
                            // their pending values stay as they are.
                            if (e != null)
                            {
                                MessageHelper.ShowMessageBox("Map Update", "Unable to update photos at this time. Please try again later.");
                                ShowUpdateProgress(false, "Failed...");
                            }
                            else
                            {
                                UpdateProgress.Value += 1d;
                                updateDelegate();
                            }
                        });
                    }
                    else
                    {
                        ShowUpdateProgress(false, "Done...");
                    }
                };

                updateDelegate();
            }
        }
        // Stop: Update pin management and callbacks

        // Start: Pin grid control management
        // Draggeble photo pin user interaction handling
        private void OnPinGridTap(object sender, GestureEventArgs args)
        {
            // Tapping a pin selects its photo without moving the map. Marking the tap handled
            // keeps it from reaching the map tap handler, which would clear the selection.
            ContentControl pin = (ContentControl)sender;
            var photo = (PhotoViewModel)pin.DataContext;
            if (photo != null)
            {
                SelectPhoto(photo, false);
                args.Handled = true;
            }
        }

        /// <summary>
        /// Runs only in edit mode and only when no other drag is in progress. Map input is disabled
        /// so the gesture moves the pin rather than the map. The start position is the centre of
        /// PinGrid in map coordinates, and the pin is re-added at its coordinate so it sits on top.
        /// </summary>
        private void OnPinGridDragStarted(object sender, DragStartedGestureEventArgs e)
        {
            if (!InEditMode || pinDragging)
            {
                return;
            }
            locationMap.IsEnabled = false;
            pinDragging = true;
            pinDragged = false;

            ContentControl pinContainer = (ContentControl)sender;
            //reset the postition
            CompositeTransform pinContainerCT = (CompositeTransform)pinContainer.RenderTransform;
            // A new drag starts from the pin's laid-out position, with no offset left over from
            // earlier.
            pinContainerCT.TranslateX = pinContainerCT.TranslateY = 0f;
            pinContainer.Opacity = 0.75f;

            Grid pinGrid = pinContainer.FindVisualChild<Grid>("PinGrid");
            var dragStartGT = pinGrid.TransformToVisual(locationMap);
            pinStartDragPos = dragStartGT.Transform(new Point(pinGrid.ActualWidth / 2, pinGrid.ActualHeight / 2));

            var photo = (PhotoViewModel)pinContainer.DataContext;
            GeoCoordinate pointGeoCoordinates = GetPhotoCoordinate(photo);
            if (pointGeoCoordinates != null)
            {
                photoPinsLayer.Children.Remove(pinContainer);
                photoPinsLayer.AddChild(pinContainer, pointGeoCoordinates, PositionOrigin.BottomLeft);
            }

            Storyboard pinShowArrowsSb = (Storyboard)pinContainer.Resources["StartDraggingStoryboard"];
            pinShowArrowsSb.Begin();
        }

        /// <summary>
        /// Adds the finger movement to the pin's transform. When the pin crosses a viewport edge,
        /// the map centre moves by 1/30 of the visible span in that direction; longitude wraps at
        /// ±180 and latitude is clamped at ±90. The transform and start position are then corrected
        /// by the screen shift of the centre before the view moves without animation.
        /// </summary>
        private void OnPinGridDragDelta(object sender, DragDeltaGestureEventArgs e)
        {
            if (!InEditMode || !pinDragging)
                return;
            pinDragged = true;

            ContentControl pinContainer = (ContentControl)sender;
            Grid pinGrid = pinContainer.FindVisualChild<Grid>("PinGrid");

            CompositeTransform pinContainerCT = (CompositeTransform)pinContainer.RenderTransform;

            pinContainerCT.TranslateX += e.HorizontalChange;
            pinContainerCT.TranslateY += e.VerticalChange;

            double pinWidth = pinGrid.ActualWidth;
            double pinHeight = pinGrid.ActualHeight;
            // Each test uses the start centre plus the accumulated offset, plus or minus half the
            // pin size, so panning begins as soon as any edge of the pin leaves the viewport.
            bool outsideRight = pinStartDragPos.X + pinContainerCT.TranslateX + pinWidth / 2 > locationMap.Mode.ViewportSize.Width;
            bool outsideLeft = pinStartDragPos.X + pinContainerCT.TranslateX - pinWidth / 2 < 0;
            bool outsideBottom = pinStartDragPos.Y + pinContainerCT.TranslateY + pinHeight / 2 > locationMap.Mode.ViewportSize.Height;
            bool outsideTop = pinStartDragPos.Y + pinContainerCT.TranslateY - pinHeight / 2 < 0;
            if (outsideRight || outsideLeft || outsideBottom || outsideTop)
            {
                LocationRect rect = locationMap.Mode.BoundingRectangle;

                Point currentCenterViewLocation = locationMap.Mode.LocationToViewportPoint(locationMap.Mode.Center);
                double longitudeDist = Math.Abs(rect.East - rect.West);
                double latitudeDist = Math.Abs(rect.South - rect.North);

                // increment 1/30th from viewpoint
                var newCenterLoc = new GeoCoordinate(locationMap.Mode.Center.Latitude, locationMap.Mode.Center.Longitude);
                if (outsideRight)
                {
                    // For example, a centre longitude of 179 with a span of 60 gives 181, which
                    // wraps to -179.
                    var Long = newCenterLoc.Longitude + longitudeDist / 30;
                    if (Long > 180)
                        Long -= 360;
                    newCenterLoc.Longitude = Long;
                }
                else if (outsideLeft)
                {
                    var Long = newCenterLoc.Longitude - longitudeDist / 30;
                    if (Long < -180)
                        Long += 360;
                    newCenterLoc.Longitude = Long;
                }

                if (outsideBottom)
                {
                    newCenterLoc.Latitude = Math.Max(-90, newCenterLoc.Latitude - latitudeDist / 30);
                }
                else if (outsideTop)
                {
                    newCenterLoc.Latitude = Math.Min(90, newCenterLoc.Latitude + latitudeDist / 30);
                }

                Point newViewLocation = locationMap.Mode.LocationToViewportPoint(newCenterLoc);
                pinContainerCT.TranslateX += newViewLocation.X - currentCenterViewLocation.X;
                pinContainerCT.TranslateY += newViewLocation.Y - currentCenterViewLocation.Y;
                // The start position moves opposite to the added translation, so later edge tests
                // match where the pin now appears after the view shifts.
                pinStartDragPos.X -= (newViewLocation.X - currentCenterViewLocation.X);
                pinStartDragPos.Y -= (newViewLocation.Y - currentCenterViewLocation.Y);

                // move the center point and re-calc geocoordinates
                locationMap.Mode.SetView(newCenterLoc, locationMap.Mode.ZoomLevel, locationMap.Mode.Heading, locationMap.Mode.Pitch, usePanAndZoomAnimation: false);
            }

            e.Handled = true;
        }

        /// <summary>
        /// If no delta arrived, the transform resets and a plain press and release changes nothing.
        /// Otherwise the pin's screen point plus the drag offset is converted back to a coordinate,
        /// and the pin is re-added there on top. The new point is stored as pending, with longitude
        /// in X. Transform, opacity and map input are restored whenever a drag was in progress.
        /// </summary>
        private void OnPinGridGestureCompleted(object sender, GestureEventArgs e)
        {
            if (!InEditMode || !pinDragging)
            {
                return;
            }

            // translate UI element back to original position before updating pin position
            ContentControl pinContainer = (ContentControl)sender;
            CompositeTransform pinContainerCT = (CompositeTransform)pinContainer.RenderTransform;
            if (!pinDragged)
            {
                pinContainerCT.TranslateX = pinContainerCT.TranslateY = 0f;
            }

            // only care if the pin positon / location changed
            if (pinContainerCT.TranslateX != 0d || pinContainerCT.TranslateY != 0d)
            {
                int pinIndex = MapLayerIndexOfContainer(pinContainer);
                if (pinIndex >= 0)
                {
                    var photo = (PhotoViewModel)((FrameworkElement)photoPinsLayer.Children[pinIndex]).DataContext;
                    GeoCoordinate pinGeoCoord = GetPhotoCoordinate(photo);
                    if (pinGeoCoord != null)
                    {
                        // Starts from the photo's current coordinate, pending or stored, so
                        // repeated drags build on each other.
                        Point pinViewLoc = locationMap.Mode.LocationToViewportPoint(pinGeoCoord);
                        pinViewLoc.X += pinContainerCT.TranslateX;
                        pinViewLoc.Y += pinContainerCT.TranslateY;
                        pinGeoCoord = locationMap.Mode.ViewportPointToLocation(pinViewLoc);

                        // Remove the pin and re-add to make sure
                        // its on top and re-position using new cords
                        photoPinsLayer.Children.RemoveAt(pinIndex);
                        photoPinsLayer.AddChild(pinContainer, pinGeoCoord, PositionOrigin.BottomLeft);

                        // triggers update button to become enabled
                        photo.PendingGeoLocaiton = new Point(pinGeoCoord.Longitude, pinGeoCoord.Latitude);
                    }
                }
            }

            // The offset is cleared after the new location is applied, so the pin is drawn at its
            // new anchor without extra translation.
            pinContainerCT.TranslateY = pinContainerCT.TranslateX = 0;
            pinContainer.Opacity = 1.0f;

            locationMap.IsEnabled = true;
            pinDragging = false;

            Storyboard pinEndDraggingSb = (Storyboard)pinContainer.Resources["EndDraggingStoryboard"];
            pinEndDraggingSb.Begin();
        }
        // Stop: Pin grid control management

        // Start: Photo strips control managment
        private void OnStripPhotoDragDelta(object sender, DragDeltaGestureEventArgs e)
        {
            // In edit mode, a drag across the strip's scrolling direction lifts a pin for that
            // photo into OverlayCanvas, and later deltas move that pin. Drags along the scrolling
            // direction create nothing and are left to the strip.
            if (!InEditMode)
                return;

            // The overlay holds at most one floating pin, and its presence marks a strip drag in
            // progress.
            FrameworkElement stripPhoto = OverlayCanvas.Children.FirstOrDefault() as FrameworkElement;
            if (stripPhoto == null)
            {
                System.Windows.Controls.Orientation dragOrientation;
                if (Orientation == PageOrientation.LandscapeLeft ||
                   Orientation == PageOrientation.LandscapeRight ||
                   Orientation == PageOrientation.Landscape)
                {
                    dragOrientation = System.Windows.Controls.Orientation.Vertical; //vertical thumb bar
                }
                else
                {
                    dragOrientation = System.Windows.Controls.Orientation.Horizontal; // horizontal thumb bar
                }

                if (e.Direction != dragOrientation) // cross orientation drag
                {
                    Grid photoStripContainer = (Grid)sender;
                    ListBoxItem photoStripItem = photoStripContainer.FindVisualParent<ListBoxItem>();
                    PhotoViewModel photo = photoStripListBox.ItemContainerGenerator.ItemFromContainer(photoStripItem) as PhotoViewModel;
                    if (photo != null)
                    {
                        // Built from the same template as map pins, so after the drop the same
                        // element can go straight into the layer.
                        stripPhoto = (FrameworkElement)GetPhotoPin(photo);
                        stripPhoto.Opacity = 0.75f;

                        Canvas.SetTop(photoStripContainer, 0);
                        Canvas.SetLeft(photoStripContainer, 0);
                        OverlayCanvas.Children.Clear();
                        OverlayCanvas.Children.Add(stripPhoto);

                        // The floating pin starts at the strip item's position on the page.
                        GeneralTransform gt = photoStripItem.TransformToVisual(this);
                        Point pos = gt.Transform(new Point(0, 0));
                        CompositeTransform stripPhotoCT = (CompositeTransform)stripPhoto.RenderTransform;
                        stripPhotoCT.TranslateX = pos.X;
                        stripPhotoCT.TranslateY = pos.Y;

                        // The strip and the map stay disabled until the gesture completes.
                        photoStripListBox.IsEnabled = false;
                        locationMap.IsEnabled = false;

                        Storyboard pinShowArrowsSb = (Storyboard)stripPhoto.Resources["StartDraggingStoryboard"];
                        pinShowArrowsSb.Begin();
                    }
                }
            }
            else
            {
                CompositeTransform stripPhotoCT = (CompositeTransform)stripPhoto.RenderTransform;
                stripPhotoCT.TranslateX += e.HorizontalChange;
                stripPhotoCT.TranslateY += e.VerticalChange;
            }
        }

        /// <summary>
        /// Drops the floating pin. Any existing pin for the photo is removed, and the drop point is
        /// taken in map coordinates. The same element then becomes the photo's map pin at that
        /// coordinate, and the location is stored as pending.
        /// </summary>
        private void OnStripPhotoGestureCompleted(object sender, GestureEventArgs e)
        {
            if (!InEditMode)
                return;

            FrameworkElement stripPhoto = OverlayCanvas.Children.FirstOrDefault() as FrameworkElement;
            if (stripPhoto != null)
            {
                PhotoViewModel photo = (PhotoViewModel)stripPhoto.DataContext;
                int pinIndex = MapLayerIndexOfPhotoVm(photo);
                if (pinIndex >= 0)
                {
                    photoPinsLayer.Children.RemoveAt(pinIndex);
                }

                CompositeTransform stripPhotoCT = (CompositeTransform)stripPhoto.RenderTransform;
                GeneralTransform gt = OverlayCanvas.TransformToVisual(locationMap);
                // Adding ActualHeight moves from the top-left translation to the bottom-left
                // corner, the point a BottomLeft-anchored pin stands on.
                Point dropPosition = gt.Transform(new Point(stripPhotoCT.TranslateX, stripPhotoCT.TranslateY + stripPhoto.ActualHeight));
                stripPhotoCT.TranslateX = stripPhotoCT.TranslateY = 0d;
                OverlayCanvas.Children.Clear();

                // Converts the drop point on the map viewport into a geographic location.
                GeoCoordinate newPinGeoCoord = locationMap.Mode.ViewportPointToLocation(dropPosition);
                photoPinsLayer.AddChild(stripPhoto, newPinGeoCoord, PositionOrigin.BottomLeft);

                // triggers update button to become enabled
                photo.PendingGeoLocaiton = new Point(newPinGeoCoord.Longitude, newPinGeoCoord.Latitude);

                stripPhoto.Opacity = 1.0f;
                photoStripListBox.IsEnabled = true;
                locationMap.IsEnabled = true;

                Storyboard sb = (Storyboard)stripPhoto.Resources["EndDraggingStoryboard"];
                sb.Begin();
            }
        }
        // Stop: Photo strips control managment

        private void OnMapContentControlTap(object sender, GestureEventArgs args)
        {
            // Tapping the map outside any pin clears the selection; pin taps are marked handled in
            // OnPinGridTap.
            SelectPhoto(null, false);
        }

        /// <summary>
        /// Opens the slide view for the tapped photo, passing the album view model and photo along
        /// with their ids.
        /// </summary>
        private void OnPhotoExpandButtonClick(object sender, RoutedEventArgs args)
        {
            PhotoViewModel photo = (PhotoViewModel)((FrameworkElement)sender).DataContext;
            if (photo != null)
            {
                var albumArguments = new AlbumSlideViewPage.Arguments
                {
                    UserId = arguments.UserId,
                    AlbumData = arguments.AlbumData,
                    PhotoId = photo.Id,
                    Album = albumViewModel,
                    Photo = photo
                };
                Microsoft.Phone.Shell.PhoneApplicationService.Current.SetPageArgument(albumArguments);
                NavigationService.SafeNavigate(AlbumSlideViewPage.PageUri);
            }
        }

        /// <summary>
        /// Removes the photo's pin and marks its location as cleared with Values.NullGeoLocaiton,
        /// which GetPhotoCoordinate treats as no location. The change is sent only when the user
        /// presses Done.
        /// </summary>
        private void OnPhotoRemoveButtonClick(object sender, RoutedEventArgs args)
        {
            PhotoViewModel photo = (PhotoViewModel)((FrameworkElement)sender).DataContext;
            if (photo != null)
            {
                int pinIndex = MapLayerIndexOfPhotoVm(photo);
                if (pinIndex >= 0)
                {
                    photoPinsLayer.Children.RemoveAt(pinIndex);
                }
                photo.PendingGeoLocaiton = Values.NullGeoLocaiton;
            }
        }
        #endregion

        #region internal helpers
        /// <summary>
        /// Returns the coordinate a photo should show. A pending value wins over the stored one,
        /// even when it is the null marker, in which case null is returned. Points keep longitude
        /// in X and latitude in Y.
        /// </summary>
        private GeoCoordinate GetPhotoCoordinate(PhotoViewModel photo)
        {
            GeoCoordinate geoCoord = null;
            Point? point = null;
            //unless the photo does not have a location
            if (photo.PendingGeoLocaiton.HasValue)
            {
                //or the photo location is cleared as marked as null
                if (photo.PendingGeoLocaiton.Value != Values.NullGeoLocaiton)
                {
                    point = photo.PendingGeoLocaiton;
                }
            }
            else
            {
                if (photo.GeoLocaiton.HasValue)
                {
                    if (photo.GeoLocaiton.Value != Values.NullGeoLocaiton)
                    {
                        point = photo.GeoLocaiton;
                    }
                }
            }
            if (point.HasValue)
            {
                Point geoLocation = point.Value;
                geoCoord = new GeoCoordinate(geoLocation.Y, geoLocation.X);
            }
            return geoCoord;
        }

        /// <summary>
        /// Linear scan comparing each pin's DataContext by reference; returns the first match or
        /// -1.
        /// </summary>
        private int MapLayerIndexOfPhotoVm(PhotoViewModel photoVm)
        {
            int index = 0;
            for (; index < photoPinsLayer.Children.Count; ++index)
            {
                var child = (FrameworkElement)photoPinsLayer.Children[index];
                if (child.DataContext == photoVm)
                {
                    break;
                }
            }
            if (index < photoPinsLayer.Children.Count)
            {
                return index;
            }
            // not found
            return -1;
        }

        /// <summary>
        /// Same scan by element identity, for handlers that hold the pin container itself rather
        /// than the photo.
        /// </summary>
        private int MapLayerIndexOfContainer(ContentControl pinContainer)
        {
            int index = 0;
            for (; index < photoPinsLayer.Children.Count; ++index)
            {
                if (photoPinsLayer.Children[index] == pinContainer)
                    break;
            }
            if (index < photoPinsLayer.Children.Count)
                return index;
            // not found
            return -1;
        }
        #endregion

    }
}
