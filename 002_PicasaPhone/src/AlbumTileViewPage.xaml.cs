/*
 * Shows one album's photos as tiles and runs its actions, reading its Arguments from the
 * application state on each arrival. On arrival it also consumes results left by pages it opened:
 * properties from the album properties page become one Edit call, and pictures picked from the
 * phone are queued on the shared upload scheduler, which is then started. Loading is deferred
 * through the dispatcher, and each deferred or service callback checks navigatedAway so that work
 * finishing after the user has left does not touch the page. Thumbnails are queued on a scheduler
 * the page creates on arrival and stops on leaving, both for photos already loaded and for photos
 * added later.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using CommonLibrary;
using CommonLibrary.ApplicationBar;
using PicasaPhone.Data;
using PicasaPhone.ViewModels;

namespace PicasaPhone
{
    /// <summary>
    /// The album screen: its photos as tiles, and the album's actions. Uploading, editing and
    /// deleting are offered only for the signed-in user's own albums (user id "default").
    /// </summary>
    public partial class AlbumTileViewPage : PhoneApplicationPage
    {
        public static readonly Uri PageUri = new Uri("/AlbumTileViewPage.xaml", UriKind.Relative);

        /// <summary>
        /// Kept in the application state under its type name: it is read on each arrival and
        /// written back on leaving.
        /// </summary>
        public class Arguments
        {
            public string UserId { get; set; }
            public Album AlbumData { get; set; }
        }

        // ApplicationBar menu items
        private const string ApplicationBarNamedMenuItem_EditAlbum = "editAlbum";
        private const string ApplicationBarNamedMenuItem_DeleteAlbum = "deleteAlbum";
        private const string ApplicationBarNamedMenuItem_ShareAlbum = "shareAlbum";

        /// <summary>
        /// Set on leaving and cleared on arrival; every deferred callback returns early while it is
        /// set.
        /// </summary>
        private bool navigatedAway;
        /// <summary>
        /// DataContext is cleared and the album's memory footprint removed only when the page is
        /// left by the back key; going forward to a child page keeps both for the return.
        /// </summary>
        private bool backButtonPressed;
        private Arguments arguments;
        /// <summary>
        /// Kept across arrivals on the same page instance; it is fetched from MainViewModel only
        /// while it is still null.
        /// </summary>
        private AlbumViewModel albumViewModel;
        /// <summary>
        /// Recreated with argument 8 on each arrival, then stopped and set to null on leaving;
        /// FetchThumbnails queues nothing while it is null.
        /// </summary>
        private PhotoLoadScheduler thumbnailLoadScheduler;

        public AlbumTileViewPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            this.navigatedAway = false;
            this.backButtonPressed = false;
            this.thumbnailLoadScheduler = new PhotoLoadScheduler(8);

            // Null when no page left Arguments; then nothing loads, and the own-album actions
            // below are disabled.
            this.arguments = PhoneApplicationService.Current.GetPageArgument<Arguments>();
            if (this.arguments != null)
            {
                // The main view model's data must be loaded before the album's view model is
                // looked up from it.
                if (!App.MainViewModel.IsDataLoaded)
                {
                    App.MainViewModel.LoadData();
                }

                if (this.albumViewModel == null)
                {
                    this.albumViewModel = App.MainViewModel.GetUserAlbumViewModel(this.arguments.UserId, this.arguments.AlbumData);
                }

                if (this.albumViewModel != null)
                {
                    // Back from the album properties page with done: the edit is sent once.
                    if (PhoneApplicationService.Current.ContainsPageArgument<AlbumPropertiesPage.Arguments>())
                    {
                        AlbumPropertiesPage.Arguments properties = PhoneApplicationService.Current.RemovePageArgument<AlbumPropertiesPage.Arguments>();
                        this.albumViewModel.Edit(properties.Title, properties.Date, properties.Description, properties.AccessType);
                    }

                    // Back from the phone's pictures with done: the picked pictures are queued once.
                    MediaBrowserSelectedPhotos selectedPhotos = MediaBrowserPage.GetSelectedPhotos();
                    if (selectedPhotos != null)
                    {
                        MediaBrowserPage.ResetSelectedPhotos();
                        PhotoUploadScheduler uploadScheduler = App.MainViewModel.PhotoUploadScheduler;
                        foreach (string path in selectedPhotos.Paths)
                        {
                            // Each picked path becomes one upload into this album by its Id; Start
                            // runs only after all of them are queued.
                            uploadScheduler.QueueUpload(this.albumViewModel.Id, path);
                        }
                        uploadScheduler.Start();
                    }

                    // Deferred to a later dispatcher turn, so navigation finishes before the
                    // DataContext is set and images load; if the user has left by then, nothing
                    // happens.
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        if (navigatedAway)
                        {
                            return;
                        }

                        this.DataContext = this.albumViewModel;
                        // The callback runs once the images are available; SyncImages is called
                        // after the handler is attached, so any photos added to Images from then
                        // on reach FetchThumbnails through OnImagesCollectionChanged.
                        this.albumViewModel.LoadImages(() =>
                        {
                            if (navigatedAway)
                            {
                                return;
                            }

                            // Queued before subscribing, so photos already present are not queued twice.
                            this.FetchThumbnails(this.albumViewModel.Images);
                            this.albumViewModel.Images.CollectionChanged += OnImagesCollectionChanged;
                            this.albumViewModel.SyncImages(null);
                        });
                    });
                }
            }

            // Also computed when arguments are null; ownAlbum is then false, and the first button
            // and all three menu items are disabled.
            bool ownAlbum = this.arguments != null && this.arguments.UserId == "default";
            ((ApplicationBarIconButton)this.ApplicationBar.Buttons[0]).IsEnabled = ownAlbum;
            this.ApplicationBar.FindMenuItem(ApplicationBarNamedMenuItem_EditAlbum).IsEnabled = ownAlbum;
            this.ApplicationBar.FindMenuItem(ApplicationBarNamedMenuItem_DeleteAlbum).IsEnabled = ownAlbum;
            this.ApplicationBar.FindMenuItem(ApplicationBarNamedMenuItem_ShareAlbum).IsEnabled = ownAlbum;

            base.OnNavigatedTo(e);
        }

        /// <summary>
        /// Any departure stops thumbnail loading and unsubscribes from Images, so the page neither
        /// loads thumbnails nor reacts to collection changes while it is away; the next arrival
        /// creates a new scheduler and subscribes again after the images load.
        /// </summary>
        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            this.navigatedAway = true;

            if (this.thumbnailLoadScheduler != null)
            {
                this.thumbnailLoadScheduler.Stop();
                this.thumbnailLoadScheduler = null;
            }

            if (this.albumViewModel != null)
            {
                this.albumViewModel.Images.CollectionChanged -= OnImagesCollectionChanged;
            }

            // The next OnNavigatedTo of this page reads them back from here.
            if (this.arguments != null)
            {
                // Save the state of this page.
                PhoneApplicationService.Current.SetPageArgument(this.arguments);
            }

            if (this.backButtonPressed)
            {
                this.DataContext = null;
                if (this.albumViewModel != null)
                {
                    this.albumViewModel.RemoveMemoryFootprint();
                }
            }

            base.OnNavigatedFrom(e);
        }

        /// <summary>
        /// Only records the flag for OnNavigatedFrom; the navigation itself is left to the base
        /// class.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            this.backButtonPressed = true;
            base.OnBackKeyPress(e);
        }

        private void OnImagesCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Add and Replace carry the new photos in NewItems; Remove, Move and Reset queue
            // nothing.
            if (args.Action == NotifyCollectionChangedAction.Add || args.Action == NotifyCollectionChangedAction.Replace)
            {
                this.FetchThumbnails(args.NewItems.Cast<PhotoViewModel>());
            }
        }

        private void FetchThumbnails(IEnumerable<PhotoViewModel> photos)
        {
            foreach (PhotoViewModel photo in photos)
            {
                // Skips thumbnails already loaded, and queues nothing once the scheduler has been
                // stopped and set to null on leaving.
                if (!photo.Thumbnail.IsSourceLoaded() && this.thumbnailLoadScheduler != null)
                {
                    this.thumbnailLoadScheduler.QueueJob(photo.Thumbnail, 0);
                }
            }
        }

        // Open the tapped photo in the slide view.
        public void OnPhotoClick(object sender, RoutedEventArgs e)
        {
            // The tapped element's DataContext is the photo; a tap on anything else is ignored.
            PhotoViewModel photo = ((FrameworkElement)sender).DataContext as PhotoViewModel;
            if (photo != null)
            {
                // Passes the live album and photo view models together with the album data and the
                // photo id.
                AlbumSlideViewPage.Arguments args = new AlbumSlideViewPage.Arguments
                {
                    UserId = this.arguments.UserId,
                    AlbumData = this.arguments.AlbumData,
                    PhotoId = photo.Id,
                    Album = this.albumViewModel,
                    Photo = photo
                };
                PhoneApplicationService.Current.SetPageArgument(args);
                NavigationService.SafeNavigate(AlbumSlideViewPage.PageUri);
            }
        }

        public void OnUploadButtonClick(object sender, EventArgs e)
        {
            // Trial users get the buy prompt instead of the picture picker.
            if (TrialHelper.IsTrial())
            {
                TrialHelper.Buy("Uploading photos is only available in the paid version. Would you like to buy it?");
                return;
            }

            // On done, the picker leaves the selection for OnNavigatedTo, which queues the
            // uploads.
            NavigationService.SafeNavigate(MediaBrowserPage.PageUri);
        }

        public void OnMapButtonClick(object sender, EventArgs e)
        {
            AlbumMapViewPage.Arguments args = new AlbumMapViewPage.Arguments
            {
                UserId = this.arguments.UserId,
                AlbumData = this.arguments.AlbumData
            };
            PhoneApplicationService.Current.SetPageArgument(args);
            NavigationService.SafeNavigate(AlbumMapViewPage.PageUri);
        }

        // The properties page asks trial users to buy before done; on done its arguments are
        // left for OnNavigatedTo.
        public void OnEditAlbumMenuItemClick(object sender, EventArgs e)
        {
            // The current values are passed so that the properties page starts from them.
            AlbumPropertiesPage.Arguments args = new AlbumPropertiesPage.Arguments()
            {
                IsAddAlbum = false,
                Title = this.albumViewModel.Title,
                Description = this.albumViewModel.Description,
                Date = this.albumViewModel.Date,
                AccessType = this.albumViewModel.AccessType
            };
            PhoneApplicationService.Current.SetPageArgument(args);
            NavigationService.SafeNavigate(AlbumPropertiesPage.PageUri);
        }

        // The catalog page deletes the album when it finds the command on return.
        public void OnDeleteAlbumMenuItemClick(object sender, EventArgs e)
        {
            PhoneApplicationService.Current.SetPageArgument(new CatalogPage.DeleteAlbumCommandArguments { AlbumId = this.albumViewModel.Id });
            NavigationService.GoBack();
        }

        public void OnShareAlbumMenuItemClick(object sender, EventArgs e)
        {
            // The callback may run after the user has left, so it returns early in that case; on
            // success it opens a mail draft with the album title as subject and the nickname and
            // link in the body, otherwise it shows a message.
            this.albumViewModel.GetSharingInfo((nickname, link, err) =>
            {
                if (navigatedAway)
                {
                    return;
                }

                if (err == null)
                {
                    EmailComposeTask emailComposeTask = new EmailComposeTask
                    {
                        Subject = this.albumViewModel.Title,
                        Body = string.Format("{0} shared an album with you: {1}", nickname, link)
                    };
                    emailComposeTask.Show();
                }
                else
                {
                    MessageHelper.ShowMessageBox("Share Album", "Unable to share the album at this time. Please try again later.");
                }
            });
        }
    }
}
