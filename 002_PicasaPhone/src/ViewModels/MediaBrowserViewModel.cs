namespace PicasaPhone.ViewModels
{
    /// <summary>
    /// Encapsules the logic to manage Media from WP7 object model
    /// </summary>
    public class MediaBrowserViewModel
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public MediaBrowserViewModel() 
        {
            // Lists the phone's picture library starting from its root album.
            var mediaLibrary = new Microsoft.Xna.Framework.Media.MediaLibrary();
            RootAlbumListing = new MediaAlbumListingViewModel("", mediaLibrary.RootPictureAlbum);
        }

        /// <summary>
        /// Gets the root album listing view model
        /// </summary>
        public MediaAlbumListingViewModel RootAlbumListing { get; private set; }

        /// <summary>
        /// Gets whether the data is loaded
        /// </summary>
        public bool IsDataLoaded { get; private set; }

        /// <summary>
        /// Loads the data 
        /// </summary>
        public void LoadData()
        {
            // Data is loaded only once; later calls do nothing.
            if (!this.IsDataLoaded)
            {
                RootAlbumListing.LoadData();
                this.IsDataLoaded = true;
            }
        }
    }
}
