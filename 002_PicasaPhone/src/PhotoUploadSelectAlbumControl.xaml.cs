/*
 * Lets the user pick one of the default catalog's albums as the upload target for a shared photo,
 * or create a new album first. On load it binds the catalog view model, syncs albums and asks the
 * hosting MainPage to fetch cover thumbnails, and it keeps doing so for albums added or replaced
 * later. Creating an album goes through AlbumPropertiesPage: the button stores a page argument and
 * navigates away, and the next load consumes that argument, adds the album and selects it.
 * Uploading queues the shared photo id for the selected album, starts the scheduler and moves to
 * the status page.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;
using CommonLibrary;
using PicasaPhone.ViewModels;
using Google.DataAPI.Photo.Atom;

namespace PicasaPhone
{
    public partial class PhotoUploadSelectAlbumControl : UserControl
    {
        /// <summary>
        /// Photo id that is to be uploaded. Used when sharing from MediaBrowserPage
        /// </summary>
        public static string SharePhotoId
        {
            get
            {
                object photoId;
                // Returns null when no id is stored, since TryGetValue leaves the out value null.
                PhoneApplicationService.Current.State.TryGetValue("SharePhotoId", out photoId);
                return (string)photoId;
            }
            set
            {
                // Null or empty removes the key rather than storing an empty id.
                if (string.IsNullOrEmpty(value))
                {
                    PhoneApplicationService.Current.State.Remove("SharePhotoId");
                }
                else
                {
                    PhoneApplicationService.Current.State["SharePhotoId"] = value;
                }
            }
        }
        /// <summary>
        /// Set on unload; the asynchronous album callbacks check it so they don't touch the list
        /// box after the control has left the tree.
        /// </summary>
        private bool unloaded;
        private MainPage mainPage;
        private CatalogViewModel catalogViewModel;
        /// <summary>
        /// Constructs the control
        /// </summary>
        public PhotoUploadSelectAlbumControl()
        {
            InitializeComponent();
            this.Loaded += PhotoUploadSelectAlbumControl_Loaded;
            this.Unloaded += PhotoUploadSelectAlbumControl_Unloaded;
        }
        /// <summary>
        /// Fetch albums and add new album if was created
        /// </summary>
        private void PhotoUploadSelectAlbumControl_Loaded(object sender, RoutedEventArgs args)
        {
            if (DesignerProperties.IsInDesignTool) return;
            this.unloaded = false;
            // The control works only inside a MainPage, whose thumbnail fetching and navigation
            // service it uses; any other host is rejected.
            this.mainPage = this.FindVisualParent<MainPage>();
            if (this.mainPage == null)
            {
                throw new InvalidOperationException();
            }
            catalogViewModel = App.MainViewModel.GetUserCatalogViewModel("default");
            // Subscribed on every load and removed on unload, so repeated loads don't stack
            // handlers.
            catalogViewModel.Albums.CollectionChanged += OnAlbumsCollectionChanged;
            this.DataContext = catalogViewModel; // Set before to assure ListBox will use AlwaysSuspend, fixes UpdateLayout
            catalogViewModel.SyncAlbums();
            this.mainPage.FetchThumbnails(catalogViewModel.Albums.Select(a => a.CoverThumbnail));
            // Add new album
            if (PhoneApplicationService.Current.ContainsPageArgument<AlbumPropertiesPage.Arguments>())
            {
                // Removing the argument consumes it, so coming back to this control later does not
                // create the same album twice.
                AlbumPropertiesPage.Arguments addAlbumProperties = PhoneApplicationService.Current.RemovePageArgument<AlbumPropertiesPage.Arguments>();
                this.AddAlbum(addAlbumProperties);
            }
        }
        /// <summary>
        /// Unsubscribe from listening for album changes
        /// </summary>
        private void PhotoUploadSelectAlbumControl_Unloaded(object sender, RoutedEventArgs args)
        {
            this.unloaded = true;
            this.catalogViewModel.Albums.CollectionChanged -= OnAlbumsCollectionChanged;
        }
        private void OnAlbumsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            // Only additions and replacements bring albums whose covers have not been requested
            // yet; removals need nothing.
            if (args.Action == NotifyCollectionChangedAction.Add ||
                args.Action == NotifyCollectionChangedAction.Replace)
            {
                mainPage.FetchThumbnails(args.NewItems.Cast<AlbumViewModel>().Select(a => a.CoverThumbnail));
            }
        }
        /// <summary>
        /// Add new album
        /// </summary>
        private void AddAlbum(AlbumPropertiesPage.Arguments addAlbumProperties)
        {
            catalogViewModel.AddAlbum(
                addAlbumProperties.Title,
                addAlbumProperties.Date,
                addAlbumProperties.Description,
                addAlbumProperties.AccessType,
                album =>
                {
                    if (unloaded) return;
                    // Select album after it was added and there was a layout added
                    albumListBox.UpdateLayout();
                    // The selection is set one dispatcher turn later, and the unloaded flag is
                    // checked again because the control may unload in between.
                    Dispatcher.BeginInvoke(
                        () =>
                        {
                            if (unloaded) return;
                            albumListBox.SelectedItem = album;
                        });
                });
        }
        /// <summary>
        /// Handle selecting albums
        /// </summary>
        private void AlbumListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.uploadButton.IsEnabled = (albumListBox.SelectedIndex >= 0); // Only enable upload button if a viable selection has been made
        }
        /// <summary>
        /// Create new album
        /// </summary>
        private void CreateNewAlbumButton_Click(object sender, RoutedEventArgs args)
        {
            // New albums default to today's date and private access; the Loaded handler reads this
            // argument back when the control returns.
            AlbumPropertiesPage.Arguments addAlbumProperties = new AlbumPropertiesPage.Arguments() { IsAddAlbum = true, Date = DateTime.Today, AccessType = AccessType.Private };
            PhoneApplicationService.Current.SetPageArgument(addAlbumProperties);
            this.mainPage.NavigationService.SafeNavigate(AlbumPropertiesPage.PageUri);
        }
        /// <summary>
        /// Start uploading the photo
        /// </summary>
        private void uploadButton_Click(object sender, RoutedEventArgs e)
        {
            if (TrialHelper.IsTrial())
            {
                TrialHelper.Buy("Uploading photos is only available in the paid version. Would you like to buy it?");
                return;
            }

            // Nothing happens without a selection.
            AlbumViewModel targetAlbum = (AlbumViewModel)albumListBox.SelectedItem;
            if (targetAlbum == null)
            {
                return;
            }
            // SharePhotoId is cleared only after queueing so the id reaches the scheduler;
            // clearing it afterwards means a later upload does not pick up the same photo.
            App.MainViewModel.PhotoUploadScheduler.QueueUploadToken(targetAlbum.Id, SharePhotoId);
            App.MainViewModel.PhotoUploadScheduler.Start();
            SharePhotoId = null;
            this.mainPage.NavigationService.SafeNavigate(PhotoUploadStatusPage.PageUri);
        }
    }
}
