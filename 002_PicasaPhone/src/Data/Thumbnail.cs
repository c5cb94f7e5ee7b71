/*
 * Holds a thumbnail's URL and pixel size, copied field by field from an Atom MediaThumbnail by a
 * static factory that is internal to this assembly.
 */
using Google.DataAPI.Photo.Atom;

namespace PicasaPhone.Data
{
    public class Thumbnail
    {
        public string Url { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        internal static Thumbnail FromYahooMediaThumbnail(MediaThumbnail mediaThumbnail)
        {
            Thumbnail result = new Thumbnail()
            {
                Url = mediaThumbnail.Url,
                Width = mediaThumbnail.Width,
                Height = mediaThumbnail.Height
            };
            return result;
        }
    }
}
