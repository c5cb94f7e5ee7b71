/*
 * Keeps downloaded full-size photos and thumbnails in isolated storage as a single shared
 * instance, with one size-limited catalog for each kind and the files spread over 100 numbered
 * folders under "Photos". Each lookup or change builds a key from user, album and item, locks the
 * matching catalog, and reads or writes the file at the path derived from the catalog entry
 * through StorageHelper. A cached file is returned only when its catalog entry exists, the photo
 * version matches, and the key stored in the file equals the requested key. Otherwise the entry is
 * dropped. Removal by user or album takes both locks in a fixed order.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;


namespace PicasaPhone.Storage
{
    /// <summary>
    /// Manages photo cache.
    /// </summary>
    
    class PhotoCacheManager
    {
        /// <summary>
        /// Root folder for every cached file and the leading part of every cache key, so the key
        /// helpers and the storage path helpers both depend on it.
        /// </summary>
        private const string StorageDirectory = "Photos";
        /// <summary>
        /// The prefixes keep a thumbnail key and a photo key for the same name apart, and are also
        /// put in front of stored file names.
        /// </summary>
        private const string ThumbnailPrefix = "t";
        private const string PhotoPrefix = "p";
        private const string PhotoCacheCatalogPath = "photoCatalog.bin";
        private const string ThumbCacheCatalogPath = "thumbCatalog.bin";

        /// <summary>
        /// Byte limits handed to each catalog when it is loaded or created.
        /// </summary>
        public const int DefaultPhotoCacheCapacity = 20000000; //20 mb
        public const int DefaultThumbCacheCapacity = 10000000; //10 mb

        /// <summary>
        /// Created on first access to Instance. The static Flush methods read this field directly
        /// so that they never create the manager.
        /// </summary>
        private static PhotoCacheManager instance;
        private PhotoCacheCatalog photoCacheCatalog;
        private PhotoCacheCatalog thumbCacheCatalog;

        public static PhotoCacheManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new PhotoCacheManager();
                }

                return instance;
            }
        }

        /// <summary>
        /// Loads or creates both catalogs, then makes sure the root folder and its subfolders "0"
        /// to "99" exist. The count of 100 must match the modulus in GetDirectory, or files would
        /// be written to folders that were never created.
        /// </summary>
        private PhotoCacheManager()
        {
            photoCacheCatalog = PhotoCacheCatalog.GetCache(PhotoCacheCatalogPath, DefaultPhotoCacheCapacity);
            thumbCacheCatalog = PhotoCacheCatalog.GetCache(ThumbCacheCatalogPath, DefaultThumbCacheCapacity);

            using (IsolatedStorageFile folder = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!folder.DirectoryExists(StorageDirectory))
                {
                    folder.CreateDirectory(StorageDirectory);
                }

                for (int i = 0; i < 100; i++)
                {
                    string path = Path.Combine(StorageDirectory, i.ToString());
                    if (!folder.DirectoryExists(path))
                    {
                        folder.CreateDirectory(path);
                    }
                }
            }
        }

        /// <summary>
        /// Empty; calling it only forces Instance to construct the manager and prepare storage.
        /// </summary>
        public void Init()
        {
        }

        /// <summary>
        /// Writes the thumbnail catalog out under its lock, and does nothing if the manager was
        /// never created.
        /// </summary>
        public static void FlushThumbCacheCatalog()
        {
            if (instance != null)
            {
                lock (instance.thumbCacheCatalog)
                {
                    instance.thumbCacheCatalog.FlushCacheCatalog();
                }
            }
        }

        public static void FlushPhotoCacheCatalog()
        {
            if (instance != null)
            {
                lock (instance.photoCacheCatalog)
                {
                    instance.photoCacheCatalog.FlushCacheCatalog();
                }
            }
        }

        #region Photos
        /// <summary>
        /// Returns a readable stream for a cached photo only if the catalog entry's version equals
        /// imageVersion and the stored file carries the same key. Any other outcome for an existing
        /// entry removes it, so a stale or mismatched file is not looked up again. For example, an
        /// entry saved at version 3 and asked for at version 4 is removed and the method returns
        /// false.
        /// </summary>
        public bool TryGetPhoto(string userId, string albumId, string photoId, long imageVersion, out Stream stream)
        {
            var key = GetPhotoCacheKey(userId, albumId, photoId);
            lock (photoCacheCatalog)
            {
                CacheEntry entry;
                if (photoCacheCatalog.TryGetCacheEntry(key, true, out entry))
                {
                    if (entry.Version == imageVersion)
                    {
                        string path = GetPhotoStoragePath(entry);
                        PhotoCacheStream pcs;
                        if (StorageHelper.TryGet(path, out pcs) && pcs.Key == key)
                        {
                            stream = pcs;
                            return true;
                        }
                    }
                    //Clear Entry
                    photoCacheCatalog.RemoveEntry(key);
                }

                stream = null;
                return false;
            }
        }

        /// <summary>
        /// Registers the entry first, using the stream length as its size, because the storage path
        /// comes from the returned entry. The file is then written with the key embedded, which
        /// TryGetPhoto checks later. Write errors are caught here, so the catalog entry stays.
        /// </summary>
        public void AddPhoto(string userId, string albumId, string photoId, long imageVersion, Stream stream)
        {
            var key = GetPhotoCacheKey(userId, albumId, photoId);
            lock (photoCacheCatalog)
            {
                CacheEntry entry = photoCacheCatalog.AddEntry(key, (int)stream.Length, imageVersion);
                try
                {
                    string path = GetPhotoStoragePath(entry);
                    StorageHelper.Update(path, key, stream);
                }
                catch (Exception ex) { }
            }
        }

        public void RemovePhoto(string userId, string albumId, string photoId)
        {
            var key = GetPhotoCacheKey(userId, albumId, photoId);
            lock (photoCacheCatalog)
            {
                photoCacheCatalog.RemoveEntry(key);
            }
        }

        #endregion

        #region Thumbs
        /// <summary>
        /// Thumbnails carry no version, so only the entry's existence and the stored key are
        /// checked. The lookup and the entry removal happen under the thumbnail lock.
        /// </summary>
        public bool TryGetThumbnail(string userId, string albumId, string name, out Stream stream)
        {
            var key = GetThumbnailCacheKey(userId, albumId, name);
            lock (thumbCacheCatalog)
            {
                CacheEntry entry;
                if (thumbCacheCatalog.TryGetCacheEntry(key, true, out entry))
                {
                    string path = GetThumbnailStoragePath(entry);
                    PhotoCacheStream pcs;
                    if (StorageHelper.TryGet(path, out pcs) && pcs.Key == key)
                    {
                        stream = pcs;
                        return true;
                    }
                    thumbCacheCatalog.RemoveEntry(key);
                }
            }
            stream = null;
            return false;
        }

        public void AddThumbnail(string userId, string albumId, string name, Stream stream)
        {
            var key = GetThumbnailCacheKey(userId, albumId, name);
            lock (thumbCacheCatalog)
            {
                // Thumbnails are always stored with version 0.
                CacheEntry entry = thumbCacheCatalog.AddEntry(key, (int)stream.Length, 0L);
                try
                {
                    string path = GetThumbnailStoragePath(entry);
                    StorageHelper.Update(path, key, stream);
                }
                catch (Exception ex) { }
            }
        }
        #endregion

        #region Remove
        public void RemoveThumbnail(string userId, string albumId, string name)
        {
            var key = GetThumbnailCacheKey(userId, albumId, name);
            lock (thumbCacheCatalog)
            {
                thumbCacheCatalog.RemoveEntry(key);
            }
        }

        /// <summary>
        /// Drops every photo and thumbnail entry filed under the user key. The photo lock is taken
        /// before the thumbnail lock, in the same order as the album overload, so the two cannot
        /// hold one lock each while waiting on the other.
        /// </summary>
        public void RemoveAll(string userId)
        {
            var userKey = GetUserCacheKey(userId);
            lock (photoCacheCatalog)
            {
                lock (thumbCacheCatalog)
                {
                    photoCacheCatalog.RemoveEntries(userKey);
                    thumbCacheCatalog.RemoveEntries(userKey);
                }
            }
        }

        /// <summary>
        /// Same as the user overload, but it uses the album key, which is the user key with the
        /// album id appended.
        /// </summary>
        public void RemoveAll(string userId, string albumId)
        {
            var albumKey = GetAlbumCacheKey(userId, albumId);
            lock (photoCacheCatalog)
            {
                lock (thumbCacheCatalog)
                {
                    photoCacheCatalog.RemoveEntries(albumKey);
                    thumbCacheCatalog.RemoveEntries(albumKey);
                }
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Picks one of the 100 subfolders from a hash of the entry path, so a given path always
        /// maps to the same folder.
        /// </summary>
        private static string GetDirectory(CacheEntry entry)
        {
            // A hash of the path's characters, the same in every run (string.GetHashCode is not).
            // It is unsigned, so it never reaches Math.Abs(int.MinValue), which throws
            // OverflowException; for example, a hash of 1234 gives folder "34".
            uint hash = 0;
            foreach (char c in entry.Path)
            {
                hash = hash * 31 + c;
            }
            string dir = (hash % 100).ToString();
            return Path.Combine(StorageDirectory, dir);
        }

        /// <summary>
        /// An entry path that already begins with the root folder is treated as a full storage
        /// path. Any other path is placed in its hashed folder with the photo prefix in front of
        /// it.
        /// </summary>
        private static string GetPhotoStoragePath(CacheEntry entry)
        {
            if (entry.Path.StartsWith(StorageDirectory))
            {
                return entry.Path;
            }

            var dir = GetDirectory(entry);
            var photoPath = Path.Combine(dir, PhotoPrefix + entry.Path);

            return photoPath;
        }

        private static string GetThumbnailStoragePath(CacheEntry entry)
        {
            if (entry.Path.StartsWith(StorageDirectory))
            {
                return entry.Path;
            }

            var dir = GetDirectory(entry);
            var photoPath = Path.Combine(dir, ThumbnailPrefix + entry.Path);

            return photoPath;
        }

        private static string GetUserCacheKey(string userId)
        {
            var userKey = Path.Combine(StorageDirectory, userId);
            return userKey;
        }

        private static string GetAlbumCacheKey(string userId, string albumId)
        {
            var userKey = GetUserCacheKey(userId);
            var albumKey = Path.Combine(userKey, albumId);
            return albumKey;
        }

        /// <summary>
        /// For user "u", album "a" and name "x", Path.Combine yields Photos, u, a, tx joined by the
        /// path separator, and the photo key for the same values ends in px.img.
        /// </summary>
        private static string GetThumbnailCacheKey(string userId, string albumId, string name)
        {
            var albumKey = GetAlbumCacheKey(userId, albumId);
            var key = Path.Combine(albumKey, ThumbnailPrefix + name);
            return key;
        }

        private static string GetPhotoCacheKey(string userId, string albumId, string name)
        {
            var albumKey = GetAlbumCacheKey(userId, albumId);
            var key = Path.Combine(albumKey, PhotoPrefix + name + ".img");
            return key;
        }

        #endregion
    }
}
