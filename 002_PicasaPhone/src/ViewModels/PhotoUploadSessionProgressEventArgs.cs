/*
 * Event data for upload progress, carrying the number of photos uploaded so far and the total
 * count.
 */
using System;

namespace PicasaPhone.ViewModels
{
    public class PhotoUploadSessionProgressEventArgs : EventArgs
    {
        public PhotoUploadSessionProgressEventArgs(int uploaded, int total)
        {
            this.UploadedCount = uploaded;
            this.TotalCount = total;
        }

        public int UploadedCount { get; private set; }

        public int TotalCount { get; private set; }
    }
}
