/*
 * Lists the contents of one media library album for browsing: its child albums first, then its
 * pictures from last index to first. Each item carries a path made of the parent path plus the
 * item name. Album items show the thumbnail of their first picture. Photo items load their
 * thumbnail on first read, can be selected with change notification, and report through
 * UploadManager whether that path was already uploaded for the signed-in user.
 */
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.IO;
using PicasaPhone.Storage;

namespace PicasaPhone.ViewModels
{
    public class MediaAlbumListingViewModel
    {
        private string path;
        private PictureAlbum parentAlbum;
        public ObservableCollection<MediaBrowserItem> Items { get; private set; }

        public MediaAlbumListingViewModel(string path, PictureAlbum parentAlbum)
        {
            this.path = path;
            this.parentAlbum = parentAlbum;
            Items = new ObservableCollection<MediaBrowserItem>();
        }

        public bool IsDataLoaded { get; private set; }

        /// <summary>
        /// Fills Items only once; later calls leave the list unchanged. Each child album's
        /// thumbnail is decoded right away through Init, while photo thumbnails wait until Source
        /// is read.
        /// </summary>
        public void LoadData()
        {
            if (!IsDataLoaded)
            {
                foreach (var album in this.parentAlbum.Albums)
                {
                    // Item paths use the platform directory separator; the uploaded check for a
                    // photo looks up exactly this string.
                    MediaBrowserAlbumItem item = new MediaBrowserAlbumItem(path + Path.DirectorySeparatorChar + album.Name, album);
                    item.Init();
                    Items.Add(item);
                }
    
                // Iterate pictures in reverse order.
                for (int i = this.parentAlbum.Pictures.Count - 1; i >= 0; i--)
                {
                    var picture = this.parentAlbum.Pictures[i];

                    var vm = new MediaBrowserPhotoItem(path + Path.DirectorySeparatorChar + picture.Name, picture);
                    Items.Add(vm);
                }


                IsDataLoaded = true;
            }
        }
    }

    /// <summary>
    /// Base item whose selection is a no-op and whose thumbnail is null, so album items can never
    /// be selected and only subclasses that override these show anything.
    /// </summary>
    public abstract class MediaBrowserItem
    {
        public MediaBrowserItem(string path)
        {
            this.Path = path;
        }

        public string Path { get; private set; }

        public virtual bool IsSelected
        {
            get
            {
                return false;
            }

            set
            {
                // Do nothing
            }
        }

        public virtual BitmapImage Source
        {
            get
            {
                return null;
            }
        }
    }

    public class MediaBrowserAlbumItem : MediaBrowserItem
    {
        private PictureAlbum album;
        private BitmapImage source;

        public MediaBrowserAlbumItem(string path, PictureAlbum album) : base (path)
        {
            this.album = album;
        }

        public string Caption
        {
            get
            {
                return album.Name;
            }
        }

        public override BitmapImage Source
        {
            get
            {
                Init();
                return source;

            }
        }

        /// <summary>
        /// Decodes the first picture's thumbnail once. An empty album leaves source null, so Source
        /// returns null and Init tries again on each read.
        /// </summary>
        public void Init()
        {
            if (source == null)
            {
                var picture = album.Pictures.FirstOrDefault();
                if (picture != null)
                {
                    this.source = new BitmapImage();
                    using (var stream = picture.GetThumbnail())
                    {
                        source.SetSource(stream);
                    }
                }
            }
        }
    }

    public class MediaBrowserPhotoItem : MediaBrowserItem, INotifyPropertyChanged
    {
        private Picture picture;

        public MediaBrowserPhotoItem(string path, Picture picture) : base(path)
        {
            this.picture = picture;
        }

        #region INotifyPropertyChanged events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        private bool isSelected;

        /// <summary>
        /// A change raises notifications for both IsSelected and IsSelectedVisibility, because
        /// bindings to the derived visibility get no separate notice.
        /// </summary>
        public override bool IsSelected
        {
            get
            {
                return isSelected;
            }

            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                    OnPropertyChanged("IsSelectedVisibility");
                }
            }
        }

        public Visibility IsSelectedVisibility
        {
            get
            {
                return (IsSelected) ? Visibility.Visible : Visibility.Collapsed; 
            }
        }



        private BitmapImage source;
        /// <summary>
        /// The thumbnail is decoded on the first read and reused afterwards. The stream is disposed
        /// once SetSource returns.
        /// </summary>
        public override BitmapImage Source
        {
            get
            {
                if (picture != null && source == null)
                {
                    source = new BitmapImage();
                    using (var stream = picture.GetThumbnail())
                    {
                        source.SetSource(stream);
                    }
                }

                return source;
            }
        }

        /// <summary>
        /// Recomputed on every read and raises no change notification. It shows as collapsed when
        /// no user is signed in.
        /// </summary>
        public Visibility UploadedVisibility
        {
            get
            {
                bool uploaded = false;
                if (App.MainViewModel != null && App.MainViewModel.LoginSession != null)
                {
                    uploaded = UploadManager.Instance.CheckUploaded(App.MainViewModel.LoginSession.UserID, this.Path);
                }
              
                return (uploaded) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
