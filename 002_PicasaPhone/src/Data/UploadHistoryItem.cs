/*
 * Plain data record carrying a single string path.
 */
namespace PicasaPhone.Data
{
    public class UploadHistoryItem
    {
        public string Path { get; set; }
    }
}
