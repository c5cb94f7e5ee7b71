/*
 * Presents one user's photo albums as observable view models and keeps them in step with the album
 * cache and the online service. LoadAlbums fills the list once and prefers the cached
 * AlbumCatalog. SyncAlbums always fetches from the service and merges the result into the existing
 * list by album Id, so unchanged items and their thumbnails survive. Both go through GetAlbums,
 * which completes at once on a cache hit or else runs a CatalogListing request and marshals its
 * result onto the UI dispatcher. AddAlbum and DeleteAlbum update the visible list, the held
 * albumsCatalog and the cache together so the three stay consistent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Google.DataAPI;
using Google.DataAPI.Photo;
using Google.DataAPI.Photo.Atom;
using PicasaPhone.Data;
using PicasaPhone.Storage;
using PicasaPhone.ViewModels.Helpers;

namespace PicasaPhone.ViewModels
{
    public class CatalogViewModel : PageViewModel, ICatalog
    {
        /// <summary>
        /// Owning catalog that supplies the login session and receives ForceResync calls.
        /// </summary>
        private ICatalog mainCatalog;
        /// <summary>
        /// Last catalog accepted from the cache or the service; it stays null until a load
        /// succeeds, which is why AddAlbum and DeleteAlbum check it before writing to the cache.
        /// </summary>
        private AlbumCatalog albumsCatalog;
        private string userId;
        private ObservableCollection<AlbumViewModel> albums;

        #region ICatalog Members

        /// <summary>
        /// Returns null when no owning catalog was given, as with the parameterless constructor.
        /// </summary>
        LoginSession ICatalog.LoginSession
        {
            get
            {
                if (this.mainCatalog == null)
                    return null;
                return this.mainCatalog.LoginSession;
            }
        }

        private LoginSession LoginSession
        {
            get { return ((ICatalog)this).LoginSession; }
        }

        #endregion

        /// <summary>
        /// Leaves mainCatalog, userId and the albums collection unset; only the internal
        /// constructor creates the Albums collection.
        /// </summary>
        public CatalogViewModel()
        {
        }

        internal CatalogViewModel(ICatalog mainCatalog, string userId)
        {
            this.mainCatalog = mainCatalog;
            this.userId = userId;
            this.albums = new ObservableCollection<AlbumViewModel>();
        }

        public bool IsAlbumsLoaded { get; private set; }

        /// <summary>
        /// True only after data came from the service rather than the cache; SyncAlbums does
        /// nothing while it is true.
        /// </summary>
        public bool IsSynched { get; private set; }

        public ObservableCollection<AlbumViewModel> Albums
        {
            get { return this.albums; }
        }

        /// <summary>
        /// Drops each cover image source to free bitmap memory while keeping the view models and
        /// their URLs.
        /// </summary>
        internal void RemoveMemoryFootprint()
        {
            foreach (var album in this.Albums)
            {
                album.CoverThumbnail.Source = null;
            }
        }
        
        /// <summary>
        /// Clearing the flag lets the next SyncAlbums call fetch again, and the owning catalog is
        /// asked to resync as well.
        /// </summary>
        public void ForceResync()
        {
            this.IsSynched = false;
            this.mainCatalog.ForceResync();
        }

        /// <summary>
        /// Loads at most once per instance: after the first completion IsAlbumsLoaded stays true
        /// even on error, so later calls only invoke completed. The callback runs either straight
        /// from the cache path or on the dispatcher after a network reply.
        /// </summary>
        public void LoadAlbums(Action completed)
        {
            if (!this.IsAlbumsLoaded)
            {
                this.IsProgressActive = true;
                ErrorMessage = null;
                // Cleared before the request so the callback's adds are not appended to an earlier
                // list.
                this.Albums.Clear();

                GetAlbums(this.LoginSession, this.userId, AlbumsCacheManager.Instance,
                          (err, albumsCatalog, fromCache) =>
                              {
                                  if (err == null)
                                  {
                                      foreach (Album album in albumsCatalog.Albums)
                                      {
                                          this.Albums.Add(new AlbumViewModel(this, this.userId, album));
                                      }

                                      this.albumsCatalog = albumsCatalog;
                                      // Runs for both cache and network results, so a fresh
                                      // download is stored for the next load.
                                      AlbumsCacheManager.Instance.UpdateAlbums(this.userId, this.albumsCatalog);

                                      // A cached result leaves IsSynched false, so a following
                                      // SyncAlbums call goes to the service.
                                      this.IsSynched = !fromCache;
                                  }
                                  else
                                  {
                                      this.ErrorMessage = "Unable to load albums at this time. Please try again later.";
                                      this.IsSynched = false;
                                  }

                                  this.IsAlbumsLoaded = true;
                                  this.IsProgressActive = false;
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
        /// Fetches from the service with a null cache so the stored copy is bypassed, then merges
        /// into Albums in place through CompareHelper instead of rebuilding, so bound UI keeps
        /// unchanged items. The cache is rewritten only when an insert, a replacement or a removal
        /// actually changed the list. On error IsSynched stays false and the list is left as it is.
        /// </summary>
        public void SyncAlbums()
        {
            if (!IsSynched)
            {
                IsProgressActive = true;

                GetAlbums(this.LoginSession, this.userId, null,
                          (err, newAlbumsCatalog, fromCache) =>
                              {

                                  bool catalogUpdated = false;
                                  if (err == null)
                                  {
                                      var newAlbums = new List<AlbumViewModel>();
                                      foreach (var album in newAlbumsCatalog.Albums)
                                      {
                                          newAlbums.Add(new AlbumViewModel(this, userId, album));
                                      }
                                      
                                      CompareHelper.Compare<AlbumViewModel>(this.Albums, newAlbums,
                                                                              new AlbumEqualityComparer(),
                                                                              (insertIndex, insertItem) => {
                                                                                  this.Albums.Insert(insertIndex, insertItem);
                                                                                  catalogUpdated = true;
                                                                              },
                                                                              (replaceIndex, originalItem, newItem) => {
                                                                                  // If the update time or the cover URL (compared
                                                                                  // ignoring case) differs, the new view model takes
                                                                                  // the slot. A changed URL discards the old cached
                                                                                  // thumbnail, while an unchanged URL hands over the
                                                                                  // loaded image so it is not fetched again. Otherwise
                                                                                  // the original object is kept and is only put back
                                                                                  // if the slot holds something else.
                                                                                  bool thumbnailChanged = !string.Equals(originalItem.CoverThumbnail.Url, newItem.CoverThumbnail.Url, StringComparison.OrdinalIgnoreCase);
                                                                                  if (originalItem.Updated != newItem.Updated || thumbnailChanged)
                                                                                  {
                                                                                      if (thumbnailChanged)
                                                                                          originalItem.CoverThumbnail.DeleteCache();
                                                                                      else
                                                                                          newItem.CoverThumbnail.Source = originalItem.CoverThumbnail.Source;

                                                                                      this.Albums[replaceIndex] = newItem;
                                                                                      catalogUpdated = true;
                                                                                  }
                                                                                  else
                                                                                  {
                                                                                      if (this.Albums[replaceIndex] != originalItem)
                                                                                      {
                                                                                          this.Albums[replaceIndex] = originalItem;
                                                                                          catalogUpdated = true;
                                                                                      }
                                                                                  }
                                                                              },
                                                                              removeIndex => {
                                                                                  // DeleteCache runs before RemoveAt because the index
                                                                                  // must still point at the departing album.
                                                                                  this.Albums[removeIndex].DeleteCache();
                                                                                  this.Albums.RemoveAt(removeIndex);
                                                                                  catalogUpdated = true;
                                                                              });
                                      if (catalogUpdated)
                                      {
                                          this.albumsCatalog = newAlbumsCatalog;
                                          AlbumsCacheManager.Instance.UpdateAlbums(this.userId, this.albumsCatalog);
                                      }

                                      ErrorMessage = null;
                                      IsSynched = true;
                                  }
                                  else
                                  {
                                      this.ErrorMessage = "Unable to update albums at this time. Please try again later.";
                                  }

                                  IsProgressActive = false;
                              });
            }
        }

        /// <summary>
        /// Matches albums by Id alone, so an album whose title or date changed is reported as a
        /// replacement rather than as a removal plus an insert.
        /// </summary>
        private class AlbumEqualityComparer : IEqualityComparer<AlbumViewModel>
        {
            #region IEqualityComparer<AlbumViewModel> Members

            public bool Equals(AlbumViewModel x, AlbumViewModel y)
            {
                return x.Id == y.Id;
            }

            public int GetHashCode(AlbumViewModel obj)
            {
                return obj.Id.GetHashCode();
            }

            #endregion
        }

        /// <summary>
        /// With a non-null cache that holds this user's albums, completes synchronously with
        /// fromCache true and makes no request. Otherwise it builds an AlbumCatalog from a
        /// CatalogListing refresh and calls completed on the UI dispatcher with either the catalog
        /// or the error, with fromCache false in both cases.
        /// </summary>
        private static void GetAlbums(LoginSession loginSession, string userId, AlbumsCacheManager albumsCache, Action<Exception, AlbumCatalog, bool> completed)
        {
            AlbumCatalog albumsCatalog;
            if (albumsCache != null && albumsCache.TryGetAlbums(userId, out albumsCatalog))
            {
                if (completed != null)
                    completed(null, albumsCatalog, true);
            }
            else
            {
                albumsCatalog = new AlbumCatalog();

                CatalogListing albumsListing = new CatalogListing(loginSession);
                // Results are applied on the root visual's dispatcher because the callbacks modify
                // collections bound to the UI.
                var rootDispatcher = App.Current.RootVisual.Dispatcher;
                // The handler is subscribed before Refresh is called, so the completion is handled
                // whenever it is raised.
                albumsListing.RefreshCompleted += (sender, args)
                      => rootDispatcher.BeginInvoke(() =>
                              {
                                  if (args.Succeeded)
                                  {
                                      foreach (var galbum in albumsListing.Albums)
                                      {
                                          var album = Album.FromGooglePhotoAlbum(galbum);
                                          albumsCatalog.Albums.Add(album);
                                      }

                                      if (completed != null)
                                          completed(null, albumsCatalog, false);
                                  }
                                  else
                                  {
                                      if (completed != null)
                                          completed(args.Error, null, false);
                                  }
                          });

                albumsListing.Refresh(userId);
            }
        }

        /// <summary>
        /// Creates the album on the service, then inserts its view model before the first album
        /// with an earlier Date, which keeps the list newest first. For existing dates 30, 20 and
        /// 10 and a new date of 25, the loop stops at index 1. The date is sent in UTC. Progress
        /// shows until the reply arrives, and a failure shows a message box without touching the
        /// list.
        /// </summary>
        internal void AddAlbum(string title, DateTime date, string description, AccessType accessType, Action<AlbumViewModel> added)
        {
            var rootDispatcher = App.Current.RootVisual.Dispatcher;

            CatalogListing albumsListing = new CatalogListing(this.LoginSession);
            albumsListing.AddAlbumCompleted += (sender, args)
                  => rootDispatcher.BeginInvoke(() =>
                        {
                            this.IsProgressActive = false;
                            if (args.Succeeded)
                            {
                                // The created album is taken as the first entry of this listing;
                                // if the listing is empty, nothing is added and added is not
                                // called.
                                var galbum = albumsListing.Albums.FirstOrDefault();
                                if (galbum != null)
                                {
                                    var album = Album.FromGooglePhotoAlbum(galbum);

                                    var albumViewModel = new AlbumViewModel(this, this.userId, album);

                                    int insertIndex;
                                    for (insertIndex = 0; insertIndex < this.Albums.Count; insertIndex++)
                                    {
                                        if (date > this.Albums[insertIndex].Date)
                                            break;
                                    }
                                    this.Albums.Insert(insertIndex, albumViewModel);

                                    if (this.albumsCatalog != null)
                                    {
                                        // The view index is clamped into the catalog's range
                                        // because the two lists can differ in length; with 5 view
                                        // items, 3 catalog albums and an insertIndex of 5, the
                                        // album goes in at 3.
                                        this.albumsCatalog.Albums.Insert(Math.Max(0, Math.Min(insertIndex, this.albumsCatalog.Albums.Count)), album);
                                        AlbumsCacheManager.Instance.UpdateAlbums(this.userId, this.albumsCatalog);
                                    }

                                    if (added != null)
                                        added(albumViewModel);
                                }
                            }
                            else
                            {
                                MessageHelper.ShowMessageBox("Add Album", "Unable to add the album at this time. Please try again later.");
                            }
                        });

            this.IsProgressActive = true;
            albumsListing.AddNewAlbum(title, date.ToUniversalTime(), description, accessType);
        }

        /// <summary>
        /// Hides the album at once and restores it if the service rejects the delete. On success it
        /// clears the album's cached data, removes it by Id from the held catalog and the cache,
        /// drops it from Albums and asks the owning catalog to resync.
        /// </summary>
        internal void DeleteAlbum(AlbumViewModel albumViewModel)
        {
            var rootDispatcher = App.Current.RootVisual.Dispatcher;

            CatalogListing albumsListing = new CatalogListing(this.LoginSession);
            albumsListing.DeleteAlbumCompleted += (sender, args) 
                => rootDispatcher.BeginInvoke(() =>
                           {
                               if (args.Succeeded)
                               {
                                   albumViewModel.DeleteCache();
                                   if (this.albumsCatalog != null)
                                   {
                                       Album album =
                                           this.albumsCatalog.Albums.FirstOrDefault(a => a.Id == albumViewModel.Id);
                                       if (album != null)
                                       {
                                           this.albumsCatalog.Albums.Remove(album);
                                           AlbumsCacheManager.Instance.UpdateAlbums(this.userId, this.albumsCatalog);
                                       }
                                   }

                                   this.Albums.Remove(albumViewModel);

                                   this.mainCatalog.ForceResync();
                               }
                               else
                               {
                                   albumViewModel.IsHidden = false;
                                   MessageHelper.ShowMessageBox("Delete Album", "Unable to delete the album at this time. Please try again later.");
                               }
                        });

            // Set before the request so the item disappears immediately; the failure branch sets
            // it back.
            albumViewModel.IsHidden = true;
            albumsListing.DeleteAlbum(albumViewModel.Id);
        }
    }
}
