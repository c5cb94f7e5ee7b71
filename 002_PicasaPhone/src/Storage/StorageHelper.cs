using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using CommonLibrary;

namespace PicasaPhone.Storage
{
   internal static class StorageHelper
   {
      public static bool IsFilePathLong(string path)
      {
         // Isolated storage API imposes a limit of 258 characters for full path.
         // There is [MaxPath]/2 (=259/2) UTF16 chars for userName. Then, this
         // code allocates Max(10, GdataPhotoId.Length) for photoName.
         return path.Length >= 248;
      }

      #region Read methods

      public static bool TryGet<T>(string path, out T @object)
         where T : class, ISerializeBinary
      {
         using (IsolatedStorageFile set = IsolatedStorageFile.GetUserStoreForApplication())
         {
            try
            {
               if (!IsFilePathLong(path) && set.FileExists(path))
               {
                  using (IsolatedStorageFileStream fileStream = set.OpenFile(path, FileMode.Open))
                  using (BinaryReader r = new BinaryReader(fileStream))
                  {
                     string typeName = r.ReadString();
                     T obj = Activator.CreateInstance<T>();
                     obj.Load(typeName, r);
                     @object = obj;
                  }
                  return true;
               }
            }
            catch (Exception)
            {
            }
         }
         @object = null;
         return false;
      }

      public static bool TryGet(string path, out Stream stream)
      {
         using (IsolatedStorageFile set = IsolatedStorageFile.GetUserStoreForApplication())
         {
            try
            {
               stream = set.OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
               return true;
            }
            catch (Exception)
            {
            }
         }
         stream = null;
         return false;
      }

      public static bool TryGet(string path, out PhotoCacheStream stream)
      {
         using (IsolatedStorageFile set = IsolatedStorageFile.GetUserStoreForApplication())
         {
            IsolatedStorageFileStream file = null;
            try
            {
               file = set.OpenFile(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
               stream = new PhotoCacheStream(file);
               return true;
            }
            catch (Exception)
            {
               // A file whose key cannot be read is closed again.
               if (file != null)
                  file.Dispose();
            }
         }
         stream = null;
         return false;
      }
      #endregion

      #region UpdateCache methods

      public static void Update<T>(string path, T @object)
         where T : class, ISerializeBinary
      {
         using (IsolatedStorageFile set = IsolatedStorageFile.GetUserStoreForApplication())
         {
            try
            {
               string folderPath = Path.GetDirectoryName(path);
               if (!set.DirectoryExists(folderPath))
                  set.CreateDirectory(folderPath);
               using (IsolatedStorageFileStream fileStream = set.CreateFile(path))
               {
                  ISerializeBinary bin = @object;
                  using (BinaryWriter w = new BinaryWriter(fileStream))
                  {
                     w.Write(bin.FileVersion);
                     bin.Save(w);
                     w.Flush();
                  }
               }
            }
#if DEBUG
            catch (Exception ex)
            {
               Debug.WriteLine("UpdateCache failed: '{0}'", ex.Message);
            }
#else
            catch (Exception)
            {
            }
#endif
         }
      }

      public static void Update(string path, Stream stream)
      {
         Update(path, null, stream);
      }

      public static void Update(string path, string key, Stream stream)
      {
         using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
         {
            try
            {
               using (IsolatedStorageFileStream targetStream = isoFile.OpenFile(path, System.IO.FileMode.Create /* Overwrite existing */, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
               {
                  // Note: IsolatedStorageFileStream will be closed by System.IO.BinaryWriter

                  // Write key before the data
                  BinaryWriter bw = null;
                  try
                  {
                     if (key != null)
                     {
                        bw = new BinaryWriter(targetStream);
                        BinaryStoreHelpers.WriteSafeString(bw, key);
                     }

                     stream.CopyTo(targetStream);
                  }
                  finally
                  {
                     if (bw != null)
                        bw.Dispose();
                  }
               }
            }
            catch (Exception)
            {
               // A partly written file would later be read as a whole photo.
               Delete(path);
            }
         }
      }
      #endregion

      #region Delete methods

      public static void Delete(string path)
      {
         using (IsolatedStorageFile set = IsolatedStorageFile.GetUserStoreForApplication())
         {
            try
            {
               set.DeleteFile(path);
            }
            catch (Exception)
            {
            }
         }
      }
      #endregion
   }
}
