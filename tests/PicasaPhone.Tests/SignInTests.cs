// JOBS 2 (sign in, captcha, saved password, sign out, change of user) and 14 (caches flushed on Deactivated/Closing).
using System.IO.IsolatedStorage;
using System.Linq;
using Google.DataAPI;
using Microsoft.Phone.Shell;
using PicasaPhone.ViewModels;
using Xunit;

namespace PicasaPhone.Tests
{
    /// <summary>
    /// Every test signs in through the app's own login flow on a freshly started host. Any users or
    /// albums they need are seeded on the service first.
    /// </summary>
    public class SignInTests
    {
        [Fact]
        public void RightPasswordLoadsTheDataAndSignOutShowsTheLoginAgain()
        {
            // The album is created on the service before the app starts, so finding it after
            // sign-in shows that the data was loaded from the service.
            string album = AddAlbum("alice@gmail.com", "secret", null);
            AppHost.Start();
            bool loaded = false;
            // The handler is attached before signing in so the event cannot be raised unseen.
            App.MainViewModel.DataLoaded += (s, e) => loaded = true;
            AppHost.SignIn("alice@gmail.com", "secret");
            MainViewModel main = App.MainViewModel;
            Assert.True(loaded && main.IsDataLoaded && !main.IsShowingLogin);
            Assert.Null(main.LoginViewModel.Message);
            Assert.Contains(main.Albums, a => a.Id == album);
            Assert.True(main.RecentPhotosViewModel.IsImagesLoaded && main.RecentNewsViewModel.IsNewsLoaded);

            // Signing out replaces the MainViewModel instance, which is why the old reference is
            // compared with the new one.
            AppHost.Tap(AppHost.Page<MainPage>(), "SignoutButton_Click");
            Assert.NotSame(main, App.MainViewModel);
            Assert.True(App.MainViewModel.IsShowingLogin);
            Assert.False(App.MainViewModel.IsDataLoaded);
            Assert.Equal("alice@gmail.com", App.MainViewModel.LoginViewModel.UserName);
            // The user name is kept on the login form, while the password is cleared.
            Assert.True(string.IsNullOrEmpty(App.MainViewModel.LoginViewModel.Password));
        }

        [Fact]
        public void WrongPasswordShowsTheErrorThenTheCaptchaIsShownAndAnswered()
        {
            AppHost.Start();
            LoginViewModel login = App.MainViewModel.LoginViewModel;
            // Up to five wrong attempts, stopping as soon as the service asks for a captcha.
            // Message is cleared first so that a message left over from an earlier attempt cannot
            // pass the check.
            for (int i = 0; i < 5 && !login.CaptchaRequired; i++)
            {
                login.Message = null;
                AppHost.SignIn("dave@gmail.com", "wrong");
                Assert.False(string.IsNullOrEmpty(login.Message));
                Assert.True(App.MainViewModel.IsShowingLogin);
                Assert.False(App.MainViewModel.IsDataLoaded);
            }

            Assert.True(login.CaptchaRequired);
            // The first two bytes "BM" are the BMP file signature, so the captcha link serves an
            // image.
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(TestService.Download(login.CaptchaImage.UriSource.AbsoluteUri), 0, 2));
            // The token is the escaped value after the "?ctoken=" prefix of the image link, and
            // the test accounts give the matching answer.
            string token = System.Uri.UnescapeDataString(login.CaptchaImage.UriSource.Query.Substring("?ctoken=".Length));
            login.Captcha = TestService.Accounts.CaptchaAnswer(token);
            login.Message = null;
            AppHost.SignIn("dave@gmail.com", "pw4");
            Assert.True(App.MainViewModel.IsDataLoaded && !App.MainViewModel.IsShowingLogin);
        }

        [Fact]
        public void SavedPasswordSignsInSilentlyOnTheNextStart()
        {
            AppHost.Start();
            // SavePassword must be set before signing in for the password to be stored.
            App.MainViewModel.LoginViewModel.SavePassword = true;
            AppHost.SignIn("bob@gmail.com", "pw");
            Assert.True(App.MainViewModel.IsDataLoaded);

            AppHost.Start(cleanStore: false);
            // The second start signs in with no SignIn call, using only what the kept store holds.
            AppHost.Run(() => App.MainViewModel.IsDataLoaded);
            Assert.False(App.MainViewModel.IsShowingLogin);
            // The session's user id is the part of the sign-in address before the domain.
            Assert.Equal("bob", App.MainViewModel.LoginSession.UserID);
        }

        [Fact]
        public void AnotherUserSigningInClearsThePreviousUsersCaches()
        {
            string album = AddAlbum("alice@gmail.com", "secret", null);
            AppHost.Start();
            AppHost.SignIn("alice@gmail.com", "secret");
            Assert.Contains(App.MainViewModel.Albums, a => a.Id == album);
            AppHost.Tap(AppHost.Page<MainPage>(), "SignoutButton_Click");

            AppHost.SignIn("bob@gmail.com", "pw");
            Assert.True(App.MainViewModel.IsDataLoaded);
            // A second user signing in after sign-out sees none of the first user's albums.
            Assert.DoesNotContain(App.MainViewModel.Albums, a => a.Id == album);
        }

        [Fact]
        public void DeactivatedAndClosingFlushTheCachesAndSaveTheUploadSession()
        {
            // A single photo gives the recent-photos list a thumbnail to load and cache.
            AddAlbum("carol@gmail.com", "pw3", Seed.Jpeg(16, 16));
            // The loop runs once for Deactivated and once for Closing, each from a fresh start.
            foreach (bool closing in new[] { false, true })
            {
                AppHost.Start();
                AppHost.SignIn("carol@gmail.com", "pw3");
                // All is true on an empty list, so the Count check makes sure at least one
                // thumbnail actually loaded.
                AppHost.Run(() => App.MainViewModel.RecentPhotosViewModel.Images.All(i => i.Thumbnail.IsSourceLoaded()) && App.MainViewModel.RecentPhotosViewModel.Images.Count > 0);
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Neither file exists before the event, so it is the event itself that writes
                    // both.
                    Assert.False(store.FileExists("thumbCatalog.bin") || store.FileExists(@"carol\uploadsession.bin"));
                    if (closing) PhoneApplicationService.Current.RaiseClosing(); else PhoneApplicationService.Current.RaiseDeactivated();
                    Assert.True(store.FileExists("thumbCatalog.bin") && store.FileExists(@"carol\uploadsession.bin"));
                }
            }
        }

        /// <summary>Adds an album (with one photo when bytes are given) for the user through the library, as another device would.</summary>
        private static string AddAlbum(string user, string password, byte[] photo)
        {
            LoginSession session = Seed.Session(user, password);
            string id = Seed.NewAlbum(session);
            if (photo != null)
            {
                Seed.AddPhoto(session, id, "a.jpg", photo);
            }

            return id;
        }
    }
}
