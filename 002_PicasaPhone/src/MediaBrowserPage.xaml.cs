/*
 * Shows the phone's media library albums through a MediaBrowserViewModel and sends album taps on
 * to MediaAlbumBrowserPage. Each time the page is navigated to, it first checks the album page's
 * Done flag. If the flag is set, it clears it and goes back, so a finished selection also unwinds
 * past this page. Otherwise the view model is built and loaded once per page instance and becomes
 * the DataContext. The selected photos are passed between pages as a page argument kept on the
 * current PhoneApplicationService, through the three static helpers.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using PicasaPhone.ViewModels;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.GamerServices;
using CommonLibrary;

namespace PicasaPhone
{
    public partial class MediaBrowserPage : PhoneApplicationPage
    {
        public static readonly Uri PageUri = new Uri("/MediaBrowserPage.xaml", UriKind.Relative);

        /// <summary>
        /// Null until the first OnNavigatedTo. Keeping it across navigations means coming back from
        /// the album page does not reload the library.
        /// </summary>
        MediaBrowserViewModel viewModel;

        #region Page Setup and Methods

        public MediaBrowserPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reads the selection that SetSelectedPhotos stored on the current
        /// PhoneApplicationService.
        /// </summary>
        public static MediaBrowserSelectedPhotos GetSelectedPhotos()
        {
            return PhoneApplicationServiceExtensions.GetPageArgument<MediaBrowserSelectedPhotos>(PhoneApplicationService.Current);
        }

        public static void SetSelectedPhotos(MediaBrowserSelectedPhotos selectedPhotos)
        {
            PhoneApplicationServiceExtensions.SetPageArgument(PhoneApplicationService.Current, selectedPhotos);
        }

        public static void ResetSelectedPhotos()
        {
            // Drops the stored selection from the application service.
            PhoneApplicationServiceExtensions.RemovePageArgument<MediaBrowserSelectedPhotos>(PhoneApplicationService.Current);
        }

        protected override void OnNavigatedTo(NavigationEventArgs args)
        {
            // This runs before any loading, so a return after Done leaves without touching the
            // media library. The flag is cleared first so a later visit does not see it again.
            if (MediaAlbumBrowserPage.IsDonePressed())
            {
                MediaAlbumBrowserPage.ClearDonePressed();
                NavigationService.GoBack();
                return;
            }

            // Set up data model (first time only)
            if (viewModel == null)
            {
                viewModel = new MediaBrowserViewModel();
                try
                {
                    viewModel.LoadData();
                }
                catch (InvalidOperationException)
                {
                    // In testing, we've found that InvalidOperationException is thrown if Zune has control of the phone.
                    string caption = "Media Browser";
                    string messageBoxText = "Cannot browser the phone's photo library. If the phone is connected to Zune, disconnect your phone from the computer.";
                    string[] buttons = new string[] { "ok" };
                    int focusButton = 0;
                    MessageBoxIcon icon = MessageBoxIcon.None;

                    // Dispatcher.BeginInvoke puts GoBack on the page's UI thread, because the
                    // dismissal callback comes from the XNA Guide and not from the page.
                    AsyncCallback onDismissed = (s) => Dispatcher.BeginInvoke(() => NavigationService.GoBack());
                    Guide.BeginShowMessageBox(caption, messageBoxText, buttons, focusButton, icon, onDismissed, null);
                }

                // Reached even when LoadData threw, so the page still binds while the message box
                // shows. Because viewModel stays non-null, LoadData is not tried again on a later
                // visit to this page instance.
                DataContext = viewModel;
            }

            base.OnNavigatedTo(args);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs args)
        {
            base.OnNavigatedFrom(args);
        }

        #endregion

        #region Album and Photo Events

        private void MediaAlbumListingControl_AlbumClicked(object sender, MediaAlbumClickedEventArgs e)
        {
            // Only the album's caption is passed on; NavigateTo receives the name, not the item.
            string selectedAlbumName = e.Item.Caption;

            MediaAlbumBrowserPage.NavigateTo(NavigationService, selectedAlbumName);
        }
        #endregion
    }
}
