/*
 * Lazily created single instance that reads, replaces and deletes the one background image kept at
 * a fixed path in the application's isolated storage, handing the file work to StorageHelper.
 * Reading checks that the file exists first and turns any exception into a false result with a
 * null stream.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows;
using CommonLibrary;

namespace PicasaPhone.Storage
{
   /// <summary>
   /// Manages the background photo in the isolated storage.
   /// </summary>
   public class BackgroundPhotoManager
   {
      private const string BackgroundFile = @"default\background.jpg";

      public static BackgroundPhotoManager Instance
      {
         get
         {
            if (instance == null)
               instance = new BackgroundPhotoManager();
            return instance;
         }
      }

      private BackgroundPhotoManager()
      {
      }

      /// <summary>
      /// Returns true with an open read stream that the caller then owns, or false with a null
      /// stream when the file is missing or cannot be opened.
      /// </summary>
      public bool TryGetBackground(out Stream stream)
      {
         try
         {
            using (IsolatedStorageFile optimizedIso = IsolatedStorageFile.GetUserStoreForApplication())
            {
               if (!optimizedIso.FileExists(BackgroundFile))
               {
                  stream = null;
                  return false;
               }
            }

            return StorageHelper.TryGet(BackgroundFile, out stream);
         }
         catch (Exception)
         {
            stream = null;
            return false;
         }
      }

      public void UpdateBackground(Stream stream)
      {
         StorageHelper.Update(BackgroundFile, stream);
      }


      public void DeleteBackground()
      {
         StorageHelper.Delete(BackgroundFile);
      }

      private static BackgroundPhotoManager instance;
   }
}
