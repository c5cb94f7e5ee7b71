/*
 * Keeps the recent news catalog in one fixed isolated storage file behind a lazily created
 * singleton. Reading and writing go through StorageHelper using that path, and DeleteCache removes
 * the file only if it exists.
 */
using System.IO.IsolatedStorage;
using PicasaPhone.Data;

namespace PicasaPhone.Storage
{
    internal class RecentNewsCacheManager
    {
        private const string NewsFile = @"default\recent_news.bin";

        private static RecentNewsCacheManager instance;

        /// <summary>
        /// Creates the instance on first access, with no locking.
        /// </summary>
        public static RecentNewsCacheManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new RecentNewsCacheManager();
                }

                return instance;
            }
        }

        private RecentNewsCacheManager()
        {
        }

        public void DeleteCache()
        {
            string filename = NewsFile;
            // The store is disposed after use, and a file that is not there is simply left alone.
            using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isolatedStorage.FileExists(filename))
                {
                    isolatedStorage.DeleteFile(filename);
                }
            }
        }

        public bool TryGetNews(out NewsCatalog news)
        {
            string filename = NewsFile;
            // Returns StorageHelper's result for the file, so callers must check the boolean
            // before using news.
            return StorageHelper.TryGet<NewsCatalog>(filename, out news);
        }

        public void UpdateNews(NewsCatalog news)
        {
            string filename = NewsFile;
            StorageHelper.Update<NewsCatalog>(filename, news);
        }
    }
}
