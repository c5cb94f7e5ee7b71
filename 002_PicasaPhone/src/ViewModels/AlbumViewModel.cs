/*
 * View model for a single album. It copies display fields from the album data, fills its photo
 * list from the album cache or the remote photo service, and sends album edits, photo uploads,
 * existence checks and sharing-link requests. Each remote call creates a fresh listing object,
 * attaches a completion handler and then starts the request. The handler hops to the UI thread
 * through the root visual's dispatcher before touching bound state. Successful edits and uploads
 * update AlbumData, Images or PhotosCatalog and ask the owning catalog to resync.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Google.DataAPI.Photo;
using Google.DataAPI.Photo.Atom;
using PicasaPhone.Data;
using PicasaPhone.Storage;

namespace PicasaPhone.ViewModels
{
    public class AlbumViewModel : AlbumViewModelBase
    {
        string title;
        DateTime date;
        string description;
        AccessType accessType;
        bool isHidden;

        #region Construction

        /// <summary>
        /// With no album, InitFromData is skipped and the properties keep their defaults; Id reads
        /// AlbumData and so needs an album first.
        /// </summary>
        public AlbumViewModel()
            : this(null, null, null)
        { }

        /// <summary>
        /// The internal constructor exists to make easy to test <see cref="AlbumViewModel"/> behaviors.
        /// </summary>
        /// <param name="catalog"></param>
        /// <param name="userId"></param>
        /// <param name="album"></param>
        internal AlbumViewModel(ICatalog catalog, string userId, Album album) :
            base(catalog, userId, album)
        {
            if (album != null) this.InitFromData();
        }

        /// <summary>
        /// Copies the album data into the bound properties, and each setter raises PropertyChanged
        /// only on an actual change. It is called again after a successful edit to refresh the
        /// view.
        /// </summary>
        private void InitFromData()
        {
            this.Title = AlbumData.Title;
            // Shown in local time; Edit converts the edited date back with ToUniversalTime before
            // sending it.
            this.Date = AlbumData.Timestamp.ToLocalTime();
            this.Description = AlbumData.Description;
            this.AccessType = AlbumData.Access;

            this.CoverThumbnail = new ThumbnailViewModel(UserId, AlbumData.Id, AlbumData.Thumbnail);
            // The caption is set after Title is assigned, so it reflects the current title.
            this.CoverThumbnail.Caption = this.Title;
        }

        #endregion

        public string Title
        {
            get { return title; }
            private set
            {
                if (title != value)
                {
                    title = value;
                    this.OnPropertyChanged("Title");
                }
            }
        }

        public DateTime Date
        {
            get { return date; }
            private set
            {
                if (date != value)
                {
                    date = value;
                    this.OnPropertyChanged("Date");
                }
            }
        }

        public string Description
        {
            get { return description; }
            private set
            {
                if (description != value)
                {
                    description = value;
                    this.OnPropertyChanged("Description");
                }
            }
        }

        public AccessType AccessType
        {
            get { return accessType; }
            private set
            {
                if (accessType != value)
                {
                    accessType = value;
                    this.OnPropertyChanged("AccessType");
                }
            }
        }

        public bool IsHidden
        {
            get { return isHidden; }
            // Unlike the other properties, IsHidden can be set from outside and is not taken from
            // the album data.
            set
            {
                if (isHidden != value)
                {
                    isHidden = value;
                    this.OnPropertyChanged("IsHidden");
                }
            }
        }

        /// <summary>
        /// Ignores albumId and returns this album's own title.
        /// </summary>
        internal override string GetTitle(string albumId)
        {
            return this.Title;
        }

        /// <summary>
        /// Cache path: when skipCache is false and the cache has photos for this user and album,
        /// completed runs synchronously with fromCache true. Otherwise the photos are fetched
        /// remotely, and completed later runs on the UI thread with fromCache false.
        /// </summary>
        protected override void GetImages(bool skipCache, string userId, Action<Exception, PhotosCatalog, bool> completed)
        {
            PhotosCatalog photosCatalog;
            if (!skipCache && AlbumsCacheManager.Instance.TryGetPhotos(userId, this.Id, out photosCatalog))
            {
                if (completed != null)
                    completed(null, photosCatalog, true);
            }
            else
            {
                photosCatalog = new PhotosCatalog();

                AlbumListing albumListing = new AlbumListing(LoginSession);

                // Captured before the request so the completion handler can marshal its work back
                // to the UI thread.
                Dispatcher dispatcher =
                    Application.Current.RootVisual.Dispatcher;
                albumListing.RefreshCompleted += new EventHandler<OperationCompletedEventArgs>((sender, args) =>
                {
                    dispatcher.BeginInvoke(() =>
                    {
                        foreach (var photoEntry in albumListing.Photos)
                        {
                            var photoMetadata = Data.Photo.FromGooglePhoto(photoEntry);

                            photosCatalog.Photos.Add(photoMetadata);
                        }
                        // Any error from the request is passed through together with the catalog
                        // built so far.
                        if (completed != null)
                            completed(args.Error, photosCatalog, false); // This implementation never caches.
                    });
                });

                albumListing.Refresh(UserId, Id);
            }
        }

        #region Edit

        /// <summary>
        /// Sends new album values, with the date converted to UTC, and shows progress until the
        /// reply. On success the first returned album entry replaces AlbumData, the bound
        /// properties are refreshed and the catalog is told to resync; if no entry comes back,
        /// nothing changes. On failure a message box is shown, and no callback is offered to the
        /// caller.
        /// </summary>
        internal void Edit(string title, DateTime date, string description, AccessType accessType)
        {
            Dispatcher dispatcher =
                Application.Current.RootVisual.Dispatcher;

            CatalogListing albums = new CatalogListing(LoginSession);
            albums.EditAlbumCompleted += new EventHandler<OperationCompletedEventArgs>((sender, args) =>
            {
                dispatcher.BeginInvoke(() =>
                {
                    IsProgressActive = false;

                    if (args.Succeeded)
                    {
                        var atomAlbumEntry = albums.Albums.FirstOrDefault();
                        if (atomAlbumEntry != null)
                        {
                            var newAlbumData = Data.Album.FromGooglePhotoAlbum(atomAlbumEntry);
                            AlbumData = newAlbumData;
                            this.InitFromData();

                            Catalog.ForceResync();
                        }
                    }
                    else
                    {
                        MessageHelper.ShowMessageBox("Album Edit",
                            "Unable to edit the album at this time. Please try again later.");
                    }
                });
            });

            IsProgressActive = true;
            albums.EditAlbum(this.Id, title, date.ToUniversalTime(), description, accessType);
        }

        #endregion

        #region Upload

        /// <summary>
        /// Uploads a stream to this album and reports the new photo id, or the error, through
        /// completed on the UI thread. The photo is added to Images and to the persisted
        /// PhotosCatalog only when a PhotosCatalog exists and holds no photo with that id yet, so
        /// the same id never appears twice.
        /// </summary>
        internal void AddPhoto(string fileName, Stream stream, Action<Exception, string> completed)
        {
            // Get the dispatcher to access the UI thread.
            Dispatcher dispatcher =
                Application.Current.RootVisual.Dispatcher;

            AlbumListing albumListing = new AlbumListing(LoginSession);
            albumListing.AddPhotoCompleted += new EventHandler<OperationCompletedEventArgs>((sender, args) =>
            {
                dispatcher.BeginInvoke(() =>
                {
                    if (args.Succeeded)
                    {
                        // photoId stays null if the service returned no entry, and completed then
                        // gets a null id with no error.
                        string photoId = null;

                        AtomPhotoEntry photoEntry = albumListing.Photos.FirstOrDefault();
                        if (photoEntry != null)
                        {
                            photoId = photoEntry.Id;
                            if (this.PhotosCatalog != null)
                            {
                                var photo = this.PhotosCatalog.Photos.FirstOrDefault(i => i.Id == photoId);
                                if (photo == null)
                                {
                                    var photoMetadata = Data.Photo.FromGooglePhoto(photoEntry);

                                    PhotoViewModel photoViewModel = 
                                        new PhotoViewModel(this.LoginSession, this, photoMetadata);
                                    this.Images.Add(photoViewModel);

                                    // Renumbering runs after the add, so the new photo gets its
                                    // position and every count includes it.
                                    UpdateImagesIndexInfo();

                                    this.PhotosCatalog.Photos.Add(photoMetadata);
                                    this.PersistPhotosCatalog();
                                }
                            }
                        }

                        // The catalog resync runs on every success, even when the local list was
                        // not changed.
                        this.Catalog.ForceResync();

                        if (completed != null)
                            completed(null, photoId);
                    }
                    else
                    {
                        if (completed != null)
                            completed(args.Error, null);

                    }
                });
            });

            // Rewinding lets a stream the caller already read be uploaded from its first byte; the
            // stream must be seekable.
            stream.Seek(0, SeekOrigin.Begin);
            albumListing.AddPhoto(this.Id, fileName, stream);
        }

        #endregion

        #region File Upload

        /// <summary>
        /// Asks the service for a photo in this album by file name and reports true when at least
        /// one entry comes back. On failure it reports false together with the error, so callers
        /// must check the exception before trusting false.
        /// </summary>
        internal void QueryExist(string fileName, Action<bool, Exception> completed)
        {
            // Get the dispatcher to access the UI thread.
            Dispatcher dispatcher =
                Application.Current.RootVisual.Dispatcher;

            AlbumListing albumListing = new AlbumListing(LoginSession);
            albumListing.GetPhotoCompleted += new EventHandler<OperationCompletedEventArgs>((sender, args) =>
            {
                dispatcher.BeginInvoke(() =>
                {
                    if (args.Succeeded)
                    {
                        bool exist = albumListing.Photos.Count > 0;

                        if (completed != null)
                            completed(exist, null);
                    }
                    else
                    {
                        if (completed != null)
                            completed(false, args.Error);
                    }
                });
            });

            albumListing.GetPhoto(this.Id, fileName, 0, EntryFields.None);
        }

        #endregion

        #region Get Sharing Info

        /// <summary>
        /// Fetches this album again to read its alternate URL, which is returned as the sharing
        /// link together with the album nickname. Progress is shown for the request's duration.
        /// </summary>
        public void GetSharingInfo(Action<string, Uri, Exception> completed)
        {
            // Get the dispatcher to access the UI thread.
            Dispatcher dispatcher =
                Application.Current.RootVisual.Dispatcher;

            CatalogListing albums = new CatalogListing(LoginSession);
            albums.GetAlbumCompleted += new EventHandler<OperationCompletedEventArgs>((sender, args) =>
            {
                dispatcher.BeginInvoke(() =>
                {
                    IsProgressActive = false;
                    if (args.Succeeded)
                    {
                        var album = albums.Albums.FirstOrDefault();

                        if (album != null)
                        {
                            var sharingLink = album.AlternateUrl;
                            Uri uri = null;

                            // A missing, empty or non-absolute link falls through to the generic
                            // exception below; for example, a relative path like "/a/b" fails
                            // TryCreate with UriKind.Absolute.
                            if (!string.IsNullOrEmpty(sharingLink))
                            {
                                if (Uri.TryCreate(sharingLink, UriKind.Absolute, out uri))
                                {

                                    if (completed != null)
                                        completed(album.Nickname, uri, null);
                                    // Returning here skips the generic failure callback below.
                                    return;
                                }
                            }
                        }

                        // Reached when the reply succeeded but held no album or no usable link;
                        // the exception carries no message.
                        if (completed != null)
                            completed(null, null, new Exception());
                    }
                    else
                    {
                        if (completed != null)
                            completed(null, null, args.Error);
                    }
                });
            });

            IsProgressActive = true;
            albums.GetAlbum(Id);
        }

        #endregion
    }
}
