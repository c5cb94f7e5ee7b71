namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// Cell sizes of the album's photo grid: 104 pixel thumbnails with a 4 pixel margin, four to a row.
    /// </summary>
    public static class PhotoGridViewModel
    {
        public const double ThumbnailMargin = 4;
        public const double ThumbnailSingleWidth = 104;
    }
}
