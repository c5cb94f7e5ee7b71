/*
 * Wraps a contact record for display, exposing its title, its nickname and a 96x96 thumbnail view
 * model. The thumbnail is built from the contact's URL when that URL is absolute and not a GIF;
 * otherwise a bundled "No Picture" image is used. The static key groups contacts by the first
 * letter of the nickname. DeleteCache clears the thumbnail cache and the photo cache entries
 * stored under the contact's title.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using PicasaPhone.Storage;

namespace PicasaPhone.ViewModels
{
   public class ContactViewModel : INotifyPropertyChanged
   {
      #region Setup

      public ContactViewModel(PicasaPhone.Data.Contact personData)
      {
         this.personData = personData;
         InitFromData();
      }

      public void InitFromData()
      {
         Uri thumbnailUri;
         // Uri.TryCreate rejects relative or malformed URLs. The extension check ignores case, so
         // both "a.GIF" and "a.gif" fall back to the placeholder.
         if (Uri.TryCreate(personData.ThumbnailUrl, UriKind.Absolute, out thumbnailUri) &&
            Path.GetExtension(thumbnailUri.AbsolutePath).ToLowerInvariant() != ".gif")
         {
            Thumbnail = new ThumbnailViewModel("default", "friends",
                  new PicasaPhone.Data.Thumbnail { Width = 96, Height = 96, Url = thumbnailUri.AbsoluteUri });
         }

         // If InitFromData runs again after a URL is rejected, the thumbnail already set is kept.
         if (Thumbnail == null)
            Thumbnail = GetNoPictureThumbnail();
      }

      private ThumbnailViewModel GetNoPictureThumbnail()
      {
         // Third-party thumbnails are not available. We use the "No Picture" thumbnail.
         ThumbnailViewModel newThumbnail = new ThumbnailViewModel("default", "friends",
                  new PicasaPhone.Data.Thumbnail { Width = 96, Height = 96 });
         // A new BitmapImage is created each time because a BitmapImage
         // throws "ArgumentException: The BitmapImage has already been created"
         // when it is used more than once.
         BitmapImage bitmapImage = new BitmapImage(new Uri(@"/Images/NoPicture.png", UriKind.Relative));
         newThumbnail.Source = bitmapImage;
         return newThumbnail;
      }

      #endregion

      #region Properties

      public string Title
      {
         get
         {
            return personData.Title;
         }
      }

      public string Nickname
      {
         get
         {
            return personData.Nickname;
         }
      }

      public ThumbnailViewModel Thumbnail
      {
         get { return thumbnail; }
         private set
         {
            if (thumbnail != value)
            {
               thumbnail = value;

               OnPropertyChanged("Thumbnail");
            }
         }
      }
      #endregion

      #region GetFirstName

      /// <summary>
      /// Example: the nickname "Anna" gives "a", while "7up" or "Émile" gives "#". A null or empty
      /// nickname leaves c as '\0', which is below 'a' and so also gives "#".
      /// </summary>
      public static string GetFirstNameKey(ContactViewModel contact)
      {
         char c = '\0';
         if (!string.IsNullOrEmpty(contact.Nickname))
            c = char.ToLower(contact.Nickname[0]);

         if (c < 'a' || c > 'z')
            c = '#';

         return c.ToString();
      }

      #endregion

      internal void DeleteCache()
      {
         Thumbnail.DeleteCache();
         // Removes every photo cache entry matched by the contact's Title.
         PhotoCacheManager.Instance.RemoveAll(Title);
      }

      #region Private Members
      private PicasaPhone.Data.Contact personData;

      private ThumbnailViewModel thumbnail;
      #endregion

      #region Interface INotifyPropertyChanged

      public event PropertyChangedEventHandler PropertyChanged;

      #endregion

      #region OnPropertyChanged

      private void OnPropertyChanged(string property)
      {
         PropertyChangedEventHandler propertyChanged = PropertyChanged;
         if (propertyChanged != null)
            propertyChanged(this, new PropertyChangedEventArgs(property));
      }

      #endregion
   }
}
