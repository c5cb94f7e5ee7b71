// The data-API library against the stand-in photo service, each call as the app makes it.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using Google.DataAPI;
using Google.DataAPI.Photo;
using Google.DataAPI.Photo.Atom;
using Xunit;

namespace PicasaPhone.Tests
{
    /// <summary>
    /// Each test calls the data-API listings directly and checks what the service stores and
    /// returns, with no app or page involved.
    /// </summary>
    public class LibraryTests
    {
        public LibraryTests()
        {
            // Every test needs the service running before its first sign-in.
            TestService.Start();
        }

        [Fact]
        public void SignInGivesSessionOrBadAuthentication()
        {
            var wrong = Seed.Login("dave@gmail.com", "nope");
            // A wrong password gives no session, and the error code is BadAuthentication.
            Assert.Null(wrong.Session);
            Assert.Equal(AccountAuthorizationErrorCode.BadAuthentication, wrong.Error.ErrorCode);

            var right = Seed.Login("dave@gmail.com", "pw4");
            Assert.Null(right.Error);
            // The session's UserID is the part of the address before "@".
            Assert.Equal("dave", right.Session.UserID);
            Assert.False(string.IsNullOrEmpty(right.Session.Auth));
        }

        [Fact]
        public void CaptchaAfterThreeWrongTriesAndItsAnswerSignsIn()
        {
            // Three wrong passwords in a row make the next sign-in demand a captcha, even with the
            // right password.
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(AccountAuthorizationErrorCode.BadAuthentication, Seed.Login("carol@gmail.com", "bad").Error.ErrorCode);
            }

            var challenge = Assert.IsType<AccountAuthorizationCaptchaException>(Seed.Login("carol@gmail.com", "pw3").Error);
            // The captcha URL is built from the challenge's token.
            Assert.Equal("https://www.google.com/accounts/Captcha?ctoken=" + challenge.CaptchaToken, challenge.CaptchaUrl.AbsoluteUri);
            // The captcha download starts with "BM", the bitmap file signature.
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(TestService.Download(challenge.CaptchaUrl.AbsoluteUri), 0, 2));
            // A wrong answer to the captcha only brings another challenge.
            Assert.IsType<AccountAuthorizationCaptchaException>(Seed.Login("carol@gmail.com", "pw3", challenge.CaptchaToken, "wrong").Error);

            var answer = TestService.Accounts.CaptchaAnswer(challenge.CaptchaToken);
            Assert.Equal("carol", Seed.Login("carol@gmail.com", "pw3", challenge.CaptchaToken, answer).Session.UserID);
            // Once the captcha has been answered, a plain sign-in works again.
            Assert.NotNull(Seed.Login("carol@gmail.com", "pw3").Session);
        }

        [Fact]
        public void CatalogAddsEditsGetsListsAndDeletesAlbums()
        {
            var catalog = new CatalogListing(Seed.Session());
            var date = new DateTime(2011, 5, 1, 10, 0, 0, DateTimeKind.Utc);
            // AddNewAlbum appends the new album to the listing, so Albums.Last() is the one just
            // added. It starts with no photos.
            Assert.Null(Seed.Await(h => catalog.AddAlbumCompleted += h, () => catalog.AddNewAlbum("Holidays", date, "Sea", AccessType.Public)).Error);
            var added = catalog.Albums.Last();
            Assert.Equal(new[] { "Holidays", "Sea", "alice" }, new[] { added.Media.Title, added.Media.Description, added.User });
            Assert.Equal(date, added.Timestamp);
            Assert.Equal(AccessType.Public, added.Access);
            Assert.Equal(0u, added.NumPhotos);

            Assert.Null(Seed.Await(h => catalog.EditAlbumCompleted += h, () => catalog.EditAlbum(added.Id, "Trip", date, "Hills", AccessType.Private)).Error);
            Assert.Equal(AccessType.Private, catalog.Albums.Last().Access);
            // GetAlbum re-reads the album into the same listing, which then shows the edited title
            // and description.
            Assert.Null(Seed.Await(h => catalog.GetAlbumCompleted += h, () => catalog.GetAlbum(added.Id)).Error);
            Assert.Equal(new[] { "Trip", "Hills" }, new[] { catalog.Albums.Last().Media.Title, catalog.Albums.Last().Media.Description });
            Assert.False(string.IsNullOrEmpty(catalog.Albums.Last().AlternateUrl));

            var listing = new CatalogListing(Seed.Session());
            // A fresh listing sees the edit too, so the change was stored on the server and not
            // only in the local object.
            Assert.Null(Seed.Await(h => listing.RefreshCompleted += h, () => listing.Refresh("alice")).Error);
            Assert.Equal("Trip", listing.Albums.Single(a => a.Id == added.Id).Media.Title);

            Assert.Null(Seed.Await(h => catalog.DeleteAlbumCompleted += h, () => catalog.DeleteAlbum(added.Id)).Error);
            var after = new CatalogListing(Seed.Session());
            Seed.Await(h => after.RefreshCompleted += h, () => after.Refresh("alice"));
            Assert.DoesNotContain(after.Albums, a => a.Id == added.Id);
        }

        [Fact]
        public void AlbumUploadsFindsEditsReplacesAndDeletesPhotos()
        {
            var albumId = Seed.NewAlbum(Seed.Session());
            var photos = new AlbumListing(Seed.Session());
            // The service takes the photo's width and height from this header, so 640 by 480 come
            // back as Width and Height.
            var bytes = JpegHeader(640, 480);
            Assert.Null(Seed.Await(h => photos.AddPhotoCompleted += h, () => photos.AddPhoto(albumId, "beach.jpg", new MemoryStream(bytes))).Error);
            var photo = photos.Photos.Last();
            // Size is the byte count of the upload, 23 bytes for this header.
            Assert.Equal(new object[] { "beach.jpg", albumId, 640UL, 480UL, (ulong)bytes.Length },
                new object[] { photo.Media.Title, photo.AlbumId, photo.Width, photo.Height, photo.Size });
            var url = photo.Media.Content.Url;
            Assert.Equal(bytes, TestService.Download(url));
            // Inserting "d/" before the file name, for example ".../beach.jpg" becoming
            // ".../d/beach.jpg", downloads the same bytes.
            Assert.Equal(bytes, TestService.Download(url.Insert(url.LastIndexOf('/') + 1, "d/")));
            Assert.Equal(bytes, TestService.Download(photo.Media.Thumbnail.Url));

            var refreshed = new AlbumListing(Seed.Session());
            Assert.Null(Seed.Await(h => refreshed.RefreshCompleted += h, () => refreshed.Refresh("alice", albumId)).Error);
            Assert.Equal(photo.Id, refreshed.Photos.Single().Id);

            var byId = new AlbumListing(Seed.Session());
            Seed.Await(h => byId.GetPhotoCompleted += h, () => byId.GetPhoto(photo.Id, 104, EntryFields.Entry));
            Assert.Equal(albumId, byId.Photos.Single().AlbumId);
            var byName = new AlbumListing(Seed.Session());
            // The lookup by name finds beach.jpg. The miss on other.jpg adds nothing, so the
            // listing still holds exactly one photo.
            Seed.Await(h => byName.GetPhotoCompleted += h, () => byName.GetPhoto(albumId, "beach.jpg", 104, EntryFields.None));
            Seed.Await(h => byName.GetPhotoCompleted += h, () => byName.GetPhoto(albumId, "other.jpg", 104, EntryFields.None));
            Assert.Equal(photo.Id, byName.Photos.Single().Id);

            Assert.Null(Seed.Await(h => photos.EditPhotoCompleted += h, () => photos.EditPhoto(albumId, photo.Id, "At the sea", new Point(12.5, 41.9))).Error);
            Assert.Equal("At the sea", photos.Photos.Last().Media.Description);
            Assert.Equal(new Point(12.5, 41.9), photos.Photos.Last().GeoLocation);
            // A null description leaves the description as it was, while NullGeoLocaiton clears
            // the location.
            Seed.Await(h => photos.EditPhotoCompleted += h, () => photos.EditPhoto(albumId, photo.Id, null, Values.NullGeoLocaiton));
            Assert.Null(photos.Photos.Last().GeoLocation);
            Assert.Equal("At the sea", photos.Photos.Last().Media.Description);

            // Editing with a stream replaces the image: its version changes and the new size, 800
            // wide, is read from the new header.
            Assert.Null(Seed.Await(h => photos.EditPhotoCompleted += h, () => photos.EditPhoto(albumId, photo.Id, new MemoryStream(JpegHeader(800, 600)))).Error);
            Assert.NotEqual(photo.ImageVersion, photos.Photos.Last().ImageVersion);
            Assert.Equal(800UL, photos.Photos.Last().Width);

            var recent = new AlbumListing(Seed.Session());
            // With a limit of 1, the recent photos are just the newest one, the photo uploaded
            // above.
            Assert.Null(Seed.Await(h => recent.GetRecentPhotosCompleted += h, () => recent.GetRecentPhotos(1)).Error);
            Assert.Equal(photo.Id, recent.Photos.Single().Id);

            Assert.Null(Seed.Await(h => photos.DeletePhotoCompleted += h, () => photos.DeletePhoto(photo.Id)).Error);
            var empty = new AlbumListing(Seed.Session());
            Seed.Await(h => empty.RefreshCompleted += h, () => empty.Refresh("alice", albumId));
            // After the delete, a refresh of the album returns no photos.
            Assert.Empty(empty.Photos);
        }

        [Fact]
        public void CommentsAreAddedListedAndRecent()
        {
            var albumId = Seed.NewAlbum(Seed.Session());
            var photos = new AlbumListing(Seed.Session());
            Seed.Await(h => photos.AddPhotoCompleted += h, () => photos.AddPhoto(albumId, "dog.jpg", new MemoryStream(JpegHeader(100, 100))));
            var photoId = photos.Photos.Single().Id;

            var mine = new CommentListing(Seed.Session());
            Assert.Null(Seed.Await(h => mine.AddCommentCompleted += h, () => mine.AddComment("alice", albumId, photoId, "Good dog")).Error);
            // AddComment puts the new comment at index 0, with the commenter as author and the
            // photo's id.
            Assert.Equal(new[] { "alice", "Good dog", photoId }, new[] { mine.Comments[0].AuthorTitle, mine.Comments[0].Content, mine.Comments[0].PhotoId });
            // The comment's Published time is within a minute of now.
            Assert.True(DateTime.UtcNow - mine.Comments[0].Published < TimeSpan.FromMinutes(1));
            var friend = new CommentListing(Seed.Session("bob@gmail.com", "pw"));
            Assert.Null(Seed.Await(h => friend.AddCommentCompleted += h, () => friend.AddComment("alice", albumId, photoId, "Woof")).Error);

            var listed = new CommentListing(Seed.Session());
            Assert.Null(Seed.Await(h => listed.RefreshCompleted += h, () => listed.Refresh("alice", albumId, photoId)).Error);
            // Listing a photo's comments returns them oldest first.
            Assert.Equal(new[] { "alice:Good dog", "bob:Woof" }, listed.Comments.Select(c => c.AuthorTitle + ":" + c.Content));
            Seed.Await(h => photos.GetPhotoCompleted += h, () => photos.GetPhoto(photoId, 104, EntryFields.None));
            // The photo's CommentCount counts both comments.
            Assert.Equal(2u, photos.Photos.Last().CommentCount);

            var recent = new CommentListing(Seed.Session());
            Assert.Null(Seed.Await(h => recent.GetRecentCommentsCompleted += h, () => recent.GetRecentComments(1)).Error);
            Assert.Equal("Woof", recent.Comments.Single().Content);
            // A second call on the same listing still gives one comment, so recent comments
            // replace the list rather than add to it.
            Assert.Null(Seed.Await(h => recent.GetRecentCommentsCompleted += h, () => recent.GetRecentComments(1)).Error);
            Assert.Equal("Woof", recent.Comments.Single().Content);
        }

        [Fact]
        public void ContactsListTheUsersFriends()
        {
            var contacts = new ContactListing(Seed.Session());
            Assert.Null(Seed.Await(h => contacts.RefreshCompleted += h, () => contacts.Refresh()).Error);
            // The signed-in user's contacts are listed by title, bob before carol.
            Assert.Equal(new[] { "bob", "carol" }, contacts.Contacts.Select(c => c.Title));
            Assert.Equal("bob", contacts.Contacts[0].Nickname);
            // A contact's thumbnail URL downloads a non-empty image.
            Assert.NotEmpty(TestService.Download(contacts.Contacts[0].Thumbnail));
        }

        [Fact]
        public void UnknownAlbumReportsNotFound()
        {
            var photos = new AlbumListing(Seed.Session());
            var error = Seed.Await(h => photos.RefreshCompleted += h, () => photos.Refresh("alice", "424242")).Error;
            // An unknown album id fails with a WebException whose response is 404, and the photo
            // list stays empty.
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)Assert.IsType<WebException>(error).Response).StatusCode);
            Assert.Empty(photos.Photos);
        }

        /// <summary>A JPEG header with its SOF0 size, which is all the service reads.</summary>
        private static byte[] JpegHeader(int width, int height)
        {
            // The height and width are written high byte first: 640 gives 2 then 128.
            return new byte[]
            {
                0xFF, 0xD8, 0xFF, 0xE0, 0, 4, 1, 2,
                0xFF, 0xC0, 0, 11, 8, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0,
                0xFF, 0xD9,
            };
        }
    }
}
