// Test seed helpers: sign-in, albums, photos and JPEGs put on the stand-in service through the library, as another device would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using Google.DataAPI;
using Google.DataAPI.Photo;
using Google.DataAPI.Photo.Atom;
using Xunit;

namespace PicasaPhone.Tests
{
    internal static class Seed
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

        /// <summary>Signs in through the library (starting the service first), with a captcha answer when given.</summary>
        internal static AccountAuthorization.LoginResult Login(string user, string password, string token = null, string captcha = null)
        {
            TestService.Start();
            var done = new TaskCompletionSource<AccountAuthorization.LoginResult>();
            AccountAuthorization.GetPicassaAccountAuthorization("tests").Login(user, password, token, captcha, r => done.TrySetResult(r));
            Assert.True(done.Task.Wait(Timeout));
            return done.Task.Result;
        }

        /// <summary>The library session of a user (alice by default).</summary>
        internal static LoginSession Session(string user = "alice@gmail.com", string password = "secret")
        {
            return Login(user, password).Session;
        }

        /// <summary>Adds an album for the session's user and returns its id.</summary>
        internal static string NewAlbum(LoginSession session, string title = "Album", AccessType access = AccessType.Public)
        {
            var catalog = new CatalogListing(session);
            Assert.Null(Await(h => catalog.AddAlbumCompleted += h, () => catalog.AddNewAlbum(title, DateTime.UtcNow, null, access)).Error);
            return catalog.Albums.Single().Id;
        }

        /// <summary>Uploads a photo (an 8x8 JPEG unless given) to the album and returns its id.</summary>
        internal static string AddPhoto(LoginSession session, string albumId, string name, byte[] jpeg = null)
        {
            var listing = new AlbumListing(session);
            Assert.Null(Await(h => listing.AddPhotoCompleted += h, () => listing.AddPhoto(albumId, name, new MemoryStream(jpeg ?? Jpeg()))).Error);
            return listing.Photos.Single().Id;
        }

        /// <summary>The user's albums as the service lists them.</summary>
        internal static List<AtomAlbumEntry> ServerAlbums(LoginSession session)
        {
            var listing = new CatalogListing(session);
            Await(h => listing.RefreshCompleted += h, () => listing.Refresh(session.UserID));
            return listing.Albums;
        }

        /// <summary>The titles of the album's photos as the service lists them, in order.</summary>
        internal static List<string> ServerPhotos(LoginSession session, string albumId)
        {
            var listing = new AlbumListing(session);
            Await(h => listing.RefreshCompleted += h, () => listing.Refresh(session.UserID, albumId));
            return listing.Photos.Select(p => p.Media.Title).OrderBy(t => t).ToList();
        }

        /// <summary>
        /// A real JPEG of the given size, as a phone photo would be: all one colour (ARGB, blank by default), or,
        /// with a shade, a gradient whose red is the shade (so that photos of one album differ).
        /// </summary>
        internal static byte[] Jpeg(int width = 8, int height = 8, int? shade = null, uint color = 0)
        {
            var bitmap = new WriteableBitmap(width, height);
            for (int i = 0; i < bitmap.Pixels.Length; i++)
            {
                bitmap.Pixels[i] = shade == null ? unchecked((int)color) : unchecked((int)0xFF000000) | (shade.Value * 60 << 16) | (i % width * 3 << 8) | (i / width * 4);
            }

            var stream = new MemoryStream();
            bitmap.SaveJpeg(stream, width, height, 0, 90);
            return stream.ToArray();
        }

        /// <summary>Makes a library call and waits for its Completed event.</summary>
        internal static OperationCompletedEventArgs Await(Action<EventHandler<OperationCompletedEventArgs>> subscribe, Action call)
        {
            var done = new TaskCompletionSource<OperationCompletedEventArgs>();
            subscribe((s, e) => done.TrySetResult(e));
            call();
            Assert.True(done.Task.Wait(Timeout));
            return done.Task.Result;
        }
    }
}
