/*
 * A single lazily created object that maps a user id to cached album and photo catalog files in
 * isolated storage, and leaves reading and writing to StorageHelper. Each user's files sit under a
 * folder made by combining the user id with "Albums". It holds albums.bin for the album list and
 * one album_{albumId}.bin per album. DeleteCache empties that folder.
 */
using System.IO;
using System.IO.IsolatedStorage;
using PicasaPhone.Data;

namespace PicasaPhone.Storage
{
    internal class AlbumsCacheManager
    {
        private const string StorageDirectory = "Albums";
        private const string AlbumsFile = "albums.bin";
        private const string PhotosFile = "album_{0}.bin";
        
        private static AlbumsCacheManager instance;

        public static AlbumsCacheManager Instance
        {
            get
            {
                // The instance is created on first access. This also runs the directory check in
                // the constructor.
                if (instance == null)
                {
                    instance = new AlbumsCacheManager();
                }

                return instance;
            }
        }

        private AlbumsCacheManager()
        {
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // This creates an "Albums" directory at the store root. The per-user paths below
                // combine the user id with "Albums".
                if (!storage.DirectoryExists(StorageDirectory))
                {
                    storage.CreateDirectory(StorageDirectory);
                }
            }
        }

        /// <summary>
        /// The body is empty, so a call through Instance only makes sure the object is constructed.
        /// </summary>
        public void Init()
        {
        }

        /// <summary>
        /// Deletes every file that matches *.* directly inside the user's cache folder.
        /// Subdirectories and the folder itself are left, and a missing folder deletes nothing.
        /// </summary>
        public void DeleteCache(string userId)
        {
            string filePath = GetUserPath(userId);
            using (var storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (storage.DirectoryExists(filePath))
                {
                    foreach (string file in storage.GetFileNames(Path.Combine(filePath, "*.*")))
                    {
                        // GetFileNames returns bare names, so the folder path is joined back on
                        // before deleting.
                        storage.DeleteFile(Path.Combine(filePath, file));
                    }
                }
            }
        }

        private string GetUserPath(string userId)
        {
            return Path.Combine(userId, StorageDirectory);
        }

        private string GetAlbumsPath(string userId)
        {
            string root = GetUserPath(userId);
            return Path.Combine(root, AlbumsFile);
        }

        public bool TryGetAlbums(string userId, out AlbumCatalog albums)
        {
            string path = GetAlbumsPath(userId);
            return StorageHelper.TryGet<AlbumCatalog>(path, out albums);
        }

        public void UpdateAlbums(string userId, AlbumCatalog albums)
        {
            string path = GetAlbumsPath(userId);
            StorageHelper.Update<AlbumCatalog>(path, albums);
        }

        public bool TryGetPhotos(string userId, string albumId, out PhotosCatalog photos)
        {
            string root = GetUserPath(userId);
            // For example, user "default" and album "42" give the path made from "default",
            // "Albums" and "album_42.bin".
            string path = Path.Combine(root, string.Format(PhotosFile, albumId));
            return StorageHelper.TryGet<PhotosCatalog>(path, out photos);
        }

        public void UpdatePhotos(string userId, string albumId, PhotosCatalog photos)
        {
            string root = GetUserPath(userId);
            string path = Path.Combine(root, string.Format(PhotosFile, albumId));
            StorageHelper.Update<PhotosCatalog>(path, photos);
        }
    }
}
