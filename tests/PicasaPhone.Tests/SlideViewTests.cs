// Slide view (JOBS 7) and photo edit (JOBS 9), from the start through the app's own pages.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using CommonLibrary;
using CommonLibrary.ApplicationBar;
using Google.DataAPI.Photo;
using Google.DataAPI.Photo.Atom;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.GamerServices;
using PicasaPhone.Storage;
using PicasaPhone.ViewModels;
using Xunit;

namespace PicasaPhone.Tests
{
    /// <summary>
    /// Each test seeds an album with photos on the service, opens the slide view through page
    /// arguments, and checks edits by reading the service back.
    /// </summary>
    public class SlideViewTests
    {
        [Fact]
        public void SlideViewMovesShowsCommentsCaptionsSavesSetsBackgroundAndDeletes()
        {
            // Three photos are created, and only the second one carries the seeded comment.
            var (albumId, ids) = SeedSlides(3);
            AlbumSlideViewPage page = OpenSlideView(albumId, ids[0]);
            var selected = (PhotoSlideViewModel)page.panorama.SelectedItem;
            Assert.Equal(ids[0], selected.Id);

            // swipe to the next photo: its comments load after the idle delay
            var next = page.panorama.ItemsSource.Cast<PhotoSlideViewModel>().First(p => p != selected && p.Id == ids[1]);
            page.panorama.DefaultItem = next;
            selected = (PhotoSlideViewModel)page.panorama.SelectedItem;
            Assert.Equal(ids[1], selected.Id);
            // Details and comments appear only after the idle delay, so this waits for the single
            // seeded comment.
            AppHost.Run(() => selected.IsShowingDetails && selected.Comments.Count == 1);
            Assert.Equal("Woof", selected.Comments[0].Body);

            selected.NewCommentText = "Nice one";
            AppHost.Tap(page, "AddCommentControl_SendClicked");
            // The text box is cleared once the comment has been sent, and the service then lists
            // both comments in order.
            AppHost.Run(() => selected.NewCommentText == null);
            Assert.Equal(new[] { "Woof", "Nice one" }, Comments(albumId, ids[1]));

            AppHost.Tap(page, "OnAddCaptionButtonClick");
            CaptionDialog(d => { d.Text = "At the sea"; AppHost.Tap(d, "OnSaveButtonClick"); });
            AppHost.Run(() => selected.Caption == "At the sea");
            Assert.Equal("At the sea", ServerPhoto(albumId, ids[1]).Media.Description);
            AppHost.Tap(page, "OnEditCaptionButtonClick");
            // When a caption exists, the dialog shows save, delete and cancel, and opens with the
            // current caption filled in.
            CaptionDialog(d => { Assert.Equal("At the sea", d.Text); Assert.Equal(new[] { "save", "delete", "cancel" }, WpfHelpers.GetVisualDescendents<System.Windows.Controls.Button>(d, true).Where(b => b.Visibility == Visibility.Visible).Select(b => b.Content)); d.Text = "Sea"; AppHost.Tap(d, "OnSaveButtonClick"); });
            AppHost.Run(() => selected.Caption == "Sea");
            AppHost.Tap(page, "OnEditCaptionButtonClick");
            CaptionDialog(d => AppHost.Tap(d, "OnDeleteButtonClick"));
            AppHost.Run(() => string.IsNullOrEmpty(selected.Caption));
            // Deleting the caption empties the description on the service as well.
            Assert.True(string.IsNullOrEmpty(ServerPhoto(albumId, ids[1]).Media.Description));

            string saved = Path.Combine(Environment.GetEnvironmentVariable("PHONE_PICTURES"), "Saved Pictures");
            // NextAnswer picks the dialog's button by index, here the first.
            Guide.NextAnswer = 0; // "buy"
            AppHost.Tap(page, "OnSaveToPhoneMenuItemClick");
            Assert.Contains("only available in the paid version. Would you like to buy it? [buy, not now] -> 0", AppHost.Output.ToString());
            AppHost.Run(() => AppHost.Output.ToString().Contains("[MarketplaceDetailTask]"));
            // Choosing to buy in trial mode opens the marketplace task and saves nothing.
            Assert.False(Directory.Exists(saved));
            LicenseInformation.Trial = false;
            AppHost.Tap(page, "OnSaveToPhoneMenuItemClick");
            AppHost.Run(() => Directory.Exists(saved) && Directory.GetFiles(saved).Length == 1);
            // The saved file equals the second photo's upload byte for byte, since that photo was
            // made with shade 1.
            Assert.Equal(Seed.Jpeg(64, 48, 1), File.ReadAllBytes(Directory.GetFiles(saved).Single()));

            AppHost.Tap(page, "OnSetAsBackgroundMenuItemClick");
            var crop = (CropSelectionControl)page.cropSelectionContainer.Children.Single();
            crop.Height = 300; // as a layout pass fills the frame over the photo (the last change raises SizeChanged with both)
            crop.Width = 400;
            var done = page.ApplicationBar.Buttons.Cast<ApplicationBarIconButton>().Single(b => b.Text == "done");
            AppHost.Tap(page, "OnSetAsBackgroundDoneButtonClick", done);
            Stream background = null;
            AppHost.Run(() => BackgroundPhotoManager.Instance.TryGetBackground(out background));
            // 1066 x 800 keeps the crop frame's 400:300 ratio: 800 x 400 / 300 is about 1066.7,
            // which comes out as 1066.
            using (background) { Assert.Equal(new[] { 1066, 800 }, Size(background)); }

            Guide.NextAnswer = 0; // "ok"
            AppHost.Tap(page, "OnDeleteMenuItemClick");
            Assert.Contains("Are you sure you want to delete this photo? [ok, cancel] -> 0", AppHost.Output.ToString());
            // After deletion the selection moves to another photo, and the service keeps the other
            // two.
            AppHost.Run(() => ((PhotoSlideViewModel)page.panorama.SelectedItem).Id != ids[1]);
            Assert.Equal(new[] { ids[0], ids[2] }, Photos(albumId).Select(p => p.Id).OrderBy(i => i));
        }

        [Fact]
        public void PhotoEditRotatesCropsThenReplacesOrSavesANewCopy()
        {
            var (albumId, ids) = SeedSlides(2);
            AlbumSlideViewPage slide = OpenSlideView(albumId, ids[0]);
            // The image version recorded here shows whether the later replace wrote a new image.
            long version = ServerPhoto(albumId, ids[0]).ImageVersion;

            PhotoEditPage page = OpenEdit(slide);
            // switched away and back to the same page: the photo loads again
            object before = page.DataContext;
            // Both navigation overrides are protected, so reflection calls them to replay leaving
            // the page and coming back to the same instance.
            typeof(PhotoEditPage).GetMethod("OnNavigatedFrom", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { new NavigationEventArgs(null, PhotoEditPage.PageUri, NavigationMode.New) });
            typeof(PhotoEditPage).GetMethod("OnNavigatedTo", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { new NavigationEventArgs(page, PhotoEditPage.PageUri, NavigationMode.Back) });
            // Coming back loads a new view model, and the test waits until its progress overlay is
            // hidden.
            AppHost.Run(() => page.DataContext != before && page.updateProgressGrid.Visibility == Visibility.Collapsed);
            AppHost.Tap(page, "OnRotateClockwiseMenuItemClick");
            AppHost.Tap(page, "OnAspectRatio1_1MenuItemClick");
            AppHost.Tap(page, "OnDoneMenuItemClick");
            // The confirmation was answered with index 0, replace, so the original photo is
            // overwritten.
            Assert.Contains("Are you sure you want to replace the original photo? [replace, save new copy] -> 0", AppHost.Output.ToString());
            // After saving, the app returns to the same slide view page instance.
            Assert.Same(slide, AppHost.Page<AlbumSlideViewPage>());
            var replaced = ServerPhoto(albumId, ids[0]);
            Assert.NotEqual(version, replaced.ImageVersion);
            // rotated to 48x64, then the 1:1 frame (300x300 over the 400x300 area) keeps 36x64
            Assert.Equal(new[] { 36UL, 64UL }, new[] { replaced.Width, replaced.Height });
            var download = new BitmapImage();
            download.SetSource(new MemoryStream(TestService.Download(replaced.Media.Content.Url)));
            Assert.Equal(new[] { 36, 64 }, new[] { download.PixelWidth, download.PixelHeight });
            // turned clockwise, the photo's bottom-left (blue high, green low) is now at the top left
            int corner = new WriteableBitmap(download).Pixels[0];
            // In the seeded JPEG, green grows with the column (x times 3) and blue with the row (y
            // times 4). The original bottom-left corner is therefore about 188 blue and 0 green,
            // and after the turn it shows up at pixel 0.
            Assert.True((corner & 0xFF) > ((corner >> 8) & 0xFF) + 80);
            // The slide view picks up the new size of the replaced photo.
            AppHost.Run(() => ((PhotoSlideViewModel)slide.panorama.SelectedItem).Width == 36);
            Assert.Equal(new[] { 36, 64 }, new[] { ((PhotoSlideViewModel)slide.panorama.SelectedItem).Source.PixelWidth, ((PhotoSlideViewModel)slide.panorama.SelectedItem).Height });

            page = OpenEdit(slide);
            AppHost.Tap(page, "OnRotateCounterClockwiseMenuItemClick");
            Guide.NextAnswer = 1; // "save new copy"
            AppHost.Tap(page, "OnDoneMenuItemClick");
            Assert.Same(slide, AppHost.Page<AlbumSlideViewPage>());
            // Saving a new copy adds a third photo, and the replaced photo's version stays as it
            // was.
            AppHost.Run(() => Photos(albumId).Length == 3);
            var copy = Photos(albumId).Single(p => p.Id != ids[0] && p.Id != ids[1]);
            // The 36x64 photo turned counter-clockwise gives 64x36.
            Assert.Equal(new[] { 64UL, 36UL }, new[] { copy.Width, copy.Height });
            Assert.Equal(replaced.ImageVersion, ServerPhoto(albumId, ids[0]).ImageVersion);
            // The selection moves to the new copy.
            AppHost.Run(() => ((PhotoSlideViewModel)slide.panorama.SelectedItem)?.Id == copy.Id);

            // a frame reset before its size was set takes the control's area, and a ratio then applies
            var frame = new CropSelectionControl();
            frame.ResetCropRegion();
            // Setting the ratio runs on a separate task with a five-second limit, so the test
            // fails instead of hanging if the frame keeps adjusting.
            Assert.True(Task.Run(() => frame.AspectRatio = 1).Wait(TimeSpan.FromSeconds(5)), "the frame never settles");
        }

        [Fact]
        public void FriendsPhotosOfferNoEditingAndAFailedCaptionSaveIsReported()
        {
            var (albumId, ids) = SeedSlides(2);
            // A second user opens the first user's album, named by its owner id, with the second
            // photo selected.
            AlbumSlideViewPage page = OpenSlideView(albumId, ids[1], "bob", "pw", "alice");
            var selected = (PhotoSlideViewModel)page.panorama.SelectedItem;
            Assert.Equal(ids[1], selected.Id);
            Assert.False(selected.CanEditCaption);
            Assert.False(page.ApplicationBar.FindMenuItem("editPhoto").IsEnabled);
            // For someone else's photo, caption editing, photo editing and deleting are all
            // disabled.
            Assert.False(page.ApplicationBar.FindMenuItem("deletePhoto").IsEnabled);

            AppHost.Tap(page, "OnAddCaptionButtonClick");
            CaptionDialog(d => { d.Text = "Mine now"; AppHost.Tap(d, "OnSaveButtonClick"); });
            // The caption dialog still opens, but the save is refused and reported, and the
            // service keeps the empty description.
            AppHost.Run(() => AppHost.Output.ToString().Contains("Unable to update the photo caption at this time"));
            Assert.True(string.IsNullOrEmpty(ServerPhoto(albumId, ids[1]).Media.Description));
        }

        private static PhotoEditPage OpenEdit(AlbumSlideViewPage slide)
        {
            AppHost.Tap(slide, "OnEditPhotoMenuItemClick");
            var page = AppHost.Page<PhotoEditPage>();
            // Waits for the edit view model and the crop frame before the photo area is given a
            // size.
            AppHost.Run(() => page.DataContext is PhotoEditViewModel && page.cropSelectionControl.Visibility == Visibility.Visible);
            page.photoGrid.Height = 300; // as a layout pass sizes the photo area (the last change raises SizeChanged with both)
            page.photoGrid.Width = 400;
            return page;
        }

        private static int[] Size(Stream jpeg)
        {
            var image = new BitmapImage();
            image.SetSource(jpeg);
            return new[] { image.PixelWidth, image.PixelHeight };
        }

        private static AlbumSlideViewPage OpenSlideView(string albumId, string photoId, string user = "alice", string password = "secret", string owner = "default")
        {
            AppHost.Start();
            AppHost.SignIn(user, password);
            // For the signed-in user's own albums ("default"), the album data comes from the
            // loaded catalog. For another owner, a bare album with only its id is passed.
            var album = owner == "default" ? App.MainViewModel.CatalogViewModel.Albums.Single(a => a.Id == albumId).AlbumData : new PicasaPhone.Data.Album { Id = albumId };
            PhoneApplicationService.Current.SetPageArgument(new AlbumSlideViewPage.Arguments { UserId = owner, AlbumData = album, PhotoId = photoId });
            AppHost.App.RootFrame.Navigate(AlbumSlideViewPage.PageUri);
            var page = AppHost.Page<AlbumSlideViewPage>();
            // The page is ready once the panorama has a selected photo.
            AppHost.Run(() => page.panorama.SelectedItem != null);
            return page;
        }

        private static void CaptionDialog(Action<EditCaptionDialog> act)
        {
            // The dialog is found in the root frame's visual tree, and pumping afterwards lets the
            // app handle its result.
            act(WpfHelpers.FindVisualChild<EditCaptionDialog>(AppHost.App.RootFrame));
            AppHost.Pump();
        }

        /// <summary>An album of alice's with n photos of 64x48 (the second one commented by bob).</summary>
        private static (string, string[]) SeedSlides(int n)
        {
            var alice = Seed.Session();
            string albumId = Seed.NewAlbum(alice, "Slides");
            // Each photo gets its own shade, so the images differ and can be compared byte for
            // byte.
            var ids = Enumerable.Range(0, n).Select(i => Seed.AddPhoto(alice, albumId, "p" + i + ".jpg", Seed.Jpeg(64, 48, i))).ToArray();
            var bob = new CommentListing(Seed.Session("bob@gmail.com", "pw"));
            // The comment is added by a second user, so the slide view shows another person's
            // comment.
            Seed.Await(h => bob.AddCommentCompleted += h, () => bob.AddComment("alice", albumId, ids[1], "Woof"));
            return (albumId, ids);
        }

        private static AtomPhotoEntry[] Photos(string albumId)
        {
            var listing = new AlbumListing(Seed.Session());
            // Uses a new session and listing so the result reflects only what the service stores.
            Assert.Null(Seed.Await(h => listing.RefreshCompleted += h, () => listing.Refresh("alice", albumId)).Error);
            return listing.Photos.ToArray();
        }

        private static AtomPhotoEntry ServerPhoto(string albumId, string photoId)
        {
            return Photos(albumId).Single(p => p.Id == photoId);
        }

        private static string[] Comments(string albumId, string photoId)
        {
            var listing = new CommentListing(Seed.Session());
            Seed.Await(h => listing.RefreshCompleted += h, () => listing.Refresh("alice", albumId, photoId));
            // Comment contents are returned in the order the service lists them.
            return listing.Comments.Select(c => c.Content).ToArray();
        }
    }
}
