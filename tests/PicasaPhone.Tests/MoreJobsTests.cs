// JOBS 8 (map view), 10 (upload a shared photo), 13 (about), 14 (photo and thumbnail caches), each from the start.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommonLibrary;
using Google.DataAPI;
using Google.DataAPI.Photo;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Controls.Maps;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using PicasaPhone.Data;
using PicasaPhone.Storage;
using PicasaPhone.ViewModels;
using Xunit;

namespace PicasaPhone.Tests
{
    /// <summary>
    /// Each test starts the app through AppHost and drives it only by tapping the handlers its
    /// pages name. Most tests seed data on the service through the library first, then read the
    /// outcome back through a fresh library listing rather than from app state.
    /// </summary>
    public class MoreJobsTests
    {
        /// <summary>The colour of the photos these tests upload.</summary>
        private const uint Blue = 0xFF3080C0;

        [Fact]
        public void MapViewPinsOpensEditsLocationsTogglesAerialAndResets()
        {
            // The three photos are uploaded directly, before the app starts. Only the first two
            // get a location, so the map must show exactly two pins and the third stays in the
            // strip for dropping later.
            LoginSession session = Seed.Session();
            string albumId = Seed.NewAlbum(session, "Map trip");
            byte[] jpeg = Seed.Jpeg(64, 48, color: Blue);
            string[] ids = { Seed.AddPhoto(session, albumId, "a.jpg", jpeg), Seed.AddPhoto(session, albumId, "b.jpg", jpeg), Seed.AddPhoto(session, albumId, "c.jpg", jpeg) };
            var listing = new AlbumListing(session);
            // The point's X is the longitude and Y the latitude, as the server-side checks below
            // compare X with Longitude and Y with Latitude.
            Seed.Await(h => listing.EditPhotoCompleted += h, () => listing.EditPhoto(albumId, ids[0], null, new Point(12.5, 41.9)));
            Seed.Await(h => listing.EditPhotoCompleted += h, () => listing.EditPhoto(albumId, ids[1], null, new Point(12.6, 41.8)));
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Under this culture, a location written or parsed with the current culture would use
            // "12,5" instead of "12.5". The saved positions checked at the end therefore show that
            // the app keeps numbers intact across that formatting. The culture is put back only
            // after the edit has been saved.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a phone whose language writes decimal commas
            Start();
            AppHost.SignIn("alice@gmail.com", "secret");
            // Waits until the signed-in catalog contains the seeded album, so the map page can
            // open it.
            AppHost.Run(() => App.MainViewModel.CatalogViewModel.Albums.Any(x => x.Id == albumId));

            PhoneApplicationService.Current.SetPageArgument(new AlbumMapViewPage.Arguments { UserId = "default", AlbumData = new Album { Id = albumId, Title = "Map trip" } });
            AppHost.App.RootFrame.Navigate(AlbumMapViewPage.PageUri);
            AlbumMapViewPage page = AppHost.Page<AlbumMapViewPage>();
            Map map = null;
            // The map is created inside the content control some time after navigation, so this
            // polls until it exists and holds the two located photos.
            AppHost.Run(() => (map = page.mapContentControl.Content as Map) != null && Pins(map).Count() == 2);
            var album = (AlbumViewModel)page.DataContext;
            // Setting the strip's items here creates item containers, which are looked up from the
            // strip later in the test.
            page.photoStripListBox.ItemsSource = album.Images; // as {Binding Images}
            Assert.Equal(new[] { ids[0], ids[1] }.OrderBy(i => i), Pins(map).Select(p => ((PhotoViewModel)p.DataContext).Id).OrderBy(i => i));
            // Only checks the portrait arrangement: a horizontal strip in the grid's second row.
            Assert.Equal(Orientation.Horizontal, page.photoStripListBox.FindVisualChild<VirtualizingStackPanel>().Orientation); // portrait: the strip along the bottom
            Assert.Equal(1, page.photoStripListBox.GetValue(Grid.RowProperty));
            Assert.InRange(map.Mode.Center.Longitude, 12.5, 12.6); // the view fits both photos
            Assert.InRange(map.Mode.Center.Latitude, 41.8, 41.9);

            // aerial and back to road keep the view; reset fits the photos again
            double zoom = map.Mode.ZoomLevel;
            AppHost.Tap(page, "OnApplicationBarAerialViewMenuItemClick");
            Assert.IsType<AerialMode>(map.Mode);
            Assert.Equal("aerial view off", page.ApplicationBar.MenuItems.Cast<ApplicationBarMenuItem>().Single(m => m.Text.StartsWith("aerial")).Text);
            Assert.Equal(zoom, map.Mode.ZoomLevel);
            AppHost.Tap(page, "OnApplicationBarAerialViewMenuItemClick");
            Assert.IsType<RoadMode>(map.Mode);
            // Moves the view far away from the photos, so that the reset visibly brings it back to
            // the fitted centre and zoom.
            map.SetView(new System.Device.Location.GeoCoordinate(0, 0), 3);
            AppHost.Tap(page, "OnApplicationBarRestMapMenuItemClick");
            Assert.Equal(zoom, map.Mode.ZoomLevel);
            Assert.InRange(map.Mode.Center.Longitude, 12.5, 12.6);

            // a pin opens its photo in the slide view
            FrameworkElement pinA = Pins(map).First(p => ((PhotoViewModel)p.DataContext).Id == ids[0]);
            // The pin's own Expand button is passed as the sender, so the page can tell which
            // photo to open.
            AppHost.Tap(page, "OnPhotoExpandButtonClick", pinA.FindVisualChild<Button>("ExpandButton"));
            AppHost.Page<AlbumSlideViewPage>();
            Assert.Equal(ids[0], PhoneApplicationService.Current.GetPageArgument<AlbumSlideViewPage.Arguments>().PhotoId);
            AppHost.App.RootFrame.PressBackKey();
            // Going back gives a page whose map is built again, so the map, view model and strip
            // items are looked up anew.
            page = AppHost.Page<AlbumMapViewPage>();
            AppHost.Run(() => (map = page.mapContentControl.Content as Map) != null && Pins(map).Count() == 2);
            album = (AlbumViewModel)page.DataContext;
            page.photoStripListBox.ItemsSource = album.Images;

            // edit: move a's pin 48 px right, remove b's, drop c from the strip onto the map's center, done
            AppHost.Tap(page, "OnApplicationBarEditMapMenuItemClick");
            pinA = Pins(map).First(p => ((PhotoViewModel)p.DataContext).Id == ids[0]);
            // Expected spot for pin A: its location is turned into a screen point, moved 48 px
            // right, and turned back into a location. A purely horizontal move keeps the latitude
            // at 41.9, which the check below relies on.
            var movedTo = map.Mode.ViewportPointToLocation(Offset(map.Mode.LocationToViewportPoint(new System.Device.Location.GeoCoordinate(41.9, 12.5)), 48, 0));
            // The drag is replayed as started, delta and completed events on the pin itself, in
            // that order.
            AppHost.Tap(page, "OnPinGridDragStarted", pinA, new DragStartedGestureEventArgs());
            AppHost.Tap(page, "OnPinGridDragDelta", pinA, new DragDeltaGestureEventArgs { HorizontalChange = 48, Direction = Orientation.Horizontal });
            AppHost.Tap(page, "OnPinGridGestureCompleted", pinA, new GestureEventArgs());
            FrameworkElement pinB = Pins(map).First(p => ((PhotoViewModel)p.DataContext).Id == ids[1]);
            AppHost.Tap(page, "OnPhotoRemoveButtonClick", pinB.FindVisualChild<Button>("RemoveButton"));
            PhotoViewModel c = album.Images.Single(p => p.Id == ids[2]);
            var stripItem = (FrameworkElement)page.photoStripListBox.ItemContainerGenerator.ContainerFromItem(c);
            Grid stripGrid = stripItem.FindVisualChild<Grid>();
            // The strip item's grid is the drag source that the strip handlers receive.
            AppHost.Tap(page, "OnStripPhotoDragDelta", stripGrid, new DragDeltaGestureEventArgs { VerticalChange = -10, Direction = Orientation.Vertical }); // across the strip: lifts the photo
            AppHost.Tap(page, "OnStripPhotoDragDelta", stripGrid, new DragDeltaGestureEventArgs { HorizontalChange = 240, VerticalChange = 400, Direction = Orientation.Vertical });
            AppHost.Tap(page, "OnStripPhotoGestureCompleted", stripGrid, new GestureEventArgs());
            // The map's centre is read after the drop, and the test expects photo C to have been
            // stored exactly here.
            var center = map.Mode.Center;
            AppHost.Tap(page, "OnEditMapDoneButtonClick");
            // Waits for the save to finish before restoring the culture and reading from the
            // service.
            AppHost.Run(() => page.UpdateProgressText.Text == "Done...");
            CultureInfo.CurrentCulture = culture;

            // A separate listing reads what the service actually stored, independent of the page's
            // view model.
            var server = new AlbumListing(session);
            Seed.Await(h => server.RefreshCompleted += h, () => server.Refresh("alice", albumId));
            Point? a = server.Photos.Single(p => p.Id == ids[0]).GeoLocation, cc = server.Photos.Single(p => p.Id == ids[2]).GeoLocation;
            Assert.Equal(movedTo.Longitude, a.Value.X, 6);
            Assert.Equal(41.9, a.Value.Y, 6);
            // Removing pin B clears the location on the service instead of leaving the old one.
            Assert.Null(server.Photos.Single(p => p.Id == ids[1]).GeoLocation);
            Assert.Equal(center.Longitude, cc.Value.X, 6);
            Assert.Equal(center.Latitude, cc.Value.Y, 6);
            // After editing, the map keeps pin A (moved) and pin C (dropped), while B is gone:
            // still two pins.
            Assert.Equal(2, Pins(map).Count());
        }

        [Fact]
        public void SharedPhotoAsksTrialToBuyThenUploadsToAPickedOrNewAlbum()
        {
            // The shared file lives in a temporary pictures folder with a Camera Roll subfolder.
            // The FileId in the start query names it by that relative path, with the space
            // escaped.
            string pictures = Directory.CreateTempSubdirectory("pictures").FullName;
            Directory.CreateDirectory(Path.Combine(pictures, "Camera Roll"));
            File.WriteAllBytes(Path.Combine(pictures, "Camera Roll", "sea.jpg"), Seed.Jpeg(64, 48, color: Blue));
            Start("?Action=ShareContent&FileId=Camera%20Roll/sea.jpg", pictures);
            AppHost.SignIn("alice@gmail.com", "secret");
            LoginSession session = App.MainViewModel.LoginSession;
            var main = AppHost.Page<MainPage>();
            PhotoUploadSelectAlbumControl picker = null;
            // The picker is added to the main page only after sign-in, and it is usable once its
            // DataContext is the catalog.
            AppHost.Run(() => (picker = main.photoUploadSelectAlbumContainer.Children.OfType<PhotoUploadSelectAlbumControl>().FirstOrDefault()) != null && picker.DataContext is CatalogViewModel);
            picker.albumListBox.ItemsSource = App.MainViewModel.CatalogViewModel.Albums; // as {Binding Albums}

            // a new album made from the picker comes back selected
            AppHost.Tap(picker, "CreateNewAlbumButton_Click");
            var properties = AppHost.Page<AlbumPropertiesPage>();
            // The new album's title is filled in through the page argument that the properties
            // page was opened with.
            PhoneApplicationService.Current.GetPageArgument<AlbumPropertiesPage.Arguments>().Title = "Shared";
            LicenseInformation.Trial = false;
            AppHost.Tap(properties, "ApplicationBarCheck_Click");
            main = AppHost.Page<MainPage>();
            // Back on the main page, the picker is found again and its list is given the albums
            // again before the selection is read.
            picker = main.photoUploadSelectAlbumContainer.Children.OfType<PhotoUploadSelectAlbumControl>().Single();
            picker.albumListBox.ItemsSource = App.MainViewModel.CatalogViewModel.Albums;
            AppHost.Run(() => picker.albumListBox.SelectedItem != null);
            Assert.Equal("Shared", ((AlbumViewModel)picker.albumListBox.SelectedItem).Title);
            // The upload button becomes enabled once an album is selected.
            Assert.True(picker.uploadButton.IsEnabled);

            // In trial mode the upload is refused: the paid-version message is shown and no upload
            // is queued.
            LicenseInformation.Trial = true;
            AppHost.Tap(picker, "uploadButton_Click");
            Assert.Contains("only available in the paid version", AppHost.Output.ToString());
            Assert.Empty(App.MainViewModel.PhotoUploadScheduler.PhotoUploads);

            LicenseInformation.Trial = false;
            string albumId = ((AlbumViewModel)picker.albumListBox.SelectedItem).Id;
            AppHost.Tap(picker, "uploadButton_Click");
            AppHost.Page<PhotoUploadStatusPage>();
            AlbumListing photos = null;
            // Each pass builds a new listing and refreshes it, so the loop ends once the service
            // lists a photo in the album.
            AppHost.Run(() =>
            {
                photos = new AlbumListing(session);
                Seed.Await(h => photos.RefreshCompleted += h, () => photos.Refresh("alice", albumId));
                return photos.Photos.Count > 0;
            });
            // Byte equality with the shared file shows the photo was uploaded unchanged.
            Assert.Equal(Seed.Jpeg(64, 48, color: Blue), TestService.Download(photos.Photos.Single().Media.Content.Url));
            // A finished upload clears the id of the shared photo.
            Assert.Null(PhotoUploadSelectAlbumControl.SharePhotoId);
        }

        [Fact]
        public void AboutShowsVersionTrialBuyRateFeedbackAndPrivacy()
        {
            Start();
            AppHost.Tap(AppHost.Page<MainPage>(), "AboutButton_Click");
            var about = AppHost.Page<AboutPage>();
            // A fresh start is in trial mode, so the trial text and the buy button are visible.
            Assert.Equal(Visibility.Visible, about.TrialVersionText.Visibility);
            Assert.Equal(Visibility.Visible, about.BuyAppButton.Visibility);
            AppHost.Tap(about, "OnBuyAppButtonClick");
            AppHost.Tap(about, "OnRateAppButtonClick");
            AppHost.Tap(about, "OnSendFeedbackButtonClick");
            // The launched tasks are written to the host output, which is where these checks look
            // for them.
            string shown = AppHost.Output.ToString();
            Assert.Contains("MarketplaceDetailTask", shown);
            Assert.Contains("MarketplaceReviewTask", shown);
            Assert.Contains("feedback@photoviewer.example", shown);
            Assert.Contains("PicasaPhone 1.6: Feedback", shown);
            AppHost.Tap(about, "OnPrivacyStatementButtonClick");
            AppHost.Page<PrivacyStatementPage>();

            // Two back presses leave the privacy statement page and then the about page, returning
            // to the main page.
            AppHost.App.RootFrame.PressBackKey();
            AppHost.App.RootFrame.PressBackKey();
            LicenseInformation.Trial = false;
            AppHost.Tap(AppHost.Page<MainPage>(), "AboutButton_Click");
            about = AppHost.Page<AboutPage>();
            // With a full licence, reopening the page hides both trial elements.
            Assert.Equal(Visibility.Collapsed, about.TrialVersionText.Visibility);
            Assert.Equal(Visibility.Collapsed, about.BuyAppButton.Visibility);
        }

        [Fact]
        public void ThumbnailsAreDownloadedOnceAndReadFromTheCacheAfterARestart()
        {
            Start();
            AppHost.SignIn("alice@gmail.com", "secret");
            LoginSession session = App.MainViewModel.LoginSession;
            string albumId = Seed.NewAlbum(session, "Cached");
            string photoId = Seed.AddPhoto(session, albumId, "t.jpg", Seed.Jpeg(64, 48, color: Blue));
            var listing = new AlbumListing(session);
            // The listing fetches the single photo so that its thumbnail entry can be turned into
            // the app's Thumbnail.
            Seed.Await(h => listing.GetPhotoCompleted += h, () => listing.GetPhoto(photoId, 104, EntryFields.None));
            var thumbnail = Thumbnail.FromYahooMediaThumbnail(listing.Photos.Single().Media.Thumbnail);

            var first = new ThumbnailViewModel("default", albumId, thumbnail);
            new PhotoLoadScheduler(2).QueueJob(first, 0);
            // The first load has to download the image from the service.
            AppHost.Run(() => first.Source != null);
            Assert.Equal(64, first.Source.PixelWidth);
            // Closing writes the cache catalog to storage, and the restart below reads it back.
            PhoneApplicationService.Current.RaiseClosing();

            // after a restart the thumbnail shows from the cache: its URL now points nowhere (the cache goes by the path)
            Start(cleanStore: false);
            // Only the port differs from the original URL, so the path that keys the cache is
            // unchanged.
            var again = new ThumbnailViewModel("default", albumId, new Thumbnail { Url = new UriBuilder(thumbnail.Url) { Port = 9 }.Uri.AbsoluteUri });
            new PhotoLoadScheduler(2).QueueJob(again, 0);
            AppHost.Run(() => again.Source != null);
            // The 48-pixel height matches the seeded 64x48 photo, so the image came from the
            // cache.
            Assert.Equal(48, again.Source.PixelHeight);
        }

        [Fact]
        public void CacheCatalogOverItsCapacityReusesTheOldestEntry()
        {
            Start();
            // Worked through: a and b fill 80 of the 100. Raising a's generation leaves b as the
            // oldest entry. Adding c would make 120, so b's slot is reused, and the total settles
            // at 80 with a and c present.
            var catalog = new PhotoCacheCatalog(100);
            catalog.AddEntry("a", 40, 0);
            catalog.AddEntry("b", 40, 0);
            catalog.RaiseGeneration("a");
            catalog.AddEntry("c", 40, 0);
            CacheEntry entry;
            Assert.False(catalog.TryGetCacheEntry("b", false, out entry));
            Assert.True(catalog.TryGetCacheEntry("a", false, out entry));
            Assert.True(catalog.TryGetCacheEntry("c", false, out entry));
            Assert.Equal(80, catalog.SizeTotal);
        }

        /// <summary>AppHost.Start, optionally on a prepared pictures folder.</summary>
        private static void Start(string query = "", string pictures = null, bool cleanStore = true)
        {
            // cleanStore is passed through, so callers choose whether isolated storage is wiped.
            AppHost.Start(query, cleanStore);
            // The variable is only set when a folder is given, so otherwise any earlier value
            // stays in place.
            if (pictures != null)
            {
                Environment.SetEnvironmentVariable("PHONE_PICTURES", pictures);
            }
        }

        private static System.Collections.Generic.IEnumerable<FrameworkElement> Pins(Map map)
        {
            // The pins are taken to be the children of the map's first child, a MapLayer.
            return ((MapLayer)map.Children[0]).Children.Cast<FrameworkElement>();
        }

        private static Point Offset(Point p, double x, double y)
        {
            // Shifts a viewport point by pixel amounts, used to predict where a dragged pin lands.
            return new Point(p.X + x, p.Y + y);
        }
    }
}
