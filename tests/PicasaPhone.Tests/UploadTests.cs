// Uploads from the phone's library (JOBS 11) and the upload status page and banner (JOBS 12).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;
using CommonLibrary;
using Google.DataAPI;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using PicasaPhone.Data;
using PicasaPhone.ViewModels;
using Xunit;

namespace PicasaPhone.Tests
{
    /// <summary>
    /// Each test seeds its own album for alice, writes files into the phone-pictures folder, drives
    /// pages by calling their handlers through AppHost.Tap, and waits with AppHost.Run until the
    /// service or the scheduler reaches the expected state.
    /// </summary>
    public class UploadTests
    {
        [Fact]
        public void PickedPhonePicturesAreUploadedToTheAlbumWithTheBanner()
        {
            var (alice, albumId, title) = Setup("Picked");
            Pictures("Trip", "a.jpg", "b.jpg", "c.jpg");
            AlbumTileViewPage page = AlbumTests.OpenAlbum(title);

            // The handler count on the scheduler's upload list is taken before picking, so the
            // later check can show the upload left no extra subscriptions behind.
            int listeners = Listeners(App.MainViewModel.PhotoUploadScheduler);
            Pick(page, "Trip", "a.jpg", "c.jpg");
            // Pressing done must return to the same album page instance, not a new one.
            Assert.Same(page, AppHost.Page<AlbumTileViewPage>());
            // b.jpg was written but not selected, so the wait ends only when exactly the two
            // picked files are on the service and the queue is empty.
            AppHost.Run(() => Seed.ServerPhotos(alice, albumId).Count == 2 && !App.MainViewModel.PhotoUploadScheduler.HasUploads);
            Assert.Equal(listeners, Listeners(App.MainViewModel.PhotoUploadScheduler));
            Assert.Equal(new[] { "a.jpg", "c.jpg" }, Seed.ServerPhotos(alice, albumId));
            // The banner keeps the last position against the batch total, "2 of 2" once both picks
            // are done.
            Assert.Equal("Uploading 2 of 2", WpfHelpers.FindVisualChild<TextBlock>(AppHost.App.RootFrame, "UploadingText").Text);
        }

        [Fact]
        public void InterruptedUploadSurvivesRestartAndIsNotSentTwice()
        {
            var (alice, albumId, title) = Setup("Interrupted");
            Pictures("Roll", "a.jpg", "b.jpg");
            AlbumTileViewPage page = AlbumTests.OpenAlbum(title);
            Pick(page, "Roll", "a.jpg");
            // Deactivation has to happen while a request is in flight, so the test first waits for
            // IsUploading.
            AppHost.Run(() => App.MainViewModel.PhotoUploadScheduler.IsUploading);
            PhoneApplicationService.Current.RaiseDeactivated();
            // The interrupted item is left in PendingCheckExist, so the next run asks the service
            // whether the file arrived before sending it again.
            Assert.Equal(PhotoUploadState.PendingCheckExist, App.MainViewModel.PhotoUploadScheduler.PhotoUploads.Single().UploadState);
            // The request sent before deactivation still completes on the service, which leaves
            // one photo there.
            AppHost.Run(() => Seed.ServerPhotos(alice, albumId).Count == 1);

            // Brought back in the same process, the queue resumes: the service already has the file, so it is skipped.
            PhoneApplicationService.Current.RaiseActivated();
            AppHost.Run(() => !App.MainViewModel.PhotoUploadScheduler.HasUploads);
            // A single a.jpg on the service shows that the resumed queue skipped the file instead
            // of uploading a duplicate.
            Assert.Equal(new[] { "a.jpg" }, Seed.ServerPhotos(alice, albumId));

            // Put aside again while b is uploading; the next run resumes the queue and skips b too.
            Pick(page, "Roll", "b.jpg");
            AppHost.Run(() => App.MainViewModel.PhotoUploadScheduler.IsUploading);
            PhoneApplicationService.Current.RaiseDeactivated();
            AppHost.Run(() => Seed.ServerPhotos(alice, albumId).Count == 2);
            // This restart keeps the stored queue, and the test signs in before waiting for the
            // queue to drain.
            AppHost.Start(cleanStore: false);
            AppHost.SignIn("alice", "secret");
            AppHost.Run(() => !App.MainViewModel.PhotoUploadScheduler.HasUploads);
            PhoneApplicationService.Current.RaiseClosing();
            Assert.Equal(new[] { "a.jpg", "b.jpg" }, Seed.ServerPhotos(alice, albumId));

            // The history survives too: the library shows the pictures as uploaded.
            AppHost.Start(cleanStore: false);
            AppHost.SignIn("alice", "secret");
            // The library listing for the Roll folder is built directly, without pages, so each
            // picture's uploaded marker can be read.
            var pictures = new MediaAlbumListingViewModel("Roll", new Microsoft.Xna.Framework.Media.MediaLibrary().RootPictureAlbum.Albums.Single(a => a.Name == "Roll"));
            pictures.LoadData();
            // Both pictures must show as uploaded while the queue stays empty, so showing the
            // history does not queue anything again.
            AppHost.Run(() => pictures.Items.Count == 2 && pictures.Items.All(i => ((MediaBrowserPhotoItem)i).UploadedVisibility == System.Windows.Visibility.Visible) && !App.MainViewModel.PhotoUploadScheduler.HasUploads);
            Assert.Equal(new[] { "a.jpg", "b.jpg" }, Seed.ServerPhotos(alice, albumId));
        }

        [Fact]
        public void StatusPageShowsFailedUploadsAndRemovesReuploadsAndCancelsThem()
        {
            var (alice, albumId, title) = Setup("Status");
            string dir = Pictures("Status", "x.jpg", "y.jpg", "z.jpg", "w.jpg", "v.jpg");
            AlbumTileViewPage page = AlbumTests.OpenAlbum(title);
            string[] gone = { "y.jpg", "z.jpg", "w.jpg", "v.jpg" };
            // Four of the five files are deleted after they are selected but before done is
            // pressed, so only x.jpg can upload and the other four end up Failed.
            Pick(page, "Status", () => Array.ForEach(gone, n => File.Delete(Path.Combine(dir, n))), "x.jpg", "y.jpg", "z.jpg", "w.jpg", "v.jpg");
            PhotoUploadScheduler scheduler = App.MainViewModel.PhotoUploadScheduler;
            // The wait also requires the scheduler to be idle, so the four failures are final
            // before the header text is checked.
            AppHost.Run(() => scheduler.UploadsCount == 4 && !scheduler.IsUploading);
            var header = (IValueConverter)AppHost.App.Resources["UploadCountToStringConverter"]; // as the status page's header binds it
            Assert.Equal("4 items left to upload", header.Convert(scheduler.UploadsCount, typeof(string), null, CultureInfo.CurrentCulture));

            // Back twice goes from the album page to the catalog page and then to the main page,
            // whose button opens the status page.
            AppHost.App.RootFrame.GoBack();
            AppHost.Page<CatalogPage>();
            AppHost.App.RootFrame.GoBack();
            AppHost.Tap(AppHost.Page<MainPage>(), "UploadStatusButton_Click", null, new System.Windows.RoutedEventArgs());
            PhotoUploadStatusPage status = AppHost.Page<PhotoUploadStatusPage>();
            // ItemsSource is set by hand and the dispatcher is pumped so the list box generates
            // the item containers that the button lookups below search.
            status.PhotoUploadListBox.ItemsSource = ((PhotoUploadStatusViewModel)status.DataContext).PhotoUploadScheduler.PhotoUploads;
            AppHost.Pump();
            // Both sides are sorted "name state" strings, e.g. "v.jpg Failed", so the order of the
            // queue does not matter.
            Assert.Equal(gone.Select(n => n + " Failed").OrderBy(n => n), scheduler.PhotoUploads.Select(u => Path.GetFileName(u.PhotoUploadData.Path) + " " + u.UploadState).OrderBy(n => n));
            // Returns a Button inside the container generated for the upload whose path ends with
            // the given name.
            Func<string, Button> button = name => WpfHelpers.FindVisualChild<Button>(status.PhotoUploadListBox.ItemContainerGenerator.ContainerFromItem(
                scheduler.PhotoUploads.Single(u => u.PhotoUploadData.Path.EndsWith(name))));

            // Re-upload one, remove one, re-upload all failed, cancel what is left.
            Pictures("Status", "y.jpg", "z.jpg");
            AppHost.Tap(status, "ReuploadButton_Click", button("y.jpg"), new System.Windows.RoutedEventArgs());
            // After y.jpg is re-uploaded the service holds two photos, x.jpg and y.jpg.
            AppHost.Run(() => Seed.ServerPhotos(alice, albumId).Count == 2 && !scheduler.IsUploading);
            AppHost.Tap(status, "RemoveButton_Click", button("w.jpg"), new System.Windows.RoutedEventArgs());
            // Removing w.jpg drops it from the queue, so only v.jpg and z.jpg remain.
            Assert.Equal(new[] { "v.jpg", "z.jpg" }, scheduler.PhotoUploads.Select(u => Path.GetFileName(u.PhotoUploadData.Path)).OrderBy(n => n));
            AppHost.Tap(status, "ApplicationBarReuploadAllFailedMenuItem_Click");
            // Retrying all failed uploads sends z.jpg, which now exists, while v.jpg fails again;
            // one item is left and the header switches to the singular form.
            AppHost.Run(() => scheduler.UploadsCount == 1 && !scheduler.IsUploading);
            Assert.Equal("1 item left to upload", header.Convert(scheduler.UploadsCount, typeof(string), null, CultureInfo.CurrentCulture));
            Assert.Equal(PhotoUploadState.Failed, scheduler.PhotoUploads.Single().UploadState);
            AppHost.Tap(status, "ApplicationBarCancelAllMenuItem_Click");
            // Cancel all empties the queue, including the failed v.jpg, while the photos already
            // sent stay on the service.
            Assert.Empty(scheduler.PhotoUploads);
            Assert.Equal(new[] { "x.jpg", "y.jpg", "z.jpg" }, Seed.ServerPhotos(alice, albumId));
        }

        /// <summary>
        /// The album is seeded for alice before the app starts, and the title gets a 32-hex-digit
        /// Guid suffix, e.g. "Picked " plus the digits, so titles never clash between tests. The
        /// trial flag is cleared only after start and sign-in.
        /// </summary>
        private static (LoginSession, string, string) Setup(string name)
        {
            var alice = Seed.Session("alice@gmail.com", "secret");
            string title = name + " " + Guid.NewGuid().ToString("N");
            string albumId = Seed.NewAlbum(alice, title);
            AppHost.Start();
            AppHost.SignIn("alice", "secret");
            LicenseInformation.Trial = false;
            return (alice, albumId, title);
        }

        /// <summary>How many handlers the scheduler's upload list notifies of a change.</summary>
        private static int Listeners(PhotoUploadScheduler scheduler)
        {
            // Both fields are looked up by their exact private names, so renaming either one
            // breaks this reflection; the length of the CollectionChanged invocation list is the
            // handler count.
            object uploads = typeof(PhotoUploadScheduler).GetField("photoUploads", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scheduler);
            return ((Delegate)uploads.GetType().GetField("CollectionChanged", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(uploads)).GetInvocationList().Length;
        }

        private static string Pictures(string folder, params string[] names)
        {
            // CreateDirectory also returns a folder that already exists, so a second call writes
            // into the same place; the status test relies on this to restore deleted files.
            string dir = Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("PHONE_PICTURES"), folder)).FullName;
            foreach (string name in names)
            {
                // Every file gets the same Seed.Jpeg bytes, so the tests can tell pictures apart
                // only by file name.
                File.WriteAllBytes(Path.Combine(dir, name), Seed.Jpeg());
            }
            return dir;
        }

        /// <summary>Album page → phone albums → one album's pictures: picks some and presses done.</summary>
        private static void Pick(AlbumTileViewPage page, string folder, params string[] names)
        {
            // This overload passes a no-op so nothing runs between selecting and pressing done.
            Pick(page, folder, () => { }, names);
        }

        private static void Pick(AlbumTileViewPage page, string folder, Action beforeDone, params string[] names)
        {
            AppHost.Tap(page, "OnUploadButtonClick");
            MediaBrowserPage browser = AppHost.Page<MediaBrowserPage>();
            var folderItem = ((MediaBrowserViewModel)browser.DataContext).RootAlbumListing.Items.OfType<MediaBrowserAlbumItem>().Single(i => i.Caption == folder);
            AppHost.Tap(browser, "MediaAlbumListingControl_AlbumClicked", null, new MediaAlbumClickedEventArgs { Item = folderItem });
            MediaAlbumBrowserPage pictures = AppHost.Page<MediaAlbumBrowserPage>();
            foreach (MediaBrowserPhotoItem item in ((MediaAlbumListingViewModel)pictures.DataContext).Items.OfType<MediaBrowserPhotoItem>())
            {
                // Every item is set, so pictures that were not named are deselected; items match
                // by file name alone.
                item.IsSelected = names.Contains(Path.GetFileName(item.Path));
            }
            // The hook runs after selection and before done, the point where the status test
            // deletes files.
            beforeDone();
            pictures.ApplicationBarDone_Click(null, EventArgs.Empty);
        }
    }
}
