/*
 * Adds to IPhotoProvider the photo's busy flags, caption, position in its album, thumbnail, image,
 * size and comments. Its asynchronous calls hand their outcome to callbacks that take an
 * Exception.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;

namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// What the slide view shows of a photo, shared by PhotoViewModel and PhotoSlideViewModel.
    /// </summary>
    public interface IPhotoViewModel : IPhotoProvider, INotifyPropertyChanged
    {
        string Id { get; }

        DateTime TimeStamp { get; }

        bool IsUpdating { get; }

        bool IsUploading { get; }

        bool IsDeleting { get; }

        bool IsLoadingComments { get; }

        bool IsAddingComment { get; }

        string AlbumCaption { get; }

        string Caption { get; }

        bool CanEditCaption { get; }

        int ImageNumber { get; }

        int TotalImageCount { get; }

        ThumbnailViewModel Thumbnail { get; }

        BitmapImage Source { get; }

        int Width { get; }

        int Height { get; }

        ObservableCollection<CommentViewModel> Comments { get; }

        void RemoveMemoryFootprint();

        /// <summary>
        /// This overload leaves the choice of original or not to the implementation.
        /// </summary>
        void GetImageStream(Action<Exception, Stream> completed);

        void GetImageStream(bool original, Action<Exception, Stream> completed);

        void LoadComments();

        void AddNewComment(string comment, Action<Exception> completed);

        /// <summary>
        /// Overloads IPhotoProvider's parameterless query of the same name with a call that takes a
        /// value.
        /// </summary>
        void CanUpdatePhotoSource(bool value);

        void SetCaption(string newCaption, Action<Exception> completed);
    }
}
