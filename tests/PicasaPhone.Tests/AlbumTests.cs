// The album page (JOBS 6): tiles, slide view, map, upload, edit, delete and share, from the catalog.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommonLibrary;
using Microsoft.Phone.Marketplace;
using PicasaPhone.ViewModels;
using Xunit;

namespace PicasaPhone.Tests
{
    /// <summary>
    /// The album page is driven end to end from a seeded account with two photos. OpenAlbum is
    /// shared with BrowseTests, which passes in a friend's catalog page instead of opening the
    /// user's own.
    /// </summary>
    public class AlbumTests
    {
        [Fact]
        public void AlbumPageShowsTilesOpensSlideAndMapEditsSharesAndDeletes()
        {
            var alice = Seed.Session("alice@gmail.com", "secret");
            // The random suffix keeps the title distinct from the account's other albums, because
            // OpenAlbum picks its album by title with First.
            string title = "Tiles " + Guid.NewGuid().ToString("N");
            string albumId = Seed.NewAlbum(alice, title);
            Seed.AddPhoto(alice, albumId, "one.jpg");
            Seed.AddPhoto(alice, albumId, "two.jpg");

            // Start resets the isolated store, the storage singletons and the view model, and puts
            // the license back to trial. Every paid action below therefore fails until Trial is
            // cleared.
            AppHost.Start();
            AppHost.SignIn("alice", "secret");
            AlbumTileViewPage page = OpenAlbum(title);
            var album = (AlbumViewModel)page.DataContext;
            // The photos load asynchronously, so the dispatcher is pumped until both have arrived;
            // Run fails the test after 20 seconds.
            AppHost.Run(() => album.Images.Count == 2);
            // Sorting by title makes the check independent of the order the listing returns.
            Assert.Equal(new[] { "one.jpg", "two.jpg" }, album.Images.Select(p => p.Title).OrderBy(t => t));

            // A tile opens the slide view on its photo; back, the map.
            AppHost.Tap(page, "OnPhotoClick", new Button { DataContext = album.Images[1] });
            AppHost.Page<AlbumSlideViewPage>();
            // The slide page's argument carries the id of the tile's photo, Images[1] here, not of
            // the first photo.
            Assert.Equal(album.Images[1].Id, Microsoft.Phone.Shell.PhoneApplicationService.Current.GetPageArgument<AlbumSlideViewPage.Arguments>().PhotoId);
            AppHost.App.RootFrame.GoBack();
            // The page is read again from the frame after each GoBack, so later taps go to
            // whatever instance the frame now shows.
            page = AppHost.Page<AlbumTileViewPage>();
            AppHost.Tap(page, "OnMapButtonClick");
            AppHost.Page<AlbumMapViewPage>();
            AppHost.App.RootFrame.GoBack();
            page = AppHost.Page<AlbumTileViewPage>();

            // Upload and edit are paid.
            AppHost.Tap(page, "OnUploadButtonClick");
            // With Trial still true, the upload handler prints the paid-version message to Output
            // and stays on the tile page.
            Assert.Contains("only available in the paid version", AppHost.Output.ToString());
            Assert.IsType<AlbumTileViewPage>(AppHost.App.RootFrame.Content);

            // Share: the album's link is e-mailed.
            AppHost.Tap(page, "OnShareAlbumMenuItemClick");
            // Sharing finishes asynchronously, so the test waits for the mail text; the link must
            // hold the owner's "/alice/" path.
            AppHost.Run(() => AppHost.Output.ToString().Contains("shared an album with you"));
            Assert.Contains("/alice/", AppHost.Output.ToString());

            // Edit (paid): the server's album changes.
            LicenseInformation.Trial = false;
            AppHost.Tap(page, "OnEditAlbumMenuItemClick");
            AlbumPropertiesPage properties = AppHost.Page<AlbumPropertiesPage>();
            // The title and description are changed on the argument object the properties page
            // received, then done is tapped. The wait below checks that both values reach the
            // server.
            var args = Microsoft.Phone.Shell.PhoneApplicationService.Current.GetPageArgument<AlbumPropertiesPage.Arguments>();
            args.Title = title + " edited";
            args.Description = "new words";
            AppHost.Tap(properties, "ApplicationBarCheck_Click");
            page = AppHost.Page<AlbumTileViewPage>();
            AppHost.Run(() => Seed.ServerAlbums(alice).Any(a => a.Id == albumId && a.Media.Title == title + " edited" && a.Media.Description == "new words"));

            // Delete: back on the catalog, gone from the list and the server.
            AppHost.Tap(page, "OnDeleteAlbumMenuItemClick");
            CatalogPage catalog = AppHost.Page<CatalogPage>();
            // The server and the catalog view model update separately, so each removal is waited
            // for on its own.
            AppHost.Run(() => Seed.ServerAlbums(alice).All(a => a.Id != albumId));
            AppHost.Run(() => ((CatalogViewModel)catalog.DataContext).Albums.All(a => a.Id != albumId));
        }

        internal static AlbumTileViewPage OpenAlbum(string title, CatalogPage catalog = null)
        {
            if (catalog == null)
            {
                // A null sender makes Tap pass the page itself; the RoutedEventArgs are given
                // explicitly.
                AppHost.Tap(AppHost.Page<MainPage>(), "MyAlbumsButton_Click", null, new RoutedEventArgs());
                catalog = AppHost.Page<CatalogPage>();
            }

            // The catalog's view model may be set, and its albums loaded, only after the page
            // appears, so both are awaited.
            AppHost.Run(() => catalog.DataContext is CatalogViewModel c && c.Albums.Any(a => a.Title == title));
            var albums = ((CatalogViewModel)catalog.DataContext).Albums;
            // Binding ItemsSource here and pumping once lets the ItemsControl generate the item
            // containers. Without that, ContainerFromItem has no container to return for the
            // album.
            catalog.AlbumsItemsControl.ItemsSource = albums;
            AppHost.Pump();
            var container = (ContentPresenter)catalog.AlbumsItemsControl.ItemContainerGenerator.ContainerFromItem(albums.First(a => a.Title == title));
            // The first Grid inside the album's container is sent as the sender, as a manipulation
            // on that thumbnail would send it.
            AppHost.Tap(catalog, "OnThumbnailGridManipulationCompleted", CommonLibrary.WpfHelpers.FindVisualChild<Grid>(container), new ManipulationCompletedEventArgs());
            return AppHost.Page<AlbumTileViewPage>();
        }
    }
}
