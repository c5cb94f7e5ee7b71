/*
 * Page view model over a PhotoUploadScheduler that forwards removal and cancellation and requeues
 * failed uploads. Requeuing touches only items whose state is Failed, and the scheduler is started
 * only after at least one requeue.
 */
namespace PicasaPhone.ViewModels
{
    public class PhotoUploadStatusViewModel : PageViewModel
    {
        public PhotoUploadStatusViewModel(PhotoUploadScheduler photoUploadScheduler)
        {
            this.PhotoUploadScheduler = photoUploadScheduler;
        }

        public PhotoUploadScheduler PhotoUploadScheduler { get; private set; }

        public void RemoveUpload(PhotoUploadViewModel uploadItem)
        {
            this.PhotoUploadScheduler.RemoveUpload(uploadItem);
        }

        /// <summary>
        /// Requeues every failed upload but starts the scheduler once, and not at all when none had
        /// failed.
        /// </summary>
        public void ReUploadAllFailed()
        {
            bool atLeastOneUploadAdded = false;
            foreach (PhotoUploadViewModel upload in this.PhotoUploadScheduler.PhotoUploads)
            {
                if (upload.UploadState == Data.PhotoUploadState.Failed)
                {
                    atLeastOneUploadAdded = true;
                    this.PhotoUploadScheduler.ReQueueFailed(upload);
                }
            }

            if (atLeastOneUploadAdded)
                this.PhotoUploadScheduler.Start();
        }

        /// <summary>
        /// Items in any other state are ignored, so the scheduler is not started for them.
        /// </summary>
        public void ReUploadFailed(PhotoUploadViewModel item)
        {
            if (item.UploadState == Data.PhotoUploadState.Failed)
            {
                this.PhotoUploadScheduler.ReQueueFailed(item);
                this.PhotoUploadScheduler.Start();
            }
        }

        public void CancelAll()
        {
            this.PhotoUploadScheduler.CancelAll();
        }
    }
}
