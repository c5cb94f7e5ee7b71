/*
 * Keeps a per-user queue of photo uploads and runs them one at a time. Two lists move together:
 * the session's PhotoUpload records, which UploadManager saves, and the observable view models
 * bound by the UI; each method that adds or removes work changes both. LoadSession sets the user
 * and restores saved work, QueueUpload adds items, and Start creates an UploadContext that walks
 * the queue through asynchronous album calls until nothing is pending or Stop is called. The
 * failure count, the bindable properties and the progress and completion events all derive from
 * this shared state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using PicasaPhone.Data;
using PicasaPhone.Storage;

namespace PicasaPhone.ViewModels
{
    public class PhotoUploadScheduler : INotifyPropertyChanged
    {
        /// <summary>
        /// Main catalog
        /// </summary>
        private ICatalog mainCatalog;
        /// <summary>
        /// Current user id
        /// </summary>
        private string userId;
        /// <summary>
        /// Count of upload errors
        /// </summary>
        private int failedUploadCount = 0;
        /// <summary>
        /// Upload session containing uploads
        /// </summary>
        private PhotoUploadSession session = new PhotoUploadSession();
        /// <summary>
        /// Gets a list of PhotoUploadViewModels, ObservableCollection&lt;PhotoUploadViewModel&gt;
        /// </summary>
        private ObservableCollection<PhotoUploadViewModel> photoUploads = new ObservableCollection<PhotoUploadViewModel>();
        /// <summary>
        /// Created once in the constructor over photoUploads, so UI bindings see every change made
        /// through the private list.
        /// </summary>
        private ReadOnlyObservableCollection<PhotoUploadViewModel> readOnlyPhotoUploads;
        /// <summary>
        /// Current upload running
        /// </summary>
        private UploadContext uploadContext;
        private bool containsErrors;
        private bool hasUploads;
        private bool isUploading;
        private int uploadsCount;
        /// <summary>
        /// PropertyChanged event
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// UploadSessionProgressChanged event
        /// </summary>
        public event EventHandler<PhotoUploadSessionProgressEventArgs> UploadSessionProgressChanged;
        /// <summary>
        /// UploadSessionCompleted event
        /// </summary>
        public event EventHandler<PhotoUploadSessionCompletedEventArgs> UploadSessionCompleted;
        /// <summary>
        /// Constructor
        /// </summary>
        internal PhotoUploadScheduler(ICatalog mainCatalog)
        {
            this.mainCatalog = mainCatalog;
            // The setters raise PropertyChanged only on a change, and these values match the field
            // defaults, so construction raises no events.
            this.UploadsCount = 0;
            this.ContainsErrors = false;
            this.HasUploads = false;
            // Hooked before any item is added, so UploadsCount and HasUploads track the list from
            // its first change.
            this.photoUploads.CollectionChanged += PhotoUploads_CollectionChanged;
            this.readOnlyPhotoUploads = new ReadOnlyObservableCollection<PhotoUploadViewModel>(photoUploads);
        }
        /// <summary>
        /// Gets a list of PhotoUploadViewModels
        /// </summary>
        public ReadOnlyObservableCollection<PhotoUploadViewModel> PhotoUploads
        {
            get
            {
                // One read-only wrapper of the live collection; each new wrapper would subscribe to
                // the collection's changes for good.
                return readOnlyPhotoUploads;
            }
        }
        /// <summary>
        /// Gets or sets the failed upload count
        /// </summary>
        private int FailedUploadCount
        {
            get
            {
                return failedUploadCount;
            }
            set
            {
                failedUploadCount = value;
                // Negative results are clamped: a count of 0 decremented to -1 becomes 0, which
                // leaves ContainsErrors false.
                if (failedUploadCount < 0) failedUploadCount = 0;
                if (failedUploadCount == 0)
                {
                    this.ContainsErrors = false;
                }
                else
                {
                    this.ContainsErrors = true;
                }
            }
        }
        /// <summary>
        /// Gets whether the upload session encountered errors
        /// </summary>
        public bool ContainsErrors
        {
            get { return containsErrors; }
            private set
            {
                // Each of these setters raises PropertyChanged only when the value actually
                // changes.
                if (containsErrors != value)
                {
                    containsErrors = value;
                    this.OnPropertyChanged("ContainsErrors");
                }
            }
        }
        /// <summary>
        /// Gets whether there are uploads
        /// </summary>
        public bool HasUploads
        {
            get { return hasUploads; }
            private set
            {
                if (hasUploads != value)
                {
                    hasUploads = value;
                    this.OnPropertyChanged("HasUploads");
                }
            }
        }
        /// <summary>
        /// Gets whether we are uploading
        /// </summary>
        public bool IsUploading
        {
            get { return isUploading; }
            private set
            {
                if (isUploading != value)
                {
                    isUploading = value;
                    this.OnPropertyChanged("IsUploading");
                }
            }
        }
        /// <summary>
        /// Gets the upload count
        /// </summary>
        public int UploadsCount
        {
            get { return uploadsCount; }
            private set
            {
                if (uploadsCount != value)
                {
                    uploadsCount = value;
                    this.OnPropertyChanged("UploadsCount");
                }
            }
        }
        /// <summary>
        /// Load uploads for the current user from disk
        /// </summary>
        public void LoadSession()
        {
            // The user id read here is the key every later SaveSession writes under.
            userId = mainCatalog.LoginSession.UserID;
            FailedUploadCount = 0;
            // Clearing the view models fires CollectionChanged, resetting UploadsCount to 0 and
            // HasUploads to false before the saved items are re-added.
            photoUploads.Clear();
            // A user with no saved session starts an empty one, not the previous user's.
            this.session = new PhotoUploadSession();
            // Maps album id to its view model so each album is looked up in the catalog once; ids
            // with no album are not cached and are searched again for every item that uses them.
            Dictionary<string, AlbumViewModel> albumCache = new Dictionary<string, AlbumViewModel>();
            PhotoUploadSession session;
            if (UploadManager.Instance.TryGetUploadSession(userId, out session))
            {
                // Remove completed uploads since they are about to be deleted, don't bother to create view models for them
                for (int i = session.PhotoUploads.Count - 1; i >= 0; i--)
                {
                    if (session.PhotoUploads[i].UploadState == PhotoUploadState.Completed)
                    {
                        session.PhotoUploads.RemoveAt(i);
                    }
                }
                this.session = session;
                foreach (PhotoUpload photoUploadData in session.PhotoUploads)
                {
                    AlbumViewModel targetAlbum;
                    string targetAlbumId = photoUploadData.TargetAlbumId;
                    if (!albumCache.TryGetValue(targetAlbumId, out targetAlbum))
                    {
                        targetAlbum = mainCatalog.Albums.FirstOrDefault(a => a.Id == targetAlbumId);
                        if (targetAlbum != null)
                        {
                            albumCache.Add(targetAlbumId, targetAlbum);
                        }
                    }
                    // An upload whose album is not in the catalog is marked failed and counted,
                    // but kept so the user can see or remove it.
                    if (targetAlbum == null)
                    {
                        photoUploadData.UploadState = PhotoUploadState.Failed;
                    }
                    if (photoUploadData.UploadState == PhotoUploadState.Failed)
                    {
                        FailedUploadCount += 1;
                    }
                    // An item saved while Uploading was interrupted; PendingCheckExist makes the
                    // next run ask the album whether the file already arrived before sending it
                    // again.
                    if (photoUploadData.UploadState == PhotoUploadState.Uploading)
                    {
                        photoUploadData.UploadState = PhotoUploadState.PendingCheckExist;
                    }
                    this.photoUploads.Add(new PhotoUploadViewModel(photoUploadData, targetAlbum));
                }
            }
        }
        /// <summary>
        /// Save the photo uploads to disk
        /// </summary>
        public void SaveSession()
        {
            // Writes the whole session, with its current states, under the id set by LoadSession.
            UploadManager.Instance.UpdateUploadSession(userId, session);
        }
        /// <summary>
        /// Add a photo that is going to be shared (was shared from shell)
        /// </summary>
        public void QueueUploadToken(string targetAlbumId, string photoTokenId)
        {
            // The token id is prefixed into the path field, so shared photos travel through the
            // same queue as file paths.
            QueueUpload(targetAlbumId, PhotoUploadViewModel.PhotoTokenIdPrefix + photoTokenId);
        }
        /// <summary>
        /// Add an upload to the queue
        /// </summary>
        /// <param name="path">Path to image</param>
        /// <param name="targetAlbumId">Id of target album to upload to</param>
        public void QueueUpload(string targetAlbumId, string path)
        {
            PhotoUpload photoUploadData = new PhotoUpload()
            {
                TargetAlbumId = targetAlbumId,
                Path = path,
                UploadState = PhotoUploadState.Pending
            };
            // The album may be missing from the catalog; the item is still queued and is marked
            // failed when the upload run reaches it.
            AlbumViewModel targetAlbum = mainCatalog.Albums.FirstOrDefault(a => a.Id == targetAlbumId);
            session.PhotoUploads.Add(photoUploadData);
            // Adding the view model fires CollectionChanged, updating the counts and, during a
            // run, the progress total. The new item is neither saved nor started here.
            this.photoUploads.Add(new PhotoUploadViewModel(photoUploadData, targetAlbum));
        }
        /// <summary>
        /// Stops the current upload
        /// </summary>
        public void Stop()
        {
            if (uploadContext != null)
            {
                // The context flags itself stopped so its pending callbacks return early, and an
                // in-flight item goes back to PendingCheckExist.
                uploadContext.Stop();
                uploadContext = null;
                // The completion event reports stopped with no errors, and only if a run was
                // actually in progress.
                if (this.IsUploading)
                {
                    this.OnUploadSessionCompleted(false, true);
                    this.IsUploading = false;
                }
                // Saving happens only when a context existed; with none, Stop does nothing at all.
                SaveSession();
            }
        }
        /// <summary>
        /// Start the current upload
        /// </summary>
        public void Start()
        {
            // A new context is made for each run; starting is skipped while a run is active or the
            // queue is empty.
            if (this.HasUploads && !this.IsUploading)
            {
                uploadContext = new UploadContext(this);
                uploadContext.Start();
            }
        }
        /// <summary>
        /// Cancels the upload and all pending photo uploads
        /// </summary>
        public void CancelAll()
        {
            // Stopping first ends the running chain, so no callback acts on the items cleared
            // next; the empty session is then saved.
            this.Stop();
            this.session.PhotoUploads.Clear();
            this.photoUploads.Clear();
            this.FailedUploadCount = 0;
            this.SaveSession();
        }
        /// <summary>
        /// Removes a specific upload
        /// </summary>
        public void RemoveUpload(PhotoUploadViewModel item)
        {
            // Items not in the current list, such as view models from before a LoadSession, are
            // ignored.
            if (!this.PhotoUploads.Contains(item)) return;
            this.session.PhotoUploads.Remove(item.PhotoUploadData);
            this.photoUploads.Remove(item);
            // Only a failed item was included in FailedUploadCount, so only it lowers the count.
            if (item.UploadState == PhotoUploadState.Failed)
            {
                FailedUploadCount -= 1;
            }
            this.SaveSession();
        }
        /// <summary>
        /// Requeue failed upload
        /// </summary>
        public void ReQueueFailed(PhotoUploadViewModel photoUpload)
        {
            if (!this.PhotoUploads.Contains(photoUpload)) return;
            // Only failed items change: back to Pending, so GetNextUpload picks them up, with the
            // failure count lowered. Nothing is saved or started here; Start must be called to
            // upload them.
            if (photoUpload.UploadState == PhotoUploadState.Failed)
            {
                photoUpload.UploadState = PhotoUploadState.Pending;
                FailedUploadCount -= 1;
            }
        }
        /// <summary>
        /// Gets notified when a photo is uploaded
        /// </summary>
        private void OnPhotoUploaded(PhotoUploadViewModel photoUpload)
        {
            // Called from the upload chain on success, or when the album already holds the file;
            // the item leaves both lists, UploadManager records its path, and the shortened
            // session is saved.
            this.session.PhotoUploads.Remove(photoUpload.PhotoUploadData);
            this.photoUploads.Remove(photoUpload);
            UploadManager.Instance.SetUploaded(userId, photoUpload.PhotoUploadData.Path);
            SaveSession();
        }
        /// <summary>
        /// Returns the next upload to perform
        /// </summary>
        private PhotoUploadViewModel GetNextUpload()
        {
            // Returns the first item in list order that is Pending or PendingCheckExist; Failed
            // and Uploading items are skipped, and null means nothing is left to send.
            for (int idx = 0; idx < photoUploads.Count; ++idx)
            {
                PhotoUploadViewModel upload = PhotoUploads[idx];
                if (upload.UploadState == PhotoUploadState.Pending
                    || upload.UploadState == PhotoUploadState.PendingCheckExist)
                {
                    return upload;
                }
            }
            return null;
        }
        private void PhotoUploads_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Runs after every add, remove or clear on the view model list, including removals
            // made by OnPhotoUploaded during a run.
            this.UploadsCount = this.photoUploads.Count;
            this.HasUploads = this.photoUploads.Count > 0;
            // Recalculate UploadSessionProgressChanged
            if (this.IsUploading && this.uploadContext != null)
            {
                // Total equals uploads done so far plus the remaining non-failed ones. Example: at
                // index 3 with 5 items left and 1 failed, total = 3 + 5 - 1 - 1 = 6. The -1 avoids
                // counting the current item twice; once uploaded, the current item has left the list.
                int current = (e.Action == NotifyCollectionChangedAction.Remove && ((PhotoUploadViewModel)e.OldItems[0]).UploadState == PhotoUploadState.Uploading) ? 0 : 1;
                OnUploadSessionProgressChanged(
                    uploadContext.CurrentUploadIndex,
                    uploadContext.CurrentUploadIndex + this.photoUploads.Count - this.FailedUploadCount - current);
            }
        }
        private void OnUploadSessionProgressChanged(int current, int total)
        {
            // The handler is copied to a local first so an unsubscribe between the null check and
            // the call cannot leave a null delegate; the other raisers below do the same.
            EventHandler<PhotoUploadSessionProgressEventArgs> progressChanged = UploadSessionProgressChanged;
            if (progressChanged != null)
            {
                progressChanged(this, new PhotoUploadSessionProgressEventArgs(current, total));
            }
        }
        private void OnUploadSessionCompleted(bool containsErrors, bool stopped)
        {
            EventHandler<PhotoUploadSessionCompletedEventArgs> sessionCompleted = this.UploadSessionCompleted;
            if (sessionCompleted != null)
            {
                sessionCompleted(this, new PhotoUploadSessionCompletedEventArgs(containsErrors, stopped));
            }
        }
        private void OnPropertyChanged(string property)
        {
            PropertyChangedEventHandler h = this.PropertyChanged;
            if (h != null)
            {
                h(this, new PropertyChangedEventArgs(property));
            }
        }
        /// <summary>
        /// Handles the upload process in one session
        /// </summary>
        private class UploadContext
        {
            private PhotoUploadScheduler scheduler;
            /// <summary>
            /// Set by Stop; every step and callback checks it, so a stopped context makes no
            /// further changes beyond disposing a stream.
            /// </summary>
            private bool requestStop = false;
            /// <summary>
            /// Errors of this run only, reported in the completion event; the scheduler's
            /// FailedUploadCount also includes failures from earlier runs.
            /// </summary>
            private bool containsErrors = false;
            private PhotoUploadViewModel currentUpload;
            /// <summary>
            /// Gets the index of the current upload
            /// </summary>
            public int CurrentUploadIndex { get; private set; }
            /// <summary>
            /// Constructor
            /// </summary>
            public UploadContext(PhotoUploadScheduler scheduler)
            {
                this.scheduler = scheduler;
            }
            /// <summary>
            /// Runs the upload process
            /// </summary>
            public void Start()
            {
                this.requestStop = false;
                this.containsErrors = false;
                // CurrentUploadIndex counts the items started in this run, so it begins at 0 and
                // the first item becomes 1.
                this.CurrentUploadIndex = 0;
                UploadNext();
            }
            /// <summary>
            /// Stops the upload process
            /// </summary>
            public void Stop()
            {
                this.requestStop = true;
                if (this.currentUpload != null && this.currentUpload.UploadState == PhotoUploadState.Uploading)
                {
                    this.currentUpload.UploadState = PhotoUploadState.PendingCheckExist;
                }
            }
            /// <summary>
            /// Uploads the next photo
            /// </summary>
            private void UploadNext()
            {
                if (requestStop) return;
                this.currentUpload = scheduler.GetNextUpload();
                // An empty queue ends the run; the completion event fires only if this run had set
                // IsUploading, so a run that found nothing raises no events.
                if (currentUpload == null)
                {
                    // Nothing left to upload
                    if (scheduler.IsUploading)
                    {
                        scheduler.OnUploadSessionCompleted(this.containsErrors, false);
                        scheduler.IsUploading = false;
                    }
                    return;
                }
                this.CurrentUploadIndex += 1;
                scheduler.IsUploading = true;
                // Total is items started plus items still to go: with CurrentUploadIndex 1, 4
                // uploads and 1 failed, total = 1 + 4 - 1 - 1 = 3, the last -1 dropping the
                // current item that UploadsCount still includes.
                scheduler.OnUploadSessionProgressChanged(CurrentUploadIndex, CurrentUploadIndex + scheduler.UploadsCount - scheduler.FailedUploadCount - 1);
                try
                {
                    AlbumViewModel targetAlbum = currentUpload.TargetAlbum;
                    // A missing album fails the item at once and moves on synchronously.
                    if (targetAlbum == null)
                    {
                        OnPhotoUploadFailed();
                        UploadNext();
                        return;
                    }
                    // Read before the next line overwrites the state with Uploading.
                    bool needToQueryExist = (this.currentUpload.UploadState == PhotoUploadState.PendingCheckExist);
                    this.currentUpload.UploadState = PhotoUploadState.Uploading;
                    string fileName = Path.GetFileName(currentUpload.PhotoUploadData.Path);
                    if (needToQueryExist)
                    {
                        // A resumed item first asks the album whether a file with this name
                        // exists; if so it is treated as uploaded without sending the data.
                        targetAlbum.QueryExist(fileName, (bool exist, Exception e) =>
                        {
                            // A Stop issued while the query was outstanding ends the chain here.
                            if (requestStop) return;
                            try
                            {
                                if (exist)
                                {
                                    // Photo exists, don't bother upload, directly go to next
                                    scheduler.OnPhotoUploaded(currentUpload);
                                    UploadNext();
                                }
                                else
                                {
                                    UploadPhoto(fileName, targetAlbum, currentUpload,
                                        () =>
                                        {
                                            UploadNext();
                                        });
                                }
                            }
                            catch (Exception)
                            {
                                // An exception while handling the query result fails the item and
                                // the chain continues with the next one.
                                OnPhotoUploadFailed();
                                UploadNext();
                            }
                        });
                    }
                    else
                    {
                        UploadPhoto(fileName, targetAlbum, currentUpload,
                            () =>
                            {
                                UploadNext();
                            });
                    }
                }
                catch (Exception)
                {
                    // Synchronous exceptions, such as from resolving the file name or opening the
                    // stream, fail the current item and the chain moves on.
                    OnPhotoUploadFailed();
                    UploadNext();
                }
            }
            private void OnPhotoUploadFailed()
            {
                // Marks the current item failed and counts it both in the scheduler, which sets
                // ContainsErrors, and in this run's error flag.
                currentUpload.UploadState = PhotoUploadState.Failed;
                scheduler.FailedUploadCount += 1;
                this.containsErrors = true;
            }
            /// <summary>
            /// Upload the photo
            /// </summary>
            private void UploadPhoto(string fileName, AlbumViewModel targetAlbum, PhotoUploadViewModel photoUpload, Action completed)
            {
                // The stream stays open until the AddPhoto callback, which disposes it before
                // anything else, even after a stop.
                Stream photoStream = photoUpload.GetPhotoStream();
                targetAlbum.AddPhoto(
                    fileName,
                    photoStream,
                    (Exception e, string photoId) =>
                    {
                        photoStream.Dispose();
                        // After a stop, completed is not called, so the chain ends with the item
                        // left in the state Stop gave it.
                        if (requestStop) return;
                        if (e != null)
                        {
                            // The same failure marking as OnPhotoUploadFailed, applied to the item
                            // passed in.
                            photoUpload.UploadState = PhotoUploadState.Failed;
                            scheduler.FailedUploadCount += 1;
                            this.containsErrors = true;
                        }
                        else
                        {
                            scheduler.OnPhotoUploaded(photoUpload);
                        }
                        // completed continues the chain with UploadNext.
                        if (completed != null)
                        {
                            completed();
                        }
                    });
            }
        }
    }
}
