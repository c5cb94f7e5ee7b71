/*
 * Edits a single album photo and then either replaces the original or uploads the result as a new
 * photo. On navigation, the album and photo id from the page argument are used to load the album
 * and find the photo, and the original image stream is downloaded into a PhotoEditViewModel that
 * becomes the DataContext. The menu handlers rotate the photo or set the crop aspect ratio. Done
 * commits the crop and asks whether to replace the original or save a new copy, then navigates
 * back. Long steps show the progress grid and disable the application bar, and navigatedAway stops
 * a pending album load from acting once the page is left.
 */
using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Controls;
using CommonLibrary;
using PicasaPhone.ViewModels;
using Microsoft.Xna.Framework.GamerServices;
using System.Linq;
using PicasaPhone.Data;
using System.IO;

namespace PicasaPhone
{
    public partial class PhotoEditPage : PhoneApplicationPage
    {
        public static readonly Uri PageUri = new Uri(@"/PhotoEditPage.xaml", UriKind.Relative);

        /// <summary>
        /// Set in OnNavigatedFrom and checked only in the album-load callback, so that once the
        /// page is left a late load result is dropped.
        /// </summary>
        private bool navigatedAway;
        private Arguments arguments;
        private PhotoEditViewModel photoEditViewModel;
        private PhotoViewModel photoViewModel;

        public PhotoEditPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Back on the same page (fast app switching) the loading callbacks must run again.
            this.navigatedAway = false;

            // When no argument is stored, nothing is loaded and the page stays empty.
            this.arguments = PhoneApplicationService.Current.GetPageArgument<Arguments>();
            if (this.arguments != null)
            {
                // Main data must be loaded before the album lookups below can find anything.
                if (!App.MainViewModel.IsDataLoaded)
                {
                    App.MainViewModel.LoadData();
                }

                AlbumViewModelBase album;
                // The recent-photos album is matched by its fixed id and mapped to the shared
                // RecentPhotosViewModel, not looked up as a user album.
                if (arguments.AlbumData.Id == AlbumRecentViewModel.RecentAlbumData.Id)
                {
                    album = App.MainViewModel.RecentPhotosViewModel;
                }
                else
                {
                    album = App.MainViewModel.GetUserAlbumViewModel("default", arguments.AlbumData);
                }

                if (album != null)
                {
                    this.ShowProgress(true, "Downloading original image...");
                    album.LoadImages(() =>
                    {
                        if (this.navigatedAway)
                        {
                            return;
                        }

                        // The photo is matched by id only after the album's images have loaded;
                        // when there is no match the page shows an error and goes back.
                        this.photoViewModel = album.Images.FirstOrDefault(i => i.Id == this.arguments.PhotoId);
                        if (this.photoViewModel != null)
                        {
                            this.photoViewModel.GetImageStream(true, (err, photoStream) =>
                            {
                                if (err != null)
                                {
                                    this.ShowErrorAndGoBack("Failed to download the image at this time. Please try again later.");
                                    return;
                                }

                                // Hiding the progress grid also re-enables the application bar,
                                // through ShowProgress.
                                this.ShowProgress(false, string.Empty);

                                this.photoEditViewModel = new PhotoEditViewModel();
                                this.photoEditViewModel.PhotoStream = photoStream;
                                this.DataContext = this.photoEditViewModel;

                                // Showing the crop control is queued until after the DataContext
                                // is assigned, so it appears over the bound photo.
                                this.Dispatcher.BeginInvoke(() =>
                                {
                                    this.cropSelectionControl.Visibility = Visibility.Visible;
                                });
                            });
                        }
                        else
                        {
                            this.ShowErrorAndGoBack("Failed to find the photo in the album. Please try again later.");
                        }
                    });
                }
            }

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            // Set first, so any album-load callback that completes after this point returns
            // without doing anything.
            this.navigatedAway = true;

            if (this.photoEditViewModel != null)
            {
                // The stream is detached before the view model is disposed, then both view models
                // are dropped and a collection is forced to release the image memory.
                this.photoEditViewModel.PhotoStream = null;
                this.photoEditViewModel.Dispose();
            }

            this.photoEditViewModel = null;
            this.photoViewModel = null;

            GC.Collect();

            base.OnNavigatedFrom(e);
        }

        private void OnRotateCounterClockwiseMenuItemClick(object sender, EventArgs e)
        {
            // Each rotation is followed by a forced collection, the same pattern used on
            // navigating away.
            this.photoEditViewModel.Rotate(false);
            GC.Collect();
        }

        private void OnRotateClockwiseMenuItemClick(object sender, EventArgs e)
        {
            this.photoEditViewModel.Rotate(true);
            GC.Collect();
        }

        private void OnCancelMenuItemClick(object sender, EventArgs e)
        {
            this.NavigationService.GoBack();
        }

        private void EnableApplicationBar(bool enable)
        {
            this.ApplicationBar.IsMenuEnabled = enable;
            // OfType skips any button that is not an icon button, and the menu is toggled together
            // with the buttons.
            foreach (ApplicationBarIconButton button in this.ApplicationBar.Buttons.OfType<ApplicationBarIconButton>())
            {
                button.IsEnabled = enable;
            }
        }

        /// <summary>
        /// show true disables the bar and shows the grid with the message, while false re-enables
        /// the bar and collapses the grid.
        /// </summary>
        private void ShowProgress(bool show, string message)
        {
            this.EnableApplicationBar(!show);
            this.updateProgressText.Text = message;
            this.updateProgressGrid.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnDoneMenuItemClick(object sender, EventArgs e)
        {
            // Processing is queued through the dispatcher so the progress grid can render before
            // the synchronous commit in ProcessPhoto runs.
            this.ShowProgress(true, "Processing Photo...");
            this.Dispatcher.BeginInvoke(() =>
            {
                this.ProcessPhoto();
            });
        }

        private void ProcessPhoto()
        {
            // Commit applies the crop region, and the result is then read back from PhotoStream
            // for the upload.
            CropRegion cropRegion = this.cropSelectionControl.GetCropRegion();
            this.photoEditViewModel.Commit(cropRegion);

            Stream stream = this.photoEditViewModel.PhotoStream;
            // The crop reset is queued, so it runs after this method returns, while the message
            // box is up.
            this.Dispatcher.BeginInvoke(() =>
            {
                this.cropSelectionControl.ResetCropRegion();
            });
            this.ShowProgress(false, string.Empty);

            // Button index 0 means replace and index 1 means save a new copy; 0 is the default
            // choice.
            Guide.BeginShowMessageBox(
                "Confirm Photo Replace",
                "Are you sure you want to replace the original photo?",
                new string[] { "replace", "save new copy" },
                0,
                MessageBoxIcon.None,
                (res) =>
                {
                    // A null result means no button was chosen, and in that case nothing happens
                    // and the page stays open.
                    int? button = Guide.EndShowMessageBox(res);
                    // The message box callback is sent back to the UI thread before the view
                    // models, progress grid or navigation are touched.
                    this.Dispatcher.BeginInvoke(() =>
                    {
                        if (button != null)
                        {
                            if (button == 0)
                            {
                                this.ShowProgress(true, "Replacing Photo...");
                                // On success the page goes back; on failure an error is shown and
                                // the page goes back after it.
                                this.photoViewModel.UpdateImageStream(stream, (err) =>
                                    {
                                        if (err != null)
                                        {
                                            this.ShowErrorAndGoBack("Failed to update the photo at this time. Please try again later.");
                                        }
                                        else
                                        {
                                            this.NavigationService.GoBack();
                                        }
                                    });
                            }
                            else
                            {
                                this.ShowProgress(true, "Saving Photo...");
                                // A new copy is added to the album in the catalog whose id matches
                                // the photo's AlbumId, and the page shows an error if that album
                                // is gone.
                                AlbumViewModel albumViewModel = App.MainViewModel.CatalogViewModel.Albums.FirstOrDefault(a => a.Id == this.photoViewModel.AlbumId);
                                if (albumViewModel != null)
                                {
                                    albumViewModel.AddPhoto(this.photoViewModel.Title, stream, (err, newPhotoId) =>
                                    {
                                        if (err != null)
                                        {
                                            this.ShowErrorAndGoBack("Failed to save the photo at this time. Please try again later.");
                                        }
                                        else
                                        {
                                            if (newPhotoId != null)
                                            {
                                                // The existing slide-view arguments are rewritten to
                                                // the catalog album and the new photo id, with Photo
                                                // cleared so that only PhotoId identifies it on
                                                // return.
                                                AlbumSlideViewPage.Arguments args = PhoneApplicationService.Current.GetPageArgument<AlbumSlideViewPage.Arguments>();
                                                if (args != null)
                                                {
                                                    args.Album = albumViewModel;
                                                    args.AlbumData = albumViewModel.AlbumData;
                                                    args.Photo = null;
                                                    args.PhotoId = newPhotoId;
                                                    PhoneApplicationService.Current.SetPageArgument<AlbumSlideViewPage.Arguments>(args);
                                                }
                                            }
                                            this.NavigationService.GoBack();
                                        }
                                    });
                                }
                                else
                                {
                                    this.ShowErrorAndGoBack("Failed to find the photo album. Please make sure it still exists and try again.");
                                }
                            }
                        }
                    });
                },
                null);
        }

        private void ShowErrorAndGoBack(string message)
        {
            // Navigation back happens only after the message box is dismissed, and it is queued on
            // the page's dispatcher.
            MessageHelper.ShowMessageBox("Photo Edit", message, () => { this.Dispatcher.BeginInvoke(() => { this.NavigationService.GoBack(); }); });
        }

        private void photoGrid_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Keeps the crop overlay exactly the size of the photo grid.
            this.cropSelectionControl.Width = this.photoGrid.ActualWidth;
            this.cropSelectionControl.Height = this.photoGrid.ActualHeight;
        }

        private void OnAspectRatioFreeMenuItemClick(object sender, EventArgs e)
        {
            // 0 means a free crop, and the other handlers set width divided by height.
            this.cropSelectionControl.AspectRatio = 0;
        }

        private void OnAspectRatio1_1MenuItemClick(object sender, EventArgs e)
        {
            this.cropSelectionControl.AspectRatio = 1;
        }

        private void OnAspectRatio4_3MenuItemClick(object sender, EventArgs e)
        {
            // The double literal avoids integer division: 4/3 would give 1, while 4d/3 gives about
            // 1.333.
            this.cropSelectionControl.AspectRatio = 4d / 3;
        }

        private void OnAspectRatio3_2MenuItemClick(object sender, EventArgs e)
        {
            this.cropSelectionControl.AspectRatio = 3d / 2;
        }

        private void OnAspectRatio16_9FreeMenuItemClick(object sender, EventArgs e)
        {
            this.cropSelectionControl.AspectRatio = 16d / 9;
        }

        /// <summary>
        /// The data this page reads on arrival: the album to load and the id of the photo within
        /// it.
        /// </summary>
        public class Arguments
        {
            public PicasaPhone.Data.Album AlbumData { get; set; }
            public string PhotoId { get; set; }
        }
    }
}
