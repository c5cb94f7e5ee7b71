/*
 * Shows the user's most recent photos as a pseudo-album with the fixed id "recent", built on
 * AlbumViewModelBase. GetImages serves the photo list from the albums cache unless told to skip
 * it; otherwise it fetches the newest eight photos through AlbumListing and hands them to the
 * callback on the UI thread. Titles come from the main catalog's loaded albums when they are
 * available.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using System.Windows;
using Google.DataAPI.Photo;
using Google.DataAPI.Photo.Atom;
using PicasaPhone.Data;
using CommonLibrary;
using PicasaPhone.Storage;

namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// Represents a recent album in the browser.
    /// </summary>
    public class AlbumRecentViewModel : AlbumViewModelBase
    {
        internal static readonly Album RecentAlbumData = new Album
        {
            Id = "recent",
        };

        private const int RecentPhotosCount = 8;

        public AlbumRecentViewModel()
            : this(null)
        {
        }

        /// <summary>
        /// The parameterless constructor passes a null catalog here.
        /// </summary>
        internal AlbumRecentViewModel(ICatalog catalog)
            : base(catalog, "default", RecentAlbumData)
        {  
        }

        internal override string GetTitle(string albumId)
        {
            // Falls back to the base title when the catalog isn't a MainViewModel, albums aren't
            // loaded yet, or no album has that id.
            var mainViewModel = Catalog as MainViewModel;
            if (mainViewModel != null && mainViewModel.CatalogViewModel.IsAlbumsLoaded)
            {
                var album = mainViewModel.CatalogViewModel.Albums.FirstOrDefault(a => a.Id == albumId);
                if (album != null)
                {
                    return album.GetTitle(albumId);
                }
            }

            return base.GetTitle(albumId);
        }

        protected override void GetImages(bool skipCache, string userId, Action<Exception, PhotosCatalog, bool> completed)
        {
            // load recent photos from cache if possible
            PhotosCatalog photosCatalog;
            if (!skipCache && AlbumsCacheManager.Instance.TryGetPhotos(userId, Id, out photosCatalog))
            {
                // loaded photos from cache
                if (completed != null)
                {
                    // The third argument true tells the callback the list came from the cache.
                    completed(null, photosCatalog, true);
                }
                return;
            }

            photosCatalog = new PhotosCatalog();


            AlbumListing albumListing = new AlbumListing(this.LoginSession);

            // Captured here so the handler fills the catalog and calls back on the UI thread,
            // whichever thread raises the event.
            var dispatcher = Application.Current.RootVisual.Dispatcher;
            albumListing.GetRecentPhotosCompleted += delegate(object sender, OperationCompletedEventArgs args)
            {
                dispatcher.BeginInvoke(delegate
                {
                    // Photos are added even when args.Error is set; the callback gets the error
                    // together with whatever list was built.
                    foreach (var atomPhoto in albumListing.Photos)
                    {
                        // parse album data
                        var photo = Photo.FromGooglePhoto(atomPhoto);
                        photosCatalog.Photos.Add(photo);
                    }

                    if (completed != null)
                    {
                        // false marks the list as fetched from the network.
                        completed(args.Error, photosCatalog, false);
                    }
                });

            }; 

            // The handler is attached before the call, so a completion that comes back at once
            // isn't missed.
            albumListing.GetRecentPhotos(RecentPhotosCount);
        }
    }
}
