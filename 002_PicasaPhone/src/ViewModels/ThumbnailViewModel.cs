using System.ComponentModel;
using PicasaPhone.Data;
using System.Windows.Media.Imaging;
using System.IO;
using System;
using PicasaPhone.Storage;

namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// Provides all the properties required to display a photo thumbnail in the GridView.
    /// Wraps the <see cref="Thumbnail"/> class to add additional UI and data support.
    /// </summary>
    /// <remarks>
    /// Does some simple tracking to attempt to avoid redownloading thumbnails that have already been downloaded.
    /// </remarks>
    public class ThumbnailViewModel : INotifyPropertyChanged, IPhotoProvider
    {
        private string userId;
        private string albumId;
        private Thumbnail thumbnailData;

        public event PropertyChangedEventHandler PropertyChanged;

        internal bool HasData
        {
            get { return thumbnailData != null; }
        }
        /// <summary>
        /// Throws NullReferenceException when the view model was created without thumbnail data;
        /// check HasData first.
        /// </summary>
        internal string Url
        {
            get { return thumbnailData.Url; }
        }

        /// <summary>
        /// Parameterless form for XAML; it has no data, so size stays zero and the cache members
        /// cannot be used.
        /// </summary>
        public ThumbnailViewModel()
            : this(null, null, null)
        { }

        internal ThumbnailViewModel(string userId, string albumId, Thumbnail thumbnail)
        {
            this.userId = userId;
            this.albumId = albumId;
            this.thumbnailData = thumbnail;

            if (thumbnail != null)
            {
                InitFromData();
            }
        }

        private void InitFromData()
        {
            Width = thumbnailData.Width;
            Height = thumbnailData.Height;
        }

        int width;
        public int Width
        {
            get
            {
                return width;
            }
            set
            {
                if (width != value)
                {
                    width = value;
                    OnPropertyChanged("Width");
                }
            }
        }

        int height;
        public int Height
        {
            get
            {
                return height;
            }
            set
            {
                if (height != value)
                {
                    height = value;
                    OnPropertyChanged("Height");
                }
            }
        }

        BitmapImage source;
        public BitmapImage Source
        {
            get
            {
                return source;
            }
            set
            {
                if (source != value)
                {
                    source = value;
                    OnPropertyChanged("Source");
                }
            }
        }

        public BitmapImage FallbackImage { get; set; }

        string caption;
        public string Caption
        {
            get
            {
                return caption;
            }
            set
            {
                if (caption != value)
                {
                    caption = value;
                    OnPropertyChanged("Caption");
                }
            }
        }

        bool? publicAccess;
        public bool? PublicAccess
        {
            get
            {
                return publicAccess;    
            }
            set
            {
                if (publicAccess != value)
                {
                    publicAccess = value;
                    OnPropertyChanged("PublicAccess");
                }
            }
        }

        #region Supporting Methods

        /// <summary>
        /// A view model without data counts as loaded, so nothing tries to download for it.
        /// </summary>
        internal bool IsSourceLoaded()
        {
            return Source != null || thumbnailData == null;
        }


        /// <summary>
        /// Only the URL path is used, so two URLs differing only in host or query map to the same
        /// cache name.
        /// </summary>
        static string GetCacheName(Uri thumbnailUrl)
        {
            // Alter filename so it has no directories and no special characters
            // example from: https://lh3.googleusercontent.com/bllueblah.../photo.jpg
            // becomes _bllueblah..._photo.jpg

            return thumbnailUrl.AbsolutePath.Replace('\\', '_').Replace('/', '_').Replace("*", "%2b");
        }

        /// <summary>
        /// Delete cache for this thumbnail
        /// </summary>
        internal void DeleteCache()
        {
            // Without data or a URL there is no cache entry to delete, so nothing happens.
            if (thumbnailData != null && !string.IsNullOrEmpty(thumbnailData.Url))
            {
                var uri = new Uri(thumbnailData.Url);
                // Alter filename so it has no directories and no special characters
                string cachename = GetCacheName(uri);
                PhotoCacheManager.Instance.RemoveThumbnail(userId, albumId, cachename);
            }
        }

        #endregion

        #region OnPropertyChanged

        void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

        #endregion

        #region IPhotoProvider Members

        Uri IPhotoProvider.PhotoUrl
        {
            get { return new Uri(thumbnailData.Url); }
        }

        /// <summary>
        /// Returns null when the cache has no entry, which tells the caller to download instead.
        /// </summary>
        Stream IPhotoProvider.GetFromCache()
        {
            // Retrieve from cache, if it exists
            Stream cacheStream;
            var uri = new Uri(thumbnailData.Url);
            // Alter filename so it has no directories and no special characters
            string cachename = GetCacheName(uri);
            if (PhotoCacheManager.Instance.TryGetThumbnail(userId, albumId, cachename, out cacheStream))
                return cacheStream;
            else
                return null;
        }

        void IPhotoProvider.AddToCache(Stream stream)
        {
            // Seek to 0 before caching
            stream.Seek(0, SeekOrigin.Begin);
            // Alter filename so it has no directories and no special characters
            var uri = new Uri(thumbnailData.Url);
            string cachename = GetCacheName(uri);
            PhotoCacheManager.Instance.AddThumbnail(userId, albumId, cachename, stream);
        }

        /// <summary>
        /// There is no condition here that would block an update.
        /// </summary>
        bool IPhotoProvider.CanUpdatePhotoSource()
        {
            // Can always update
            return true;
        }

        void IPhotoProvider.UpdatePhotoSource(BitmapImage image)
        {
            Source = image;
        }

        #endregion
    }
}
