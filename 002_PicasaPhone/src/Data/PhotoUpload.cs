/*
 * Describes one queued photo upload: source path, target album and state.
 */
namespace PicasaPhone.Data
{
    public class PhotoUpload
    {
        public string TargetAlbumId { get; set; }
        public string Path { get; set; }
        public PhotoUploadState UploadState { get; set; }
    }
}
