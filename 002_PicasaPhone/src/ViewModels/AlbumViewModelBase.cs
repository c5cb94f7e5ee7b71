/*
 * Shared base for album view models. It keeps the album data, the cached photo metadata catalog
 * and an observable list of photo view models, and leaves fetching the photos to the subclass's
 * GetImages. LoadImages fills the list once and accepts cached photos, while SyncImages fetches
 * fresh data and merges it into the existing list so unchanged photos keep their loaded bitmaps.
 * IsImagesLoaded and IsSynched decide whether those calls do any work. DeleteImage removes a photo
 * remotely before updating the list, catalog and cache.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Google.DataAPI;
using Google.DataAPI.Photo;
using Google.DataAPI.Photo.Atom;
using PicasaPhone.Converters;
using PicasaPhone.Data;
using PicasaPhone.Storage;
using PicasaPhone.ViewModels.Helpers;

namespace PicasaPhone.ViewModels
{
    public abstract class AlbumViewModelBase : PageViewModel
    {
        ThumbnailViewModel coverThumbnail;
        private ObservableCollection<PhotoViewModel> images;

        /// <summary>
        /// Implementations report an error, the photo catalog, and whether it came from the cache;
        /// LoadImages passes skipCache false and SyncImages passes true.
        /// </summary>
        protected abstract void GetImages(bool skipCache, string userId, Action<Exception, PhotosCatalog, bool> completed);

        #region Construction

        public AlbumViewModelBase()
            : this(null, null, null)
        { }

        /// <summary>
        /// The internal constructor exists to make easy to test <see cref="AlbumViewModel"/> behaviors.
        /// </summary>
        /// <param name="catalog"></param>
        /// <param name="userId"></param>
        /// <param name="album"></param>
        internal AlbumViewModelBase(ICatalog catalog, string userId, PicasaPhone.Data.Album album)
        {
            this.UserId = userId;
            this.Catalog = catalog;
            this.AlbumData = album;

            // The collection is created once and never replaced, so bindings to Images stay valid;
            // only its contents change.
            images = new ObservableCollection<PhotoViewModel>();
        }

        internal ICatalog Catalog { get; private set; }

        public string UserId { get; private set; }

        internal Album AlbumData { get; set; }
        internal PhotosCatalog PhotosCatalog { get; private set; }
        /// <summary>
        /// Null when no catalog was given, for example through the parameterless constructor.
        /// </summary>
        protected LoginSession LoginSession { get { return Catalog == null ? null : Catalog.LoginSession; } }

        #endregion

        /// <summary>
        /// Id and Updated read AlbumData directly and need it to be non-null.
        /// </summary>
        public string Id { get { return AlbumData.Id; } }
        public DateTime Updated { get { return AlbumData.Updated; } }

        /// <summary>
        /// Gets or sets a boolean that indicates if the catalog is
        /// still in sync with the data of the remote service.
        /// </summary>
        public bool IsSynched { get; protected set; }

        /// <summary>
        /// Gets or sets a value that indicates if the view model already has
        /// the list of photos being loaded.
        /// </summary>
        /// <remarks>
        /// The images are loaded when the page is being navigated to
        /// via the LoadImages method.
        /// </remarks>
        public bool IsImagesLoaded { get; private set; }

        public ThumbnailViewModel CoverThumbnail
        {
            get { return coverThumbnail; }
            protected set
            {
                if (coverThumbnail != value)
                {
                    coverThumbnail = value;
                    this.OnPropertyChanged("CoverThumbnail");
                }
            }
        }

        /// <summary>
        /// Gets the list of <see cref="PhotoViewModel"/>.
        /// </summary>
        public ObservableCollection<PhotoViewModel> Images
        {
            get { return images; }
        }

        /// <summary>
        /// Drops the bitmaps of every photo and its thumbnail before clearing the list; resetting
        /// IsImagesLoaded makes the next LoadImages fetch the list again.
        /// </summary>
        internal virtual void RemoveMemoryFootprint()
        {
            // Clear the bitmap sources associated with the photos in the album.
            foreach (PhotoViewModel image in this.Images)
            {
                image.Source = null;
                image.Thumbnail.Source = null;
            }

            this.Images.Clear();
            this.IsImagesLoaded = false;
        }

        /// <summary>
        /// The base version ignores albumId and returns an empty string; AlbumViewModel overrides
        /// it with its title.
        /// </summary>
        internal virtual string GetTitle(string albumId)
        {
            return String.Empty;
        }

        #region Persistence

        /// <summary>
        /// Writes the current PhotosCatalog to the album cache under this user and album id.
        /// </summary>
        internal void PersistPhotosCatalog()
        {
            AlbumsCacheManager.Instance.UpdatePhotos(this.UserId, this.AlbumData.Id, this.PhotosCatalog);
        }

        internal void DeleteCache()
        {
            PhotoCacheManager.Instance.RemoveAll(this.UserId, this.AlbumData.Id);
        }

        #endregion

        #region Load

        /// <summary>
        /// Does its work only until the first completion: IsImagesLoaded becomes true even after an
        /// error, so later calls just invoke completed until RemoveMemoryFootprint resets it.
        /// completed is called after all state updates, and synchronously when the images are
        /// already loaded.
        /// </summary>
        internal void LoadImages(Action completed)
        {
            if (!IsImagesLoaded)
            {
                IsProgressActive = true;
                ErrorMessage = null;

                // Reset image collection.
                Images.Clear();

                GetImages(false, UserId, (error, photosCatalog, fromCache) =>
                {
                    if (error == null)
                    {
                        foreach (var photo in photosCatalog.Photos)
                        {
                            Images.Add(new PhotoViewModel(LoginSession, this, photo));
                        }
                        PhotosCatalog = photosCatalog;
                        // The catalog is persisted even when it was just read from the cache.
                        PersistPhotosCatalog();

                        UpdateImagesIndexInfo();

                        // A cached list counts as not synched, so the next SyncImages fetches
                        // fresh data; a remote list counts as synched.
                        IsSynched = !fromCache;
                    }
                    else
                    {
                        ErrorMessage = "Unable to load photos at this time. Please try again later.";
                        // After an error the list stays empty and IsSynched is false, so
                        // SyncImages will retry while LoadImages will not.
                        IsSynched = false;
                    }

                    IsImagesLoaded = true;
                    IsProgressActive = false;

                    if (completed != null)
                        completed();
                });
            }
            else
            {
                if (completed != null)
                    completed();
            }
        }

        #endregion

        /// <summary>
        /// Numbers photos from 1 in list order, skipping ones still uploading, which get neither a
        /// number nor a total. Example: [A, uploading U, B, C] gives count 3 and A=1, B=2, C=3,
        /// with U left as it was.
        /// </summary>
        protected void UpdateImagesIndexInfo()
        {
            int count = Images.Count(m => !m.IsUploading); // Get the total number of photos.
            int i = 1;

            foreach (var image in this.Images)
            {
                if (!image.IsUploading)
                {
                    image.ImageNumber = i++;
                    image.TotalImageCount = count;
                }
            }
        }

        #region Synch

        public void SyncImages(Action completed)
        {
            SyncImages(false, completed);
        }

        /// <summary>
        /// Fetches fresh photos, skipping the cache, only when forced or not yet synched; otherwise
        /// completed runs at once. Success sets IsSynched, while failure sets an error message and
        /// leaves IsSynched as it was.
        /// </summary>
        public void SyncImages(bool force, Action completed)
        {
            if (force || !IsSynched)
            {
                IsProgressActive = true;

                GetImages(true, UserId, (error, newPhotosCatalog, fromCache) =>
                {
                    bool catalogUpdated = false; 

                    if (error == null)
                    {
                        // New view models are built for every fetched photo, but only those handed
                        // to insert or replace end up in Images.
                        var newPhotos = new List<PhotoViewModel>();

                        foreach (var photo in newPhotosCatalog.Photos)
                        {
                            newPhotos.Add(new PhotoViewModel(LoginSession, this, photo));
                        }

                        // Photos are matched by id only; the callbacks decide what to do with each
                        // difference and record whether anything changed.
                        CompareHelper.Compare(Images, newPhotos, new PhotoEqualityComparer(),
                            insert: (insertIndex, insertItem) =>
                            {
                                Images.Insert(insertIndex, insertItem);
                                catalogUpdated = true;
                            },
                            replace: (replaceIndex, originalItem, newItem) =>
                            {
                                // A different Updated value puts the new item in the slot; when
                                // ImageVersion is the same, the already loaded photo and thumbnail
                                // bitmaps are carried over to it.
                                if (originalItem.Updated != newItem.Updated)
                                {
                                    if (originalItem.ImageVersion == newItem.ImageVersion)
                                    {
                                        newItem.Source = originalItem.Source;
                                        newItem.Thumbnail.Source = originalItem.Thumbnail.Source;
                                    }
                                    // Replace the item. Here we don't just reset the Date property of the
                                    // original item because hte collection changed notification would probably
                                    // be wrong.
                                    Images[replaceIndex] = newItem;
                                    catalogUpdated = true;
                                }
                                else
                                {
                                    // A matching Updated value keeps the original item, moving it
                                    // back only when another object sits at that index.
                                    if (Images[replaceIndex] != originalItem)
                                    {
                                        Images[replaceIndex]= originalItem;
                                        catalogUpdated = true;
                                    }
                                }
                            },
                            remove: removeIndex =>
                            {
                                // The photo's cached files are removed before the item leaves the
                                // list.
                                Images[removeIndex].DeleteCache();
                                Images.RemoveAt(removeIndex);
                                catalogUpdated = true;
                            }); 

                        // When nothing changed, the old catalog and its cache entry are kept as
                        // they are.
                        if (catalogUpdated)
                        {
                            this.UpdateImagesIndexInfo();

                            PhotosCatalog = newPhotosCatalog;

                            AlbumsCacheManager.Instance.UpdatePhotos(UserId, Id, this.PhotosCatalog);
                        }

                        this.ErrorMessage = null;
                        IsSynched = true;
                    }
                    else
                    {
                        ErrorMessage = "Unable to update photos at this time. Please try again later.";
                    }

                    IsProgressActive = false;
                    if (completed != null)
                        completed();
                });
            }
            else
            {
                if (completed != null)
                    completed();
            }
        }

        /// <summary>
        /// Equality and hash use only Id, so an edited photo with the same id is treated as the
        /// same item and goes through replace.
        /// </summary>
        private class PhotoEqualityComparer : IEqualityComparer<PhotoViewModel>
        {
            public bool Equals(PhotoViewModel x, PhotoViewModel y)
            {
                return x.Id == y.Id;
            }

            public int GetHashCode(PhotoViewModel obj)
            {
                return obj.Id.GetHashCode();
            }
        } 

        #endregion

        #region Delete

        /// <summary>
        /// Finds the photo by id with a linear scan; when no photo matches, no request is made and
        /// completed is never invoked.
        /// </summary>
        internal void DeleteImage(string imageId, Action<Exception> completed)
        {
            // Get the dispatcher to access the UI thread.
            System.Windows.Threading.Dispatcher dispatcher =
                Application.Current.RootVisual.Dispatcher;

            // Search the index where the image to remove is.
            int photoToRemoveIndex = 0;
            for (photoToRemoveIndex = 0; photoToRemoveIndex < this.Images.Count; photoToRemoveIndex++)
            {
                if (this.Images[photoToRemoveIndex].Id == imageId)
                    break;
            }

            // The loop leaves photoToRemoveIndex equal to Count when no id matched.
            if (photoToRemoveIndex < this.Images.Count)
            {
                var photoToRemove = this.Images[photoToRemoveIndex];

                // Delete the image using Google DataAPI.
                AlbumListing albumListing = new AlbumListing(this.LoginSession);
                albumListing.DeletePhotoCompleted += delegate(object sender, OperationCompletedEventArgs args)
                {
                    dispatcher.BeginInvoke(() =>
                    {
                        // IsDeleting is cleared for both outcomes before anything else.
                        photoToRemove.IsDeleting = false;

                        if (args.Succeeded == true)
                        {
                            // On success the photo's cache, list entry and catalog entry are all
                            // removed, and the remaining photos are renumbered.
                            photoToRemove.DeleteCache();

                            // Update the view model.
                            this.Images.Remove(photoToRemove);

                            // Update the catalog and save it.
                            var photoToRemoveFromCatalog = this.PhotosCatalog.Photos.FirstOrDefault(p => p.Id == imageId);
                            // The cache is rewritten and a resync requested only when the photo
                            // was present in the catalog.
                            if (photoToRemoveFromCatalog != null)
                            {
                                this.PhotosCatalog.Photos.Remove(photoToRemoveFromCatalog);
                                AlbumsCacheManager.Instance.UpdatePhotos(this.UserId, this.Id, this.PhotosCatalog);

                                // Force resync to keep the catalog up to date.
                                this.Catalog.ForceResync();
                            }

                            UpdateImagesIndexInfo();

                            if (completed != null)
                                completed(null);
                        }
                        else
                        {
                            if (completed != null)
                                completed(args.Error);
                        }
                    });
                };
                // The flag is set before the request starts and cleared by the handler above.
                photoToRemove.IsDeleting = true;

                albumListing.DeletePhoto(imageId);
            }
        }

        #endregion
    }
}
