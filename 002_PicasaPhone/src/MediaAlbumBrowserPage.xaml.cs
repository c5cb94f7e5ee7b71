/*
 * Lists the pictures of one phone album, found by name in the media library, so the user can mark
 * some of them for upload. Done gathers the marked paths, leaves them with MediaBrowserPage, sets
 * a static flag that callers can test and clear, and goes back.
 */
using System;
using System.Linq;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Media;
using CommonLibrary;
using PicasaPhone.ViewModels;

namespace PicasaPhone
{
    /// <summary>
    /// Pictures of one phone album to pick from; done hands the picked paths back through
    /// MediaBrowserPage.SetSelectedPhotos and returns past the album list.
    /// </summary>
    public partial class MediaAlbumBrowserPage : PhoneApplicationPage
    {
        public static readonly Uri PageUri = new Uri("/MediaAlbumBrowserPage.xaml", UriKind.Relative);

        public class Arguments
        {
            public string AlbumName { get; set; }
        }

        /// <summary>
        /// Static, so it outlives this page instance; it stays set until ClearDonePressed is
        /// called.
        /// </summary>
        private static bool donePressed;
        private MediaAlbumListingViewModel viewModel;

        public MediaAlbumBrowserPage()
        {
            InitializeComponent();
        }

        public static bool IsDonePressed()
        {
            return donePressed;
        }

        public static void ClearDonePressed()
        {
            donePressed = false;
        }

        /// <summary>
        /// Stores the album name for OnNavigatedTo before navigating; if a navigation is already
        /// under way, the navigation does nothing.
        /// </summary>
        public static void NavigateTo(NavigationService navigationService, string albumName)
        {
            PhoneApplicationService.Current.SetPageArgument(new Arguments { AlbumName = albumName });
            navigationService.SafeNavigate(PageUri);
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            Arguments arguments = PhoneApplicationService.Current.GetPageArgument<Arguments>();
            // Built once per page instance; an unknown album name leaves the page empty with no
            // view model.
            if (viewModel == null && arguments != null)
            {
                // Searches only the root album's direct sub-albums and takes the first exact name
                // match.
                PictureAlbum album = new MediaLibrary().RootPictureAlbum.Albums.FirstOrDefault(a => a.Name == arguments.AlbumName);
                if (album != null)
                {
                    PageTitle.Text = album.Name;

                    // Paths start at the album's name, the form PhotoUploadViewModel resolves
                    // back to the picture.
                    viewModel = new MediaAlbumListingViewModel(album.Name, album);
                    viewModel.LoadData();
                    DataContext = viewModel;
                }
            }

            base.OnNavigatedTo(e);
        }

        public void ApplicationBarDone_Click(object sender, EventArgs e)
        {
            // Created even when there is no view model, so done with nothing marked hands back an
            // empty list.
            MediaBrowserSelectedPhotos selectedPhotos = new MediaBrowserSelectedPhotos();
            if (viewModel != null)
            {
                selectedPhotos.Paths.AddRange(viewModel.Items.Where(i => i.IsSelected).Select(i => i.Path));
            }
            MediaBrowserPage.SetSelectedPhotos(selectedPhotos);

            donePressed = true;
            NavigationService.GoBack();
        }
    }
}
