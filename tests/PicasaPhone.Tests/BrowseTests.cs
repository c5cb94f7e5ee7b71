// JOBS 3-5: the main page after sign-in, my albums, people.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommonLibrary;
using CommonLibrary.ApplicationBar;
using Google.DataAPI.Photo;
using Google.DataAPI.Photo.Atom;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using PicasaPhone.Storage;
using PicasaPhone.ViewModels;
using Xunit;

namespace PicasaPhone.Tests
{
    /// <summary>
    /// Covers the main page after sign-in, the user's own album catalog and the people page. Each
    /// test seeds the service first and then starts the app.
    /// </summary>
    public class BrowseTests
    {
        public BrowseTests()
        {
            // The service must be running before the seeding that each test does ahead of
            // AppHost.Start.
            TestService.Start();
        }

        [Fact]
        public void MainPageShowsRecentPhotosCommentsAndBackgroundAndOpensThem()
        {
            var alice = Seed.Session("alice@gmail.com", "secret");
            var albumId = Seed.NewAlbum(alice, "Recent", AccessType.Public);
            var photos = new AlbumListing(alice);
            // Nine photos are 40 to 48 pixels wide, so a thumbnail's width tells which photo it
            // came from.
            for (int i = 0; i < 9; i++)
            {
                Assert.Null(Seed.Await(h => photos.AddPhotoCompleted += h, () => photos.AddPhoto(albumId, "p" + i + ".jpg", new MemoryStream(Seed.Jpeg(40 + i, 30)))).Error);
            }

            var bob = new CommentListing(Seed.Session("bob@gmail.com", "pw"));
            // Eleven comments are spread over the photos by i % 9, so "nice 9" lands on photo 0
            // and "nice 10" on photo 1.
            for (int i = 0; i < 11; i++)
            {
                Assert.Null(Seed.Await(h => bob.AddCommentCompleted += h, () => bob.AddComment("alice", albumId, photos.Photos[i % 9].Id, "nice " + i)).Error);
            }

            AppHost.Start();
            var page = AppHost.Page<MainPage>();
            // Before sign-in, the panorama still uses the page's own background brush resource.
            Assert.Same(page.Resources["PhoneBackgroundBrush"], page.mainPanorama.Background);
            AppHost.SignIn("alice@gmail.com", "secret");
            var main = App.MainViewModel;

            // Recent photos are the newest eight, newest first: photos 8 down to 1, leaving out
            // photo 0.
            Assert.Equal(photos.Photos.Skip(1).Reverse().Select(p => p.Id), main.RecentPhotosViewModel.Images.Select(p => p.Id));
            // Recent news keeps the ten newest comments, "nice 10" down to "nice 1"; "nice 0" is
            // dropped.
            Assert.Equal(Enumerable.Range(1, 10).Reverse().Select(i => "nice " + i), main.RecentNewsViewModel.NewsItems.Select(n => n.Comment.Body));
            AppHost.Run(() => main.RecentPhotosViewModel.Images.All(p => p.Thumbnail.Source != null) && main.RecentNewsViewModel.NewsItems.All(n => n.Thumbnail.Source != null));
            // The first recent image is photo 8, which was made 40 + 8 = 48 pixels wide.
            Assert.Equal(40 + 8, main.RecentPhotosViewModel.Images[0].Thumbnail.Source.PixelWidth);
            Assert.Equal("Recent", main.RecentNewsViewModel.NewsItems[0].Album);

            // Setting ItemsSource generates the item buttons, which ItemButton then looks up by
            // DataContext.
            page.RecentPhotosItemsControl.ItemsSource = main.RecentPhotosViewModel.Images;
            // Images[2] is photo 6 in the newest-first list 8, 7, 6, so the slide view must select
            // photo 6.
            AppHost.Tap(page, "RecentPhotoClick", ItemButton(page.RecentPhotosItemsControl, main.RecentPhotosViewModel.Images[2]));
            var slide = AppHost.Page<AlbumSlideViewPage>();
            AppHost.Run(() => (slide.panorama.SelectedItem as PhotoSlideViewModel)?.Id == photos.Photos[6].Id);
            // The background is changed while the slide view is showing; back on the main page,
            // the panorama shows that 20-pixel image.
            BackgroundPhotoManager.Instance.UpdateBackground(new MemoryStream(Seed.Jpeg(20, 10)));
            AppHost.App.RootFrame.PressBackKey();

            page = AppHost.Page<MainPage>();
            Assert.Equal(20, ((BitmapImage)((ImageBrush)page.mainPanorama.Background).ImageSource).PixelWidth);
            page.RecentNewsItemsControl.ItemsSource = main.RecentNewsViewModel.NewsItems;
            // News item 0 is "nice 10", which sits on photo 10 % 9 = 1, so the slide view opens on
            // photo 1.
            AppHost.Tap(page, "RecentNewsClick", ItemButton(page.RecentNewsItemsControl, main.RecentNewsViewModel.NewsItems[0]));
            slide = AppHost.Page<AlbumSlideViewPage>();
            AppHost.Run(() => (slide.panorama.SelectedItem as PhotoSlideViewModel)?.Id == photos.Photos[1].Id);

            // The next start shows the cached lists, then syncs them with what came since.
            Assert.Null(Seed.Await(h => photos.AddPhotoCompleted += h, () => photos.AddPhoto(albumId, "new.jpg", new MemoryStream(Seed.Jpeg(60, 30)))).Error);
            Assert.Null(Seed.Await(h => bob.AddCommentCompleted += h, () => bob.AddComment("alice", albumId, photos.Photos[9].Id, "fresh")).Error);
            // The store is kept this time, so the app starts from its cached lists and must fetch
            // only what was added since.
            AppHost.Start(cleanStore: false);
            AppHost.SignIn("alice@gmail.com", "secret");
            main = App.MainViewModel;
            AppHost.Run(() => main.RecentNewsViewModel.NewsItems[0].Comment.Body == "fresh" && main.RecentPhotosViewModel.Images[0].Id == photos.Photos[9].Id);
            // After the sync, the lists keep their lengths of 10 and 8: the oldest entry of each
            // is pushed out rather than the list growing.
            Assert.Equal(new[] { 10, 8 }, new[] { main.RecentNewsViewModel.NewsItems.Count, main.RecentPhotosViewModel.Images.Count });
            // "fresh" was left on photos.Photos[9], the new 60-pixel photo, so the news thumbnail
            // must be 60 wide.
            AppHost.Run(() => main.RecentNewsViewModel.NewsItems[0].Thumbnail.Source?.PixelWidth == 60 && main.RecentPhotosViewModel.Images[0].Thumbnail.Source != null);
        }

        [Fact]
        public void MyAlbumsListCachedThenSyncedAndAddAlbumIsPaid()
        {
            var dave = Seed.Session("dave@gmail.com", "pw4");
            // The six-character tag keeps this test's album titles apart from albums left on the
            // same account.
            var tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            var coverId = Seed.NewAlbum(dave, "Cover " + tag, AccessType.Private);
            string coverPhoto = Seed.AddPhoto(dave, coverId, "c.jpg", Seed.Jpeg(33, 22));

            AppHost.Start();
            AppHost.SignIn("dave@gmail.com", "pw4");
            AppHost.Tap(AppHost.Page<MainPage>(), "MyAlbumsButton_Click");
            var page = AppHost.Page<CatalogPage>();
            var catalog = App.MainViewModel.CatalogViewModel;
            Assert.Equal("my photos", page.PageTitle.Text);
            AppHost.Run(() => catalog.Albums.Any(a => a.Id == coverId && a.CoverThumbnail.Source != null));
            // The cover thumbnail comes from the 33 by 22 photo, so its width is 33.
            Assert.Equal(33, catalog.Albums.Single(a => a.Id == coverId).CoverThumbnail.Source.PixelWidth);

            // Added elsewhere, the cover deleted: the next start shows the cached list first, then,
            // once the cover has failed to load, the synced one.
            var laterId = Seed.NewAlbum(dave, "Later " + tag, AccessType.Public);
            var photos = new AlbumListing(dave);
            // Deleting the only photo leaves the cached catalog pointing at a cover that no longer
            // loads.
            Assert.Null(Seed.Await(h => photos.DeletePhotoCompleted += h, () => photos.DeletePhoto(coverPhoto)).Error);
            AppHost.Start(cleanStore: false);
            AppHost.SignIn("dave@gmail.com", "pw4");
            catalog = App.MainViewModel.CatalogViewModel;
            // Straight after sign-in, the catalog still holds the cached list: the old title is
            // there and the new album is not.
            Assert.Equal("Cover " + tag, catalog.Albums.Single(a => a.Id == coverId).Title);
            Assert.DoesNotContain(catalog.Albums, a => a.Id == laterId);
            AppHost.Tap(AppHost.Page<MainPage>(), "MyAlbumsButton_Click");
            page = AppHost.Page<CatalogPage>();
            AppHost.Run(() => catalog.Albums.Any(a => a.Id == laterId));

            // Back from the form drops the new album.
            AppHost.Tap(page, "AddAlbumAppbarButton_Click");
            ((AlbumPropertiesPage.AlbumPropertiesViewModel)AppHost.Page<AlbumPropertiesPage>().DataContext).Title = "Nope " + tag;
            // Leaving the form with back must not create the album; the server check further down
            // confirms that "Nope" was never added.
            AppHost.App.RootFrame.PressBackKey();
            page = AppHost.Page<CatalogPage>();
            AppHost.Pump();

            // Opened with no stored form, typing leaves done disabled.
            AppHost.App.RootFrame.Navigate(AlbumPropertiesPage.PageUri);
            // The page is reached here without a stored form, so a text change must leave the done
            // button disabled.
            var empty = AppHost.Page<AlbumPropertiesPage>();
            AppHost.Tap(empty, "OnTextBoxTextChanged", WpfHelpers.FindVisualChild<TextBox>(empty));
            Assert.False(((ApplicationBarIconButton)empty.ApplicationBar.Buttons[0]).IsEnabled);
            AppHost.App.RootFrame.PressBackKey();
            page = AppHost.Page<CatalogPage>();
            AppHost.Pump();

            AppHost.Tap(page, "AddAlbumAppbarButton_Click");
            var properties = AppHost.Page<AlbumPropertiesPage>();
            var form = (AlbumPropertiesPage.AlbumPropertiesViewModel)properties.DataContext;
            form.Title = "Hiking " + tag;
            form.Description = "Alps";
            form.AccessType = AccessType.Public;
            // The text-change handler runs after the fields are filled, as typing would, before
            // done is tapped.
            AppHost.Tap(properties, "OnTextBoxTextChanged", WpfHelpers.FindVisualChild<TextBox>(properties));
            AppHost.Tap(properties, "ApplicationBarCheck_Click");
            Assert.Contains("Add album is only available in the paid version", AppHost.Output.ToString());
            // In trial, done prints the paid-version message and the form stays on screen.
            Assert.Same(properties, AppHost.App.RootFrame.Content);

            LicenseInformation.Trial = false;
            AppHost.Tap(properties, "ApplicationBarCheck_Click");
            AppHost.Page<CatalogPage>();
            AppHost.Run(() => catalog.Albums.Any(a => a.Title == "Hiking " + tag));
            var server = new CatalogListing(dave);
            Assert.Null(Seed.Await(h => server.RefreshCompleted += h, () => server.Refresh("dave")).Error);
            Assert.DoesNotContain(server.Albums, a => a.Media.Title == "Nope " + tag);
            var added = server.Albums.Single(a => a.Media.Title == "Hiking " + tag);
            // A new album gets today's local date converted to UTC as its timestamp, along with
            // the description and access from the form.
            Assert.Equal(new object[] { "Alps", AccessType.Public, DateTime.Today.ToUniversalTime() }, new object[] { added.Media.Description, added.Access, added.Timestamp });
        }

        [Fact]
        public void PeopleGroupedByLetterOpenAFriendsPublicAlbumsReadOnly()
        {
            var bob = Seed.Session("bob@gmail.com", "pw");
            var tag = Guid.NewGuid().ToString("N").Substring(0, 6);
            var open = Seed.NewAlbum(bob, "Open " + tag, AccessType.Public);
            var hidden = Seed.NewAlbum(bob, "Hidden " + tag, AccessType.Private);

            AppHost.Start();
            AppHost.SignIn("alice@gmail.com", "secret");

            // offline the first load fails; back, online, People again
            string online = Environment.GetEnvironmentVariable("PHOTO_SERVICE_URL");
            // The service URL is pointed at another port on the same host, so the first contact
            // load fails.
            Environment.SetEnvironmentVariable("PHOTO_SERVICE_URL", new UriBuilder(online) { Port = 9 }.Uri.AbsoluteUri);
            AppHost.Tap(AppHost.Page<MainPage>(), "FriendsAlbumsButton_Click");
            var people = App.MainViewModel.ContactsViewModel;
            AppHost.Run(() => people.IsContactsLoaded && !people.IsProgressActive);
            // A failed load ends with the loaded flag set and progress off, but ContactGroups
            // stays null.
            Assert.Null(people.ContactGroups);
            AppHost.App.RootFrame.PressBackKey();
            Environment.SetEnvironmentVariable("PHOTO_SERVICE_URL", online);
            // The URL is restored before People is opened again, so this second load can succeed.
            AppHost.Tap(AppHost.Page<MainPage>(), "FriendsAlbumsButton_Click");
            var page = AppHost.Page<FriendsPage>();
            AppHost.Run(() => people.ContactGroups != null && people.ContactGroups.SelectMany(g => g).All(c => c.Thumbnail.Source != null));
            // Contacts are grouped by the first letter of the nickname; only two contacts exist,
            // one under "b" and one under "c".
            Assert.Equal(new[] { "b:bob", "c:carol" }, people.ContactGroups.SelectMany(g => g.Select(c => g.Key + ":" + c.Nickname)));
            var noNickname = new PicasaPhone.Data.Contact();
            // Comparing a contact that has no nickname with itself gives 0.
            Assert.Equal(0, PicasaPhone.Data.Contact.CompareByNickname(noNickname, noNickname));

            page.FriendsLongListSelector.ItemsSource = people.ContactGroups;
            // Group 2 opens bob further down, so group 3 holds carol. Both selections, made in
            // trial, print the paid message once each, and the page stays.
            page.FriendsLongListSelector.SelectedItem = people.ContactGroups[3][0];
            page.FriendsLongListSelector.SelectedItem = people.ContactGroups[3][0];
            Assert.Equal(2, Regex.Matches(AppHost.Output.ToString(), "View people album is only available in the paid version").Count);
            AppHost.Pump();
            Assert.Same(page, AppHost.App.RootFrame.Content);

            LicenseInformation.Trial = false;
            page.FriendsLongListSelector.SelectedItem = people.ContactGroups[2][0];
            var catalogPage = AppHost.Page<CatalogPage>();
            // A friend's catalog shows the friend's user name as its title.
            Assert.Equal("bob", catalogPage.PageTitle.Text);
            AppHost.Run(() => catalogPage.DataContext is CatalogViewModel && ((CatalogViewModel)catalogPage.DataContext).IsAlbumsLoaded);
            var albums = ((CatalogViewModel)catalogPage.DataContext).Albums;
            Assert.Contains(albums, a => a.Id == open && a.Title == "Open " + tag);
            // Only the friend's public album is listed; the private one is left out, and every
            // album carries the friend's UserId.
            Assert.DoesNotContain(albums, a => a.Id == hidden);
            Assert.All(albums, a => Assert.Equal("bob", a.UserId));

            // a friend's album offers no upload, edit, delete or share
            AlbumTileViewPage tiles = AlbumTests.OpenAlbum("Open " + tag, catalogPage);
            Assert.False(((Microsoft.Phone.Shell.ApplicationBarIconButton)tiles.ApplicationBar.Buttons[0]).IsEnabled);
            Assert.False(tiles.ApplicationBar.FindMenuItem("editAlbum").IsEnabled);
            Assert.False(tiles.ApplicationBar.FindMenuItem("deleteAlbum").IsEnabled);
            Assert.False(tiles.ApplicationBar.FindMenuItem("shareAlbum").IsEnabled);
        }

        private static Button ItemButton(ItemsControl control, object item)
        {
            // The first Button under the control whose DataContext is the given item is returned;
            // it stands in for the tile the user taps.
            return WpfHelpers.GetVisualDescendents<Button>(control, true).First(b => b.DataContext == item);
        }
    }
}
