/*
 * Wraps a News record, a comment on a photo, as a bindable view model with its comment and
 * thumbnail child view models. Until the record has a thumbnail, a 65 by 65 placeholder thumbnail
 * is used. LoadImageInfo fetches the photo entry by id, writes its album id and thumbnail into the
 * record on the UI thread, raises change notifications, writes this item back into the main view
 * model's recent news list, and reports through the completion callback. The catalog supplies the
 * login session for the fetch and the album titles.
 */
using System;
using System.ComponentModel;
using System.Windows;
using Google.DataAPI;
using Google.DataAPI.Photo;
using PicasaPhone.Data;
using System.Linq;
using System.Windows.Threading;

namespace PicasaPhone.ViewModels
{
    public class NewsViewModel : INotifyPropertyChanged
    {
        private ICatalog mainCatalog;
        private News newsData;

        private ThumbnailViewModel thumbnail;
        private CommentViewModel comment;

        public event PropertyChangedEventHandler PropertyChanged;

        internal News NewsData
        {
            get
            {
                return this.newsData;
            }
        }

        internal string Id
        {
            get
            {
                return this.newsData.Comment.Id;
            }
        }

        internal string PhotoId
        {
            get
            {
                return this.newsData.Comment.PhotoId;
            }
        }

        internal string AlbumId
        {
            get
            {
                return this.newsData.AlbumId;
            }
        }

        /// <summary>
        /// Derived from the record, so it turns true once LoadImageInfo stores a thumbnail.
        /// </summary>
        public bool IsPhotoInfoLoaded
        {
            get
            {
                return this.newsData.Thumbnail != null;
            }
        }

        /// <summary>
        /// Null when the view model was built without a catalog.
        /// </summary>
        private LoginSession LoginSession
        {
            get
            {
                if (this.mainCatalog == null)
                {
                    return null;
                }

                return this.mainCatalog.LoginSession;
            }
        }

        /// <summary>
        /// With no record, InitFromData is skipped, so Comment and Thumbnail stay null.
        /// </summary>
        public NewsViewModel()
            : this(null, null)
        {
        }

        internal NewsViewModel(ICatalog mainCatalog, News newsData)
        {
            this.mainCatalog = mainCatalog;
            this.newsData = newsData;
            if (this.newsData != null)
            {
                this.InitFromData();
            }
        }

        private void InitFromData()
        {
            this.Comment = new CommentViewModel(this.newsData.Comment);
            if (this.IsPhotoInfoLoaded)
            {
                this.Thumbnail = new ThumbnailViewModel("default", this.AlbumId, this.newsData.Thumbnail);
            }
            else
            {
                // The placeholder has a fixed size and no album, and it is replaced once
                // LoadImageInfo succeeds.
                this.Thumbnail = new ThumbnailViewModel
                {
                    Width = 65,
                    Height = 65
                };
            }
        }

        /// <summary>
        /// Looked up again on each read; it is empty when there is no catalog or no album with a
        /// matching id.
        /// </summary>
        public string Album
        {
            get 
            {
                if (this.mainCatalog != null)
                {
                    AlbumViewModel album = this.mainCatalog.Albums.FirstOrDefault(a => a.Id == this.newsData.AlbumId);
                    if (album != null)
                    {
                        return album.Title;
                    }
                }

                return string.Empty; 
            }
        }

        public ThumbnailViewModel Thumbnail
        {
            get
            {
                return this.thumbnail;
            }
            set
            {
                // Compares references, so PropertyChanged is raised only when a different instance
                // is assigned.
                if (this.thumbnail != value)
                {
                    this.thumbnail = value;
                    this.OnPropertyChanged("Thumbnail");
                }
            }
        }

        public CommentViewModel Comment
        {
            get
            {
                return this.comment;
            }
            set
            {
                if (this.comment != value)
                {
                    this.comment = value;
                    this.OnPropertyChanged("Comment");
                }
            }
        }

        internal void LoadImageInfo(Action<Exception> completed)
        {
            AlbumListing listing = new AlbumListing(this.LoginSession);
            // The root visual's dispatcher is used so the record and property updates run on the
            // UI thread.
            Dispatcher dispatcher = Application.Current.RootVisual.Dispatcher;

            listing.GetPhotoCompleted += (sender, args) =>
                {
                    if (args.Succeeded)
                    {
                        // Only a result with exactly one photo updates the record; any other count
                        // completes with a null error and leaves the data as it was.
                        if (listing.Photos.Count == 1)
                        {
                            Photo photo = Photo.FromGooglePhoto(listing.Photos[0]);
                            dispatcher.BeginInvoke(() =>
                            {
                                this.newsData.AlbumId = photo.AlbumId;
                                this.newsData.Thumbnail = photo.Thumbnail;
                                this.Thumbnail = new ThumbnailViewModel("default", this.AlbumId, this.newsData.Thumbnail);
                                
                                MainViewModel mainViewModel = this.mainCatalog as MainViewModel;
                                if (mainViewModel != null)
                                {
                                    // This item is written back into its own slot in the recent
                                    // news list, but only when the item is found there.
                                    int index = mainViewModel.RecentNewsViewModel.NewsItems.IndexOf(this);
                                    if (index >= 0)
                                    {
                                        mainViewModel.RecentNewsViewModel.NewsItems[index] = this;
                                    }
                                }

                                // Both properties are derived from the record that just changed,
                                // so they are announced by hand.
                                this.OnPropertyChanged("Album");
                                this.OnPropertyChanged("IsPhotoInfoLoaded");
                                if (completed != null)
                                {
                                    completed(null);
                                }
                            });
                        }
                        else
                        {
                            if (completed != null)
                            {
                                completed(null);
                            }
                        }
                    }
                    else
                    {
                        // Unlike the success path, this callback and the count-mismatch callback
                        // are not sent through the dispatcher.
                        if (completed != null)
                        {
                            completed(args.Error);
                        }
                    }
                };

            // The handler is attached before the request, so its completion is not missed.
            listing.GetPhoto(this.PhotoId, 65, EntryFields.Entry);
        }

        private void OnPropertyChanged(string property)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(property));
            }
        }

        internal void DeleteCache()
        {
            if (this.Thumbnail != null)
            {
                this.Thumbnail.DeleteCache();
            }
        }
    }
}
