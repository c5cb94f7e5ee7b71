/*
 * Shows one user's albums from a CatalogViewModel that App.MainViewModel looks up by the UserId in
 * this page's arguments. Cover thumbnails are queued on a PhotoLoadScheduler and reordered toward
 * the visible rows when scrolling stops. Album loading runs on a deferred Dispatcher.BeginInvoke.
 * Each later callback checks navigatedAway so it does nothing once the page has been left. After
 * albums load, a pending add or delete argument left by another page is removed and applied.
 * Otherwise the catalog is synced, either at once when no thumbnail was queued or after the
 * scheduler reports Completed. Leaving the page stops the scheduler, unhooks handlers and saves
 * the arguments, and leaving by the back key also releases the view model's memory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PicasaPhone.ViewModels;
using System.Windows.Navigation;
using CommonLibrary;
using System.Windows.Threading;
using Microsoft.Phone;
using Google.DataAPI.Photo.Atom;


namespace PicasaPhone
{
    public partial class CatalogPage : PhoneApplicationPage
    {
        /// <summary>
        /// Other pages store a CatalogPage.Arguments and then navigate to this URI.
        /// </summary>
        public static readonly Uri PageUri = new Uri("/CatalogPage.xaml", UriKind.Relative);

        /// <summary>
        /// Set in OnNavigatedFrom and cleared in OnNavigatedTo; every deferred or asynchronous
        /// callback checks it before touching the page.
        /// </summary>
        private bool navigatedAway;
        /// <summary>
        /// Set in OnBackKeyPress, which runs before OnNavigatedFrom, so the latter can tell a
        /// backward exit from forward navigation.
        /// </summary>
        private bool backButtonPressed;
        /// <summary>
        /// A new scheduler is created on each visit and set to null on leaving; every handler that
        /// uses it checks for null first.
        /// </summary>
        private PhotoLoadScheduler thumbnailLoadScheduler;
        private Arguments arguments;
        private CatalogViewModel catalogViewModel;

        public CatalogPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            this.navigatedAway = false;
            this.backButtonPressed = false;

            // A fresh scheduler is needed each visit because OnNavigatedFrom stopped and dropped
            // the previous one.
            this.thumbnailLoadScheduler = new PhotoLoadScheduler(8);

            // Paired with the unsubscribe in OnNavigatedFrom, so repeated visits never stack
            // handlers.
            AlbumsItemsControl.ScrollingStateChanged += new EventHandler<ScrollingStateChangedEventArgs>(AlbumsItemsControl_ScrollingStateChanged);

            // Restore the state of this page.
            this.arguments = PhoneApplicationService.Current.GetPageArgument<Arguments>();

            if (this.arguments != null)
            {
                this.PageTitle.Text = arguments.Title;

                // The main view model must hold its data before a user catalog can be taken from
                // it.
                if (!App.MainViewModel.IsDataLoaded)
                {
                    App.MainViewModel.LoadData();
                }

                // Kept across visits to the same page instance, so returning reuses the
                // already-built catalog.
                if (this.catalogViewModel == null)
                {
                    this.catalogViewModel = App.MainViewModel.GetUserCatalogViewModel(arguments.UserId);
                }

                // This is queued on the dispatcher rather than run inline, so the user may already
                // have left when it runs; hence the early return.
                this.Dispatcher.BeginInvoke(() =>
                     {
                         if (navigatedAway)
                         {
                             return;
                         }

                         this.DataContext = this.catalogViewModel;

                         this.catalogViewModel.LoadAlbums(() =>
                             {
                                 if (navigatedAway)
                                 {
                                     return;
                                 }

                                 // Records whether any cover was queued; this decides below
                                 // whether syncing waits for the scheduler.
                                 bool fetchedThumbnails = this.FetchThumbnails(this.catalogViewModel.Albums);

                                 // Hooked only after the initial fetch, so later additions such as
                                 // a newly created album get their covers queued here.
                                 this.catalogViewModel.Albums.CollectionChanged += OnAlbumsCollectionChanged;

                                 // Pending arguments are removed as they are read, so each add or
                                 // delete is applied once even if the page is visited again.
                                 if (PhoneApplicationService.Current.ContainsPageArgument<AlbumPropertiesPage.Arguments>())
                                 {
                                     AlbumPropertiesPage.Arguments addAlbumProperties = PhoneApplicationService.Current.RemovePageArgument<AlbumPropertiesPage.Arguments>();
                                     AddAlbum(addAlbumProperties);
                                 }
                                 else if (PhoneApplicationService.Current.ContainsPageArgument<DeleteAlbumCommandArguments>())
                                 {
                                     DeleteAlbumCommandArguments deleteCmd = PhoneApplicationService.Current.RemovePageArgument<DeleteAlbumCommandArguments>();
                                     DeleteAlbum(deleteCmd);
                                 }
                                 else
                                 {
                                     if (!fetchedThumbnails)
                                     {
                                         // Optimization for getting new state quicker.
                                         this.catalogViewModel.SyncAlbums();
                                     }
                                     else
                                     {
                                         // With thumbnails queued, syncing waits until the
                                         // scheduler reports Completed.
                                         this.thumbnailLoadScheduler.Completed += OnThumbnailLoadSchedulerCompleted;
                                     }
                                 }
                             });
                     });
            }

            // Don't show add button until after login.
            this.ApplicationBar.IsVisible = this.arguments != null && this.arguments.UserId == "default";

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Any callback still pending from OnNavigatedTo or AddAlbum now returns without
            // acting.
            this.navigatedAway = true;

            AlbumsItemsControl.ScrollingStateChanged -= AlbumsItemsControl_ScrollingStateChanged;

            if (this.thumbnailLoadScheduler != null)
            {
                this.thumbnailLoadScheduler.Completed -= OnThumbnailLoadSchedulerCompleted;
                this.thumbnailLoadScheduler.Stop();
                this.thumbnailLoadScheduler = null;
            }

            if (this.arguments != null)
            {
                if (catalogViewModel != null)
                {
                    // The view model can outlive this visit, so the handler must be detached or
                    // later visits would receive duplicate notifications.
                    this.catalogViewModel.Albums.CollectionChanged -= OnAlbumsCollectionChanged;
                }
                // Save the state of this page.
                PhoneApplicationService.Current.SetPageArgument(this.arguments);
            }

            // Only a back-key exit clears DataContext and releases the view model's memory;
            // forward navigation keeps both for the return.
            if (this.backButtonPressed)
            {
                this.DataContext = null;
                if (this.catalogViewModel != null)
                {
                    this.catalogViewModel.RemoveMemoryFootprint();
                }
            }

            base.OnNavigatedFrom(e);
        }

        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            // Only records the exit; OnNavigatedFrom uses this flag to release memory.
            this.backButtonPressed = true;
            base.OnBackKeyPress(e);
        }

        private void OnThumbnailLoadSchedulerCompleted(object sender, EventArgs args)
        {
            // The scheduler may already be null if the page was left; the handler unsubscribes
            // itself, so the sync runs at most once per visit.
            if (this.thumbnailLoadScheduler != null)
            {
                this.thumbnailLoadScheduler.Completed -= OnThumbnailLoadSchedulerCompleted;

                if (this.catalogViewModel != null)
                {
                    this.catalogViewModel.SyncAlbums();
                }
            }
        }

        private void AlbumsItemsControl_ScrollingStateChanged(object sender, ScrollingStateChangedEventArgs e)
        {
            // Runs only when scrolling stops (NewValue false), not on every scroll step.
            if (!e.NewValue)
            {
                // Order remaining jobs according to those visible on screen.
                ScrollViewer s = AlbumsItemsControl.ScrollViewer;
                // Offset and viewport height are used as item counts; for example, offset 4.7 and
                // height 6.2 give items 4 through 10.
                int firstVisibleItemIndex = (int)s.VerticalOffset;
                int lastVisibleItemIndex = firstVisibleItemIndex + (int)s.ViewportHeight;

                if (this.thumbnailLoadScheduler != null)
                {
                    this.thumbnailLoadScheduler.OrderJobsIntoView(firstVisibleItemIndex, lastVisibleItemIndex);
                }
            }
        }

        private void OnAlbumsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Only Add and Replace carry new items to fetch; Remove, Move and Reset are ignored.
            if (args.Action == NotifyCollectionChangedAction.Replace || args.Action == NotifyCollectionChangedAction.Add)
            {
                this.FetchThumbnails(args.NewItems.Cast<AlbumViewModel>());
            }
        }

        /// <summary>
        /// Queues every cover whose source is not loaded and returns whether it queued any; with no
        /// scheduler it queues nothing and returns false.
        /// </summary>
        private bool FetchThumbnails(IEnumerable<AlbumViewModel> albumViewModels)
        {
            bool startedFetch = false;
            foreach (AlbumViewModel albumViewModel in albumViewModels)
            {
                if (!albumViewModel.CoverThumbnail.IsSourceLoaded() && this.thumbnailLoadScheduler != null)
                {
                    thumbnailLoadScheduler.QueueJob(albumViewModel.CoverThumbnail, 0);
                    startedFetch = true;
                }
            }
            return startedFetch;
        }

        // Open the album on grid tap.
        private void OnThumbnailGridManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (e.TotalManipulation.Translation.X != 0 || e.TotalManipulation.Translation.Y != 0)
            {
                // The manipulation must have started on a different UI element
                // and was handed off to this grid when the mouse was released.
                return;
            }

            FrameworkElement contentPanel = (FrameworkElement)sender;
            // The tapped grid sits inside an item container; walking up to the ContentPresenter
            // lets the generator map it back to its AlbumViewModel.
            ContentPresenter contentPresenter = WpfHelpers.FindVisualParent<ContentPresenter>(contentPanel);
            AlbumViewModel albumViewModel = AlbumsItemsControl.ItemContainerGenerator.ItemFromContainer(contentPresenter) as AlbumViewModel;
            if (albumViewModel != null)
            {
                // Navigate to the album view.
                AlbumTileViewPage.Arguments args = new AlbumTileViewPage.Arguments
                {
                    UserId = albumViewModel.UserId,
                    AlbumData = albumViewModel.AlbumData
                };
                // The argument must be stored before navigating, because the target page reads it
                // on arrival.
                PhoneApplicationService.Current.SetPageArgument(args);
                NavigationService.SafeNavigate(AlbumTileViewPage.PageUri);

                // Marked handled only when an album was found; taps outside any album still
                // propagate.
                e.Handled = true;
            }
        }

        #region Page arguments
        /// <summary>
        /// Saved to page storage in OnNavigatedFrom and read back in OnNavigatedTo, so the page can
        /// be restored.
        /// </summary>
        public class Arguments
        {
            public String Title { get; set; }
            public String UserId { get; set; }
        }
        #endregion

        #region Add/delete album
        private void AddAlbumAppbarButton_Click(object sender, EventArgs e)
        {
            // Title stays null, so the properties page opens with Done disabled until a title is
            // typed.
            AlbumPropertiesPage.Arguments addAlbumProperties = new AlbumPropertiesPage.Arguments()
            {
                IsAddAlbum = true,
                Date = DateTime.Today,
                AccessType = AccessType.Private
            };
            PhoneApplicationService.Current.SetPageArgument(addAlbumProperties);
            NavigationService.SafeNavigate(AlbumPropertiesPage.PageUri);
        }

        /// <summary>
        /// Consumed after albums load in OnNavigatedTo; AlbumId is matched against the loaded
        /// albums.
        /// </summary>
        public class DeleteAlbumCommandArguments
        {
            public String AlbumId { get; set; }
        }

        private void AddAlbum(AlbumPropertiesPage.Arguments addAlbumProperties)
        {
            // The callback receives the new album; it may arrive after the user has left, hence
            // the check.
            this.catalogViewModel.AddAlbum(addAlbumProperties.Title, addAlbumProperties.Date, addAlbumProperties.Description, addAlbumProperties.AccessType, (album) =>
            {
                if (navigatedAway)
                {
                    return;
                }

                // Force layout so scrolling position is updated properly.
                AlbumsItemsControl.UpdateLayout();

                // Scrolling is deferred to a later dispatcher pass and checks navigatedAway again,
                // since the page may be left in between.
                this.Dispatcher.BeginInvoke(() =>
                {
                    if (navigatedAway)
                    {
                        return;
                    }

                    AlbumsItemsControl.ScrollIntoView(album);
                });
            });
        }

        private void DeleteAlbum(DeleteAlbumCommandArguments deleteCmd)
        {
            // When no loaded album has that id, nothing is deleted.
            AlbumViewModel deleteAlbumViewModel = this.catalogViewModel.Albums.FirstOrDefault(a => a.Id == deleteCmd.AlbumId);
            if (deleteAlbumViewModel != null)
            {
                this.catalogViewModel.DeleteAlbum(deleteAlbumViewModel);
            }
        }
        #endregion
    }
}
