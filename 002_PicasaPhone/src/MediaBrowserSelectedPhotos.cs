/*
 * Holds the paths of photos chosen in a media browser; the list starts empty.
 */
using System.Collections.Generic;

namespace PicasaPhone
{
   public class MediaBrowserSelectedPhotos
   {
      public List<string> Paths { get; set; }

      public MediaBrowserSelectedPhotos()
      {
         Paths = new List<string>();
      }
   }
}
