/*
 * Slide view model that stands in for whichever photo view model is being shown, so it can be
 * pointed at another photo without rebinding the view. Nearly every member forwards to the linked
 * model. The slide adds its own state: details visibility, the draft comment, and progress flags
 * for saving to the media library and setting the app background. Subscribers to PropertyChanged
 * are attached both to the linked model and to a private event, and that private list lets
 * SetPhotoViewModel move them to a new model.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Windows.Media.Imaging;
using CommonLibrary;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Media;
using PicasaPhone.Storage;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;

namespace PicasaPhone.ViewModels
{
   public class PhotoSlideViewModel : IPhotoViewModel
   {
      /// <summary>
      /// Starts unlinked; the proxy members read LinkedPhotoViewModel, so a model must be supplied
      /// through SetPhotoViewModel before they are used.
      /// </summary>
      public PhotoSlideViewModel()
         : this(null)
      {
      }

      public PhotoSlideViewModel(IPhotoViewModel photoViewModel)
      {
         SetPhotoViewModel(photoViewModel);
      }

      /// <summary>
      /// Linking the same model again does nothing. Otherwise the current subscribers are detached
      /// from the old model, the slide state is reset, and the subscribers are attached to the new
      /// one. Passing null unlinks the model and skips the refresh notifications.
      /// </summary>
      public void SetPhotoViewModel(IPhotoViewModel photoViewModel)
      {
         if (photoViewModel == LinkedPhotoViewModel)
            return;

         // The handlers are read from SelfPropertyChanged because the public event has no backing
         // list of its own; its add accessor records each subscriber there.
         Delegate[] selfPropertyChangedHandlers = null;
         if (SelfPropertyChanged != null)
            selfPropertyChangedHandlers = SelfPropertyChanged.GetInvocationList();

         if (LinkedPhotoViewModel != null && selfPropertyChangedHandlers != null)
         {
            foreach (Delegate propertyChanged in selfPropertyChangedHandlers)
               LinkedPhotoViewModel.PropertyChanged -= (PropertyChangedEventHandler)propertyChanged;
         }

         LinkedPhotoViewModel = photoViewModel;

         // These setters raise their change events only when the value actually changes, and they
         // do so before the new model is wired.
         IsShowingDetails = false;
         NewCommentText = null;

         if (LinkedPhotoViewModel != null)
         {
            if (selfPropertyChangedHandlers != null)
            {
               foreach (Delegate propertyChanged in selfPropertyChangedHandlers)
                  LinkedPhotoViewModel.PropertyChanged += (PropertyChangedEventHandler)propertyChanged;
            }

            // Raises a change for each public instance property found by reflection, including the
            // proxied ones, so bound views reload every value from the new model.
            if (SelfPropertyChanged != null)
            {
               foreach (PropertyInfo propertyInfo in typeof(PhotoSlideViewModel).GetProperties(BindingFlags.Instance | BindingFlags.Public))
                  OnPropertyChanged(propertyInfo.Name);
            }
         }
      }

      #region Proxy properties & methods

      /// <summary>
      /// Null until a model is linked; read by every proxy member and by the event accessors.
      /// </summary>
      public IPhotoViewModel LinkedPhotoViewModel { get; private set; }

      public string Id
      {
         get { return LinkedPhotoViewModel.Id; }
      }

      public DateTime TimeStamp
      {
         get { return LinkedPhotoViewModel.TimeStamp; }
      }

      public bool IsUpdating
      {
         get { return LinkedPhotoViewModel.IsUpdating; }
      }

      public bool IsUploading
      {
         get { return LinkedPhotoViewModel.IsUploading; }
      }

      public bool IsDeleting
      {
         get { return LinkedPhotoViewModel.IsDeleting; }
      }

      public bool IsLoadingComments
      {
         get { return LinkedPhotoViewModel.IsLoadingComments; }
      }

      public bool IsAddingComment
      {
         get { return LinkedPhotoViewModel.IsAddingComment; }
      }

      public string AlbumCaption
      {
         get { return LinkedPhotoViewModel.AlbumCaption; }
      }

      public string Caption
      {
         get { return LinkedPhotoViewModel.Caption; }
      }

      public bool CanEditCaption
      {
         get { return LinkedPhotoViewModel.CanEditCaption; }
      }

      public int ImageNumber
      {
         get { return LinkedPhotoViewModel.ImageNumber; }
      }

      public int TotalImageCount
      {
         get { return LinkedPhotoViewModel.TotalImageCount; }
      }

      public ThumbnailViewModel Thumbnail
      {
         get { return LinkedPhotoViewModel.Thumbnail; }
      }

      public BitmapImage Source
      {
         get { return LinkedPhotoViewModel.Source; }
      }

      public int Width
      {
         get { return LinkedPhotoViewModel.Width; }
      }

      public int Height
      {
         get { return LinkedPhotoViewModel.Height; }
      }

      /// <summary>
      /// Comments list. If they are not loaded yet, call LoadComments().
      /// </summary>
      public ObservableCollection<CommentViewModel> Comments
      {
         get { return LinkedPhotoViewModel.Comments; }
      }

      public void RemoveMemoryFootprint()
      {
         LinkedPhotoViewModel.RemoveMemoryFootprint();
      }

      public void GetImageStream(Action<Exception, Stream> completed)
      {
         LinkedPhotoViewModel.GetImageStream(completed);
      }

      public void GetImageStream(bool original, Action<Exception, Stream> completed)
      {
         LinkedPhotoViewModel.GetImageStream(original, completed);
      }

      public void LoadComments()
      {
         LinkedPhotoViewModel.LoadComments();
      }

      /// <summary>
      /// Explicit implementation, so outside code reaches it only through the interface; the public
      /// parameterless AddNewComment calls it with NewCommentText.
      /// </summary>
      void IPhotoViewModel.AddNewComment(string comment, Action<Exception> completed)
      {
         LinkedPhotoViewModel.AddNewComment(comment, completed);
      }

      public void CanUpdatePhotoSource(bool value)
      {
         LinkedPhotoViewModel.CanUpdatePhotoSource(value);
      }

      public void SetCaption(string newCaption, Action<Exception> completed)
      {
         LinkedPhotoViewModel.SetCaption(newCaption, completed);
      }

      #endregion

      #region Public properties & methods

      public bool IsSettingBackground
      {
         get { return isSettingBackground; }
         private set
         {
            if (isSettingBackground != value)
            {
               isSettingBackground = value;
               OnPropertyChanged("IsSettingBackground");
            }
         }
      }

      public bool IsSaving
      {
         get { return isSaving; }
         private set
         {
            if (isSaving != value)
            {
               isSaving = value;
               OnPropertyChanged("IsSaving");
            }
         }
      }

      public bool IsShowingDetails
      {
         get { return isShowingDetails; }
         set
         {
            if (isShowingDetails != value)
            {
               isShowingDetails = value;

               OnPropertyChanged("IsShowingDetails");
            }
         }
      }

      public string NewCommentText
      {
         get { return newCommentText; }
         set
         {
            if (newCommentText != value)
            {
               newCommentText = value;

               OnPropertyChanged("NewCommentText");
            }
         }
      }

      /// <summary>
      /// The draft is cleared only when the completion reports no error, so a failed comment keeps
      /// its text for another try.
      /// </summary>
      public void AddNewComment()
      {
         (this as IPhotoViewModel).AddNewComment(NewCommentText,
            delegate(Exception e)
            {
               if (e == null)
                  NewCommentText = null;
            });
      }

      /// <summary>
      /// IsSaving is set while the image stream is fetched and cleared as soon as the callback
      /// runs, before the picture is written. The picture is named after the photo Id plus ".jpg",
      /// and the stream is disposed after saving. A SavePicture failure is reported wrapped in
      /// MediaSavePictureException, while a fetch error is passed on unchanged.
      /// </summary>
      public void SaveToPhone(Action<Exception> completed)
      {
         MediaLibrary mediaLibrary = new MediaLibrary();

         IsSaving = true;

         GetImageStream(delegate(Exception e, Stream stream)
         {
            IsSaving = false;

            if (e == null)
            {
               try
               {
                  using (stream)
                  {
                     mediaLibrary.SavePicture(Id + ".jpg", stream);
                  }
               }
               catch (Exception e2)
               {
                  // Workaround: http://forums.create.msdn.com/forums/p/76993/489769.aspx
                  if (completed != null)
                     completed(new MediaSavePictureException(e2));
                  // Returning here stops completed from being called a second time with a null
                  // error.
                  return;
               }
            }

            if (completed != null)
               completed(e);
         });
      }

      /// <summary>
      /// Same flow as SaveToPhone, but tracked with IsSettingBackground. The fetched stream is
      /// decoded into a BitmapImage and disposed even if decoding throws; the image is then cropped
      /// and stored as the background.
      /// </summary>
      public void SetAsBackground(CropRegion region, Action<Exception> completed)
      {
         IsSettingBackground = true;

         GetImageStream(delegate(Exception e, Stream stream)
         {
            IsSettingBackground = false;

            if (e == null)
            {
               BitmapImage bitmapImage = new BitmapImage();
               try
               {
                  bitmapImage.SetSource(stream);
               }
               finally
               {
                  stream.Dispose();
               }

               SetAsBackgroundImage(bitmapImage, region);
               // We just read the whole image into memory to create the background.
               // Let's tell the GC to collect the dead objects while the app is
               // in the background and the GC's cost is free.
               GC.Collect();
            }

            if (completed != null)
               completed(e);
         });
      }
      #endregion

      #region Private methods

      /// <summary>
      /// Crops the region, scales it to 800 pixels high with the width kept in proportion, renders
      /// it into a WriteableBitmap and stores it as a quality-80 JPEG. Example: a 600x400 crop
      /// gives targetWidth = 600 * 800 / 400 = 1200 and a scale of 2.0 on both axes; a crop of zero
      /// height gives a width of 0.
      /// </summary>
      private void SetAsBackgroundImage(BitmapImage image, CropRegion region)
      {
         Rect crop = region.GetCropRect(image.PixelWidth, image.PixelHeight);
         int targetHeight = 800,
             targetWidth = (int)(crop.Width * (crop.Height == 0 ? 0.0 : (double)targetHeight / crop.Height));
         Image img = new Image
         {
            Source = image,
            Width = image.PixelWidth,
            Height = image.PixelHeight,
            RenderTransformOrigin = new Point(0, 0)
         };
         WriteableBitmap bitmap = new WriteableBitmap(targetWidth, targetHeight);
         CompositeTransform tran = new CompositeTransform();
         // Scaling is centred on the crop's top-left corner and the translation then moves that
         // corner to the origin. A point p therefore lands at scale × (p − corner), and the crop
         // exactly fills the target size.
         tran.TranslateX = -crop.X;
         tran.TranslateY = -crop.Y;
         tran.CenterX = crop.X;
         tran.CenterY = crop.Y;
         tran.ScaleX = crop.Width == 0 ? 1 : (double)targetWidth / crop.Width;
         tran.ScaleY = crop.Height == 0 ? 1 : (double)targetHeight / crop.Height;
         bitmap.Render(img, tran);
         bitmap.Invalidate();
         Stream stream = new MemoryStream();
         try
         {
            bitmap.SaveJpeg(stream, targetWidth, targetHeight, 0, 80);
            // Rewinds to the start because SaveJpeg leaves the position at the end, and
            // UpdateBackground copies from the current position.
            stream.Seek(0, SeekOrigin.Begin);
            BackgroundPhotoManager.Instance.UpdateBackground(stream);
         }
         finally
         {
            if (stream != null)
               stream.Dispose();
         }
      }

      #endregion

      #region Protected methods
      #endregion

      #region Private class properties & methods

      /// <summary>
      /// Raises only the slide's own subscribers, with the slide as sender; changes on the linked
      /// model reach the same handlers directly from that model.
      /// </summary>
      private void OnPropertyChanged(string property)
      {
         PropertyChangedEventHandler propertyChanged = SelfPropertyChanged;
         if (propertyChanged != null)
            propertyChanged(this, new PropertyChangedEventArgs(property));
      }

      #endregion

      #region Private class data

      private bool isSettingBackground;
      private bool isSaving;
      private bool isShowingDetails;
      private string newCommentText;

      /// <summary>
      /// Every handler added through the public PropertyChanged event, kept so they can be moved
      /// when the linked model changes.
      /// </summary>
      private event PropertyChangedEventHandler SelfPropertyChanged;
      #endregion

      #region Interface INotifyPropertyChanged

      /// <summary>
      /// Each handler is subscribed both to the linked model and to the private list. It therefore
      /// receives the model's changes directly and the slide's own changes through
      /// OnPropertyChanged.
      /// </summary>
      public event PropertyChangedEventHandler PropertyChanged
      {
         add
         {
            if (LinkedPhotoViewModel != null)
               LinkedPhotoViewModel.PropertyChanged += value;
            SelfPropertyChanged += value;
         }

         remove
         {
            if (LinkedPhotoViewModel != null)
               LinkedPhotoViewModel.PropertyChanged -= value;
            SelfPropertyChanged -= value;
         }
      }
      #endregion

      #region IPhotoProvider Members
      /// <summary>
      /// The IPhotoProvider members are explicit and forward to the linked model, like the public
      /// proxies.
      /// </summary>
      Uri IPhotoProvider.PhotoUrl
      {
         get
         {
            return LinkedPhotoViewModel.PhotoUrl;
         }
      }

      Stream IPhotoProvider.GetFromCache()
      {
         return LinkedPhotoViewModel.GetFromCache();
      }

      void IPhotoProvider.AddToCache(Stream stream)
      {
         LinkedPhotoViewModel.AddToCache(stream);
      }

      bool IPhotoProvider.CanUpdatePhotoSource()
      {
         return LinkedPhotoViewModel.CanUpdatePhotoSource();
      }

      void IPhotoProvider.UpdatePhotoSource(BitmapImage image)
      {
         LinkedPhotoViewModel.UpdatePhotoSource(image);
      }

      #endregion
   }
}
