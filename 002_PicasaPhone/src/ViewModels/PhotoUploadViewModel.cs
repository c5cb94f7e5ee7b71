/*
 * Binding wrapper around one PhotoUpload and its target album, exposing the upload state, the
 * album id and title, and a thumbnail. The phone picture behind the upload is found on first use
 * by InitPicture and kept in a field. A Path starting with "token:" is resolved through
 * MediaLibrary.GetPictureFromToken; any other Path is walked folder by folder through the media
 * library's picture albums. ThumbnailSource and GetPhotoStream both go through InitPicture. The
 * thumbnail swallows lookup failures and tries again on a later read, while GetPhotoStream lets
 * them propagate. Setting UploadState writes through to the PhotoUpload and raises changes for
 * both UploadState and IsUploading.
 */
using System.ComponentModel;
using CommonLibrary;
using PicasaPhone.Data;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.Xna.Framework.Media;
using System.Linq;
using System;

namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// Wraps <see cref="PhotoUpload"/> for data-binding
    /// </summary>
    public class PhotoUploadViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Marks a Path as a media library token, not a folder path; the token is the rest of the
        /// string after this prefix.
        /// </summary>
        public const string PhotoTokenIdPrefix = "token:";

        /// <summary>
        /// Kept after the first successful lookup. It stays null while lookups fail, so each later
        /// call searches again.
        /// </summary>
        private Picture picture;

        public event PropertyChangedEventHandler PropertyChanged;

        public PhotoUploadViewModel(PhotoUpload photoUploadData, AlbumViewModel targetAlbum)
        {
            PhotoUploadData = photoUploadData;
            TargetAlbum = targetAlbum;

        }

        internal PhotoUpload PhotoUploadData { get; private set; }
        internal AlbumViewModel TargetAlbum { get; private set; }

        public string TargetAlbumId
        {
            get
            {
                // Without an album, fixed placeholder strings are returned instead of throwing.
                if (TargetAlbum != null)
                    return TargetAlbum.Id;
                else
                    return "notfound";

            }
        }

        public string TargetAlbumTitle
        {
            get
            {
                if (TargetAlbum != null)
                    return TargetAlbum.Title;
                else
                    return "error (not found)";

            }
        }

        public PhotoUploadState UploadState
        {
            get { return PhotoUploadData.UploadState; }
            set
            {
                // Only a real change is written through and announced. IsUploading is raised too
                // because it is derived from the same state.
                if (value != PhotoUploadData.UploadState)
                {
                    PhotoUploadData.UploadState = value;
                    OnPropertyChanged("UploadState");
                    OnPropertyChanged("IsUploading");
                }
            }
        }

        public bool IsUploading
        {
            get
            {
                return PhotoUploadData.UploadState == PhotoUploadState.Uploading;
            }
        }

        BitmapImage thumbnailSource;
        public BitmapImage ThumbnailSource
        {
            get
            {
                // Kept once built. A failed load leaves it null, so the next read tries again.
                if (thumbnailSource == null)
                {
                    // Get a thumbnail from the media library image
                    try
                    {
                        InitPicture();
                        // The thumbnail stream is disposed once SetSource has read it.
                        using (var stream = picture.GetThumbnail())
                        {
                            thumbnailSource = new BitmapImage();
                            thumbnailSource.SetSource(stream);
                        }
                    }
                    catch (Exception)
                    {
                        // Could not find photo, do nothing (will retry on next call to ThumbnailSource)
                    }
                }

                return thumbnailSource;
            }
        }

        public Stream GetPhotoStream()
        {
            InitPicture();
            // The stream from GetImage is returned as is and is not disposed here. Lookup
            // exceptions from InitPicture reach the caller.
            return picture.GetImage();
        }

        void InitPicture()
        {
            if (picture == null)
            {
                if (PhotoUploadData.Path.StartsWith(PhotoTokenIdPrefix))
                {
                    // This photo was shared via token id, nothing to lookup. Just grab the token
                    string token = PhotoUploadData.Path.Substring(PhotoTokenIdPrefix.Length);

                    MediaLibrary library = new MediaLibrary();
                    picture = library.GetPictureFromToken(token);
                    return;
                }


                // Photo was stored on local disk, simulate the path

                // path utilities cannot be used from PictureAlbums, let's do a little search/replace
                string folder = Path.GetDirectoryName(PhotoUploadData.Path);
                string file = Path.GetFileName(PhotoUploadData.Path);

                // For example, a Path of Camera Roll, then Trip, then p1.jpg (joined by the
                // separator) gives the parts Camera Roll and Trip, with file p1.jpg. The loop
                // descends from the root into Camera Roll and then into Trip, and p1.jpg is then
                // looked up in Trip.
                string[] pathParts = folder.Split(Path.DirectorySeparatorChar);

                MediaLibrary lib = new MediaLibrary();
                PictureAlbum root = lib.RootPictureAlbum;
                PictureAlbum album = root;
                for (int i = 0; i < pathParts.Length; i++)
                {
                    // Names are compared ignoring case. If two sub-albums share a name, the first
                    // one wins.
                    album = album.Albums.FirstOrDefault(a => String.Equals(a.Name, pathParts[i], StringComparison.OrdinalIgnoreCase));
                    // ThumbnailSource catches this and the FileNotFoundException below;
                    // GetPhotoStream passes them to its caller.
                    if (album == null)
                        throw new DirectoryNotFoundException();
                }
                // Did we find the photo?
                picture = album.Pictures.FirstOrDefault(p => String.Equals(p.Name, file, StringComparison.OrdinalIgnoreCase));
                if (picture == null)
                    throw new FileNotFoundException();
            }
        }

        private void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }

    }
}
