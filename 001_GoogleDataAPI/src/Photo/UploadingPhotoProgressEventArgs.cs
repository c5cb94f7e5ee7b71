/*
 * Progress arguments carrying a count of uploaded photo bytes.
 */
namespace Google.DataAPI.Photo {
    using System;
    
    public class UploadingPhotoProgressEventArgs : EventArgs {
        public UploadingPhotoProgressEventArgs(int bytesUploaded) {
            BytesUploaded = bytesUploaded;
        }

        public int BytesUploaded { get; private set; }
    }
}
