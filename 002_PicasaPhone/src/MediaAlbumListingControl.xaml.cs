using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using PicasaPhone.ViewModels;

namespace PicasaPhone
{
    public class MediaAlbumClickedEventArgs : EventArgs
    {
        public MediaBrowserAlbumItem Item { get; set; }
    }

    public partial class MediaAlbumListingControl : UserControl
    {
        public event EventHandler<MediaAlbumClickedEventArgs> AlbumClicked;

        public MediaAlbumListingControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Wired from XAML for photo items; a tap with no translation toggles selection and marks
        /// the event handled so parent controls do not also react to it.
        /// </summary>
        private void OnPhotoManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // A tap ends the manipulation without any translation; it toggles the photo selection.
            if (e.TotalManipulation.Translation.X != 0 || e.TotalManipulation.Translation.Y != 0)
            {
                // Was a drag event, not a selection event
                return;
            }

            ContentPresenter presenter = CommonLibrary.WpfHelpers.FindVisualParent<ContentPresenter>((UIElement)sender);
            // Content that is not a MediaBrowserPhotoItem is ignored and the event stays
            // unhandled.
            MediaBrowserPhotoItem item = presenter.Content as MediaBrowserPhotoItem;
            if (item != null)
            {
                item.IsSelected = !item.IsSelected;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Any translation means the user was scrolling the list, so only a tap with no movement
        /// raises AlbumClicked.
        /// </summary>
        private void OnFolderManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // A tap ends the manipulation without any translation; it opens the album.
            if (e.TotalManipulation.Translation.X != 0 || e.TotalManipulation.Translation.Y != 0)
            {
                // Was a drag event, not a selection event
                return;
            }

            ContentPresenter presenter = CommonLibrary.WpfHelpers.FindVisualParent<ContentPresenter>((UIElement)sender);
            MediaBrowserAlbumItem item = presenter.Content as MediaBrowserAlbumItem;
            if (item != null)
            {
                if (AlbumClicked != null)
                {
                    AlbumClicked(this, new MediaAlbumClickedEventArgs { Item = item });
                }
                e.Handled = true;
            }
        }
    }
}
