/*
 * Drives app start-up through AppHost and checks what each launch leaves behind: the first page
 * and root visual, a share launch's file id, a crash report carried into the next launch, and a
 * catalog written and read back through StorageHelper. The tests share static state such as
 * SharePhotoId and App.MainViewModel, so each one restarts the app or resets the value it asserts
 * on.
 */
using System;
using System.Windows;
using PicasaPhone.Data;
using PicasaPhone.Storage;
using Xunit;

namespace PicasaPhone.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartReachesMainPageAndShowsTheLoginPanel()
        {
            App app = AppHost.Start();
            Assert.IsType<MainPage>(app.RootFrame.Content);
            Assert.Same(app.RootFrame, app.RootVisual);
            Assert.True(App.MainViewModel.IsShowingLogin);
        }

        [Fact]
        public void ShareStartKeepsThePhotoId()
        {
            // SharePhotoId is static, so it is cleared first; otherwise a value left by an earlier
            // test could satisfy the assertion.
            PhotoUploadSelectAlbumControl.SharePhotoId = null;
            // The FileId in the query is percent-encoded, and the assertion expects it decoded:
            // "Camera%20Roll/a.jpg" must come out as "Camera Roll/a.jpg".
            AppHost.Start("?Action=ShareContent&FileId=Camera%20Roll/a.jpg");
            Assert.Equal("Camera Roll/a.jpg", PhotoUploadSelectAlbumControl.SharePhotoId);
        }

        [Fact]
        public void UnhandledExceptionIsRecordedAndOfferedByEmailOnTheNextStart()
        {
            AppHost.Start();
            // The throw is only queued on the dispatcher; it surfaces when Pump runs the queue,
            // which is where the test expects it to propagate.
            Deployment.Current.Dispatcher.BeginInvoke(() => { throw new InvalidOperationException("boom"); });
            Assert.Throws<InvalidOperationException>(() => AppHost.Pump());

            // cleanStore: false keeps the storage from the crashed run, so the second start can
            // report the recorded exception and its message in its output.
            AppHost.Start(cleanStore: false);
            string shown = AppHost.Output.ToString();
            Assert.Contains("A problem occurred the last time", shown);
            Assert.Contains("boom", shown);
            Assert.Contains("problem.reports@mail.example", shown);
        }

        [Fact]
        public void CatalogSavedAndLoadedBackThroughStorageHelper()
        {
            AppHost.Start();
            var catalog = new AlbumCatalog();
            // Updated is a UTC time with seconds, so the equality check after loading shows the
            // round trip keeps the full timestamp.
            catalog.Albums.Add(new Album { Id = "1", Title = "Trip", Description = "d", Updated = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), Thumbnail = new Thumbnail() });
            StorageHelper.Update("cache/albums.bin", catalog);

            AlbumCatalog loaded;
            Assert.True(StorageHelper.TryGet("cache/albums.bin", out loaded));
            Assert.Equal("Trip", Assert.Single(loaded.Albums).Title);
            Assert.Equal(catalog.Albums[0].Updated, loaded.Albums[0].Updated);
        }
    }
}
