/*
 * Records, for each user, which local picture paths have been uploaded, and stores each user's
 * upload session. Both are kept as files in a folder named by the user id and accessed through
 * StorageHelper. Sessions are read or written on every call. The history catalog is held in memory
 * for one user at a time, gains entries through SetUploaded, and is written back only when
 * FlushUploadHistory runs while there are unsaved additions. Callers reach the class through the
 * lazily created singleton Instance.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using PicasaPhone.Data;

namespace PicasaPhone.Storage
{
	public class UploadManager
	{
		/// <summary>
		/// In both patterns, {0} is replaced by the user id, so each user gets their own folder.
		/// </summary>
		private const string UploadHistoryFile = @"{0}\uploadhistory.bin";
		private const string UploadSessionFile = @"{0}\uploadsession.bin";

		/// <summary>
		/// The user whose history is currently in uploadHistoryCatalog; a call with a different id
		/// loads that user's history instead.
		/// </summary>
		private string historyCatalogUserId;
		/// <summary>
		/// Set by SetUploaded when a new path is added and cleared after the catalog is written.
		/// </summary>
		private bool isHistoryCatalogDirty;
		private PhotoUploadHistoryCatalog uploadHistoryCatalog;

		private static UploadManager instance;

		/// <summary>
		/// Singleton instance.
		/// </summary>
		public static UploadManager Instance
		{
			get
			{
				// The instance is created on first access.
				if (instance == null) instance = new UploadManager();
				return instance;
			}
		}

		private UploadManager()
		{
		}

        /// <summary>
        /// Try get an instance of <see cref="PhotoUploadSession"/> for the specified user id.
        /// </summary>
        public bool TryGetUploadSession(string userId, out PhotoUploadSession session)
        {
            string path = GetUploadSessionPath(userId);
            return StorageHelper.TryGet<PhotoUploadSession>(path, out session);
        }

        /// <summary>
        /// Update (or create) session catalog for the user.
        /// </summary>
        public void UpdateUploadSession(string userId, PhotoUploadSession session)
        {
            string path = GetUploadSessionPath(userId);
            StorageHelper.Update<PhotoUploadSession>(path, session);
        }

		private static string GetUploadSessionPath(string userId)
		{
            //"{userId}\uploadsession.bin"
			return String.Format(UploadSessionFile, userId);
		}


        /// <summary>
        /// Save current status of upload history.
        /// </summary>
		public static void FlushUploadHistory()
		{
            // Nothing is written if Instance was never accessed, because no catalog can have been
            // loaded or changed.
            if (instance != null)
            {
                instance.UpdateUploadHistory();
            }
		}

        /// <summary>
        /// Check if a local picture file was already uploaded or not.
        /// </summary>
		public bool CheckUploaded(string userId, string path)
		{
			InitHistoryCatalog(userId);

            var item = new UploadHistoryItem() { Path = path };
            return uploadHistoryCatalog.ContainsItem(item);
		}

        /// <summary>
        /// Store status of uploading picture.
        /// </summary>
        public void SetUploaded(string userId, string path)
        {
			InitHistoryCatalog(userId);

            var item = new UploadHistoryItem() { Path = path };
			// Only new paths are added, which keeps duplicates out and leaves the dirty flag alone
			// when a path is already recorded.
			if (!uploadHistoryCatalog.ContainsItem(item))
			{
				uploadHistoryCatalog.AddItem(item);
                isHistoryCatalogDirty = true;
			}
        }


		private void InitHistoryCatalog(string userId)
		{
			// Loads from storage when nothing is cached or when userId differs from the cached
			// user. If TryGet fails, an empty catalog is started.
			if (uploadHistoryCatalog == null || !String.Equals(userId, historyCatalogUserId))
			{
				//履歴が未作成だったら新しい履歴を作成する。
				var path = GetUploadHistoryPath(userId);
				if (!StorageHelper.TryGet<PhotoUploadHistoryCatalog>(path, out uploadHistoryCatalog))
				{
					uploadHistoryCatalog = new PhotoUploadHistoryCatalog();
				}
				historyCatalogUserId = userId;
			}
		}

		private void UpdateUploadHistory()
		{
			// Writing needs a cached user id to build the path, and a clean catalog is not written
			// again.
			if (isHistoryCatalogDirty && !String.IsNullOrEmpty(historyCatalogUserId))
			{
                var path = GetUploadHistoryPath(historyCatalogUserId);
                StorageHelper.Update<PhotoUploadHistoryCatalog>(path, uploadHistoryCatalog);

                isHistoryCatalogDirty = false;
			}
		}

		private static string GetUploadHistoryPath(string userId)
		{
            //"{userId}\uploadhistory.bin"
			return String.Format(UploadHistoryFile, userId);
		}
	}
}
