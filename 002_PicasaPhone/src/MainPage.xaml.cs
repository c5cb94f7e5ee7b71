/*
 * Main hub page that binds to the shared App.MainViewModel and queues thumbnail loads for recent
 * photos and news items. NavigateToLogic and NavigateFromLogic form a pair. The first creates the
 * thumbnail scheduler and attaches handlers to the view model and its collections. The second
 * stops the scheduler and detaches the same handlers. The thumbnails are fetched either right away
 * or once DataLoaded fires, and again whenever items are added to either collection. On first load
 * it also records a share request taken from the launch query, which later adds an album selection
 * control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Collections;
using System.Collections.Specialized;

using CommonLibrary;

using PicasaPhone.ViewModels;

namespace PicasaPhone
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// Exists only between NavigateToLogic and NavigateFromLogic. FetchThumbnails uses it
        /// without a null check, so it must only be reached while the page is active.
        /// </summary>
        private PhotoLoadScheduler thumbnailLoadScheduler;
        
        public MainPage()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(MainPage_Loaded);
        }
        
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag lives in application service state, so this block runs once per app session
            // and not on every return to the page.
            if (!PhoneApplicationService.Current.State.ContainsKey("ApplicationStartup"))
            {
                PhoneApplicationService.Current.State["ApplicationStartup"] = true;
                // check for an unhandled exception from the previous closure
                LittleWatson.CheckForPreviousException(
                    "A problem occurred the last time you ran this application. Would you like to send an email to report it?",
                    "Problem Report",
                    "problem.reports@mail.example",
                    "Picasa Metro 1.6 auto-generated problem report");

                IDictionary<string, string> query = NavigationContext.QueryString;
                // A launch with Action=ShareContent and a FileId stores that id.
                // OnMainViewModelDataLoaded reads it to add the album selection control.
                if (query.ContainsKey("Action") && string.Equals("ShareContent", query["Action"]) && query.ContainsKey("FileId"))
                {
                    PhotoUploadSelectAlbumControl.SharePhotoId = query["FileId"];
                }
            }
        }
        
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            NavigateToLogic();
            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            NavigateFromLogic();            
            base.OnNavigatedFrom(e);
        }

        private void NavigateToLogic()
        {
            // A new scheduler is created on each arrival because NavigateFromLogic stops and drops
            // the previous one.
            thumbnailLoadScheduler = new PhotoLoadScheduler(8);

            // Without a pending share id, any album selection control left from an earlier visit
            // is removed.
            if (string.IsNullOrEmpty(PhotoUploadSelectAlbumControl.SharePhotoId) && photoUploadSelectAlbumContainer.Children.Count > 0)
            {
                photoUploadSelectAlbumContainer.Children.Clear();
            }

            SetPanoramaBackground();
            // The handler is attached before LoadData is called, so it is already in place when
            // loading completes.
            App.MainViewModel.DataLoaded += new EventHandler(OnMainViewModelDataLoaded);
            if (!App.MainViewModel.IsDataLoaded)
            {
                App.MainViewModel.LoadData();
            }
            else
            {
                // When data is already loaded no DataLoaded event will come, so syncing and
                // thumbnail fetching happen here directly.
                App.MainViewModel.SyncContent();
                FetchThumbnails(App.MainViewModel.RecentPhotosViewModel.Images.Select(i => i.Thumbnail));
                FetchThumbnails(App.MainViewModel.RecentNewsViewModel.NewsItems.Select(i => i.Thumbnail));
            }

            // These subscriptions on the long-lived view model must be matched by the removals in
            // NavigateFromLogic; otherwise each visit would add another handler.
            App.MainViewModel.RecentPhotosViewModel.Images.CollectionChanged += OnRecentImagesCollectionChanged;
            App.MainViewModel.RecentNewsViewModel.NewsItems.CollectionChanged += OnNewsItemsCollectionChanged;
            DataContext = App.MainViewModel;
        }

        private void SetPanoramaBackground()
        {
            // Falls back to the theme background brush when the view model supplies none. The
            // reference check skips reassigning the same brush object.
            var background = App.MainViewModel.GetBackgroundBrush() ?? (Brush)Resources["PhoneBackgroundBrush"];
            if (!object.ReferenceEquals(background, mainPanorama.Background))
            {
                mainPanorama.Background = background;
            }
        }
        
        private void NavigateFromLogic()
        {
            if (thumbnailLoadScheduler != null)
            {
                thumbnailLoadScheduler.Stop();
                thumbnailLoadScheduler = null;
            }
            
            App.MainViewModel.DataLoaded -= OnMainViewModelDataLoaded;
            App.MainViewModel.RecentPhotosViewModel.Images.CollectionChanged -= OnRecentImagesCollectionChanged;
            App.MainViewModel.RecentNewsViewModel.NewsItems.CollectionChanged -= OnNewsItemsCollectionChanged;
            // Clearing DataContext releases the page's bindings to the shared view model while the
            // page is away.
            DataContext = null;

            GC.Collect();
        }

        private void OnMainViewModelDataLoaded(object sender, EventArgs args)
        {
            SetPanoramaBackground();

            FetchThumbnails(App.MainViewModel.RecentPhotosViewModel.Images.Select(i => i.Thumbnail));
            FetchThumbnails(App.MainViewModel.RecentNewsViewModel.NewsItems.Select(i => i.Thumbnail));

            App.MainViewModel.SyncContent();

            // The selection control is added only once, when a share id is pending and the
            // container is still empty.
            if (!string.IsNullOrEmpty(PhotoUploadSelectAlbumControl.SharePhotoId) && photoUploadSelectAlbumContainer.Children.Count == 0)
            {
                PhotoUploadSelectAlbumControl cntrl = new PhotoUploadSelectAlbumControl();
                photoUploadSelectAlbumContainer.Children.Add(cntrl);
            }
        }
        
        private void OnRecentImagesCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {            
            // Only Add and Replace carry new items whose thumbnails need loading. Removals and
            // resets queue nothing.
            if (args.Action == NotifyCollectionChangedAction.Add ||
                args.Action == NotifyCollectionChangedAction.Replace)
            {
                FetchThumbnails(args.NewItems.Cast<PhotoViewModel>().Select(i => i.Thumbnail));
            }
        }

        private void OnNewsItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (args.Action == NotifyCollectionChangedAction.Add ||
                args.Action == NotifyCollectionChangedAction.Replace)
            {
                FetchThumbnails(args.NewItems.Cast<NewsViewModel>().Select(n => n.Thumbnail));
            }
        }

        internal void FetchThumbnails(IEnumerable<ThumbnailViewModel> thumbnails)
        {
            foreach (var thumbnail in thumbnails)
            {
                // Thumbnails that already have a source are skipped. Every other thumbnail is
                // queued with 0 as the second argument.
                if (!thumbnail.IsSourceLoaded())
                {
                    thumbnailLoadScheduler.QueueJob(thumbnail, 0);
                }
            }
        }

        private void MyAlbumsButton_Click(object sender, RoutedEventArgs e)
        {
            CatalogPage.Arguments args = new CatalogPage.Arguments()
            {
                Title = "my photos",
                UserId = "default",
            };
            
            // The arguments are handed to the target page through application service state, set
            // before navigating.
            PhoneApplicationService.Current.SetPageArgument(args);

            NavigationService.SafeNavigate(CatalogPage.PageUri);
        }

        private void RecentPhotoClick(object sender, RoutedEventArgs args)
        {
            // The clicked element sits inside an item template, so its ContentPresenter parent is
            // looked up and mapped back to the bound item. A non-photo result leaves the page
            // where it is.
            ContentPresenter container = WpfHelpers.FindVisualParent<ContentPresenter>((UIElement)sender);
            PhotoViewModel photo = RecentPhotosItemsControl.ItemContainerGenerator.ItemFromContainer(container) as PhotoViewModel;

            if (photo != null)
            {
                AlbumSlideViewPage.Arguments navArgs = new AlbumSlideViewPage.Arguments()
                {
                    UserId = "default",
                    AlbumData = AlbumRecentViewModel.RecentAlbumData,
                    PhotoId = photo.Id,
                };

                PhoneApplicationService.Current.SetPageArgument(navArgs);
                NavigationService.SafeNavigate(AlbumSlideViewPage.PageUri);
            }
        }

        private void RecentNewsClick(object sender, RoutedEventArgs args)
        {
            ContentPresenter container = WpfHelpers.FindVisualParent<ContentPresenter>((UIElement)sender);
            NewsViewModel item = RecentNewsItemsControl.ItemContainerGenerator.ItemFromContainer(container) as NewsViewModel;

            if (item != null)
            {
                AlbumSlideViewPage.Arguments navArgs = new AlbumSlideViewPage.Arguments()
                {
                    UserId = "default",
                    AlbumData = new PicasaPhone.Data.Album() { Id = item.AlbumId },
                    PhotoId = item.PhotoId,
                };

                PhoneApplicationService.Current.SetPageArgument(navArgs);
                NavigationService.SafeNavigate(AlbumSlideViewPage.PageUri);
            }
        }

        private void SignoutButton_Click(object sender, RoutedEventArgs args)
        {
            // The handlers are detached from the current view model before it is replaced.
            // NavigateToLogic then attaches them to the new one and rebinds the page.
            NavigateFromLogic();
            
            App.MainViewModel.Logout();
            App.GenerateNewMainViewModel();
            
            NavigateToLogic();

            App.MainViewModel.ClearBackgroundBrush();
            // Set after NavigateToLogic so that the background applied by SetPanoramaBackground is
            // cleared again.
            mainPanorama.Background = null;
        }
        
        private void FriendsAlbumsButton_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.SafeNavigate(FriendsPage.PageUri);
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.SafeNavigate(AboutPage.PageUri);
        }

        private void UploadStatusButton_Click(object sender, RoutedEventArgs e)
        {
            this.NavigationService.SafeNavigate(PhotoUploadStatusPage.PageUri);
        }
   }
}
