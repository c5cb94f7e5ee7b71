/*
 * Acts as the top-level view model for the app's main page: it drives sign-in, the first data load
 * and the background photo upload. The login session is kept in the phone application's State
 * dictionary rather than in a field. The catalog, recent photos, recent news and contacts view
 * models are created lazily when first read. LoadData either resumes with a saved session, signs
 * in silently, or asks for the login UI. Once login completes, OnLoginCompleted starts the loads
 * that are still pending and calls OnDataLoaded after the last one finishes. OnDataLoaded then
 * starts any queued uploads and raises DataLoaded. Upload progress events are forwarded to the
 * root frame's progress display.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Controls.Primitives;
using System.Device.Location;
using System.Net.NetworkInformation;
using Google.DataAPI;
using PicasaPhone.Data;
using PicasaPhone.Storage;
using Microsoft.Phone.Shell;
using System.Windows.Resources;

namespace PicasaPhone.ViewModels
{
    public class MainViewModel : PageViewModel, ILoginProvider, ICatalog
    {
        private Brush backgroundBrush;

        public event EventHandler DataLoaded;
        /// <summary>
        /// Subscribes to the upload scheduler and to LoginCompleted here, so a login finished by
        /// LoginViewModel always continues into OnLoginCompleted.
        /// </summary>
        public MainViewModel()
        {
            LoginViewModel = new LoginViewModel(this);
            LoadingProgressViewModel = new LoadingProgressViewModel();
            PhotoUploadScheduler = new PhotoUploadScheduler(this);

            PhotoUploadScheduler.UploadSessionProgressChanged += PhotoUploadScheduler_UploadSessionProgressChanged;
            PhotoUploadScheduler.UploadSessionCompleted += PhotoUploadScheduler_UploadSessionCompleted;
            LoginViewModel.LoginCompleted += OnLoginCompleted;

        }

        /// <summary>
        /// Reads and writes PhoneApplicationService.Current.State under the type's full name, so
        /// the value lives in the application's state dictionary rather than in this object. The
        /// getter returns null when nothing is stored.
        /// </summary>
        public LoginSession LoginSession
        {
            get
            {
                Object login;
                PhoneApplicationService.Current.State.TryGetValue(typeof(LoginSession).ToString(), out login);
                return (LoginSession)login;
            }

            private set
            {
                PhoneApplicationService.Current.State[typeof(LoginSession).ToString()] = value;
            }
        }

        public PhotoUploadScheduler PhotoUploadScheduler { get; private set; }

        private CatalogViewModel catalogViewModel;
        /// <summary>
        /// The catalog for the "default" user is built on first read. GetUserCatalogViewModel and
        /// GetUserAlbumViewModel reuse this instance for that user id.
        /// </summary>
        public CatalogViewModel CatalogViewModel
        {
            get
            {
                if (catalogViewModel == null)
                {
                    catalogViewModel = new CatalogViewModel(this, "default");
                }
                return catalogViewModel;
            }
            private set
            {
                if (catalogViewModel != value)
                {
                    catalogViewModel = value;
                    OnPropertyChanged("CatalogViewModel");
                }
            }
        }

        private AlbumRecentViewModel recentPhotosViewModel;
        public AlbumRecentViewModel RecentPhotosViewModel
        {
            get
            {
                if (recentPhotosViewModel == null)
                {
                    recentPhotosViewModel = new AlbumRecentViewModel(this);
                }
                return recentPhotosViewModel;
            }
            private set
            {
                if (recentPhotosViewModel != value)
                {
                    recentPhotosViewModel = value;
                    OnPropertyChanged("RecentPhotosViewModel");
                }
            }
        }

        private RecentNewsViewModel recentNewsViewModel;
        public RecentNewsViewModel RecentNewsViewModel
        {
            get
            {
                if (recentNewsViewModel == null)
                {
                    recentNewsViewModel = new RecentNewsViewModel(this);
                }
                return recentNewsViewModel;
            }
            private set
            {
                if (recentNewsViewModel != value)
                {
                    recentNewsViewModel = value;
                    OnPropertyChanged("RecentNewsViewModel");
                }
            }
        }

        private ContactsViewModel contactsViewModel;
        public ContactsViewModel ContactsViewModel
        {
            get
            {
                if (contactsViewModel == null)
                {
                    contactsViewModel = new ContactsViewModel(this);
                }
                return contactsViewModel;
            }
            private set
            {
                if (contactsViewModel != value)
                {
                    contactsViewModel = value;
                    OnPropertyChanged("ContactsViewModel");
                }
            }
        }
        
        private bool isDataLoaded;
        public bool IsDataLoaded
        {
            get
            {
                return isDataLoaded;
            }
            private set
            {
                if (isDataLoaded != value)
                {
                    isDataLoaded = value;
                    OnPropertyChanged("IsDataLoaded");
                }
            }
        }
   
        private bool isDataLoading;
        public bool IsDataLoading
        {
            get
            {
                return isDataLoading;
            }
            set
            {
                if (isDataLoading != value)
                {
                    isDataLoading = value;
                    OnPropertyChanged("IsDataLoading");
                }
            }
        }

        private bool isShowingLogin;
        public bool IsShowingLogin
        {
            get
            {
                return isShowingLogin;
            }
            set
            {
                if (isShowingLogin != value)
                {
                    isShowingLogin = value;
                    OnPropertyChanged("IsShowingLogin");
                }
            }
        }
       
        public LoginViewModel LoginViewModel { get; private set; }

        public LoadingProgressViewModel LoadingProgressViewModel { get; private set; }
       
        /// <summary>
        /// The "default" user id returns the shared catalog view model. Any other user id gets a
        /// new, uncached catalog view model on every call.
        /// </summary>
        internal CatalogViewModel GetUserCatalogViewModel(string userId)
        {
            if (userId == "default")
            {
                return CatalogViewModel;
            }

            return new CatalogViewModel(this, userId);
        }

        /// <summary>
        /// For the default user, the album view model is looked up by id in the already loaded
        /// catalog, and null is returned when no album matches. Other users get a fresh view model.
        /// </summary>
        internal AlbumViewModel GetUserAlbumViewModel(string userId, Data.Album album)
        {
            if (userId == "default")
            {
                return CatalogViewModel.Albums.FirstOrDefault(a => a.Id == album.Id);
            }
            return new AlbumViewModel(this, userId, album);
        }

        /// <summary>
        /// Set once by ForceResync and cleared by SyncContent, so repeated calls in between trigger
        /// the catalog resync only once and the next content sync runs forced.
        /// </summary>
        private bool forceResync = false;
        public void ForceResync()
        {
            if (!forceResync)
            {
                forceResync = true;
                CatalogViewModel.ForceResync();
            }
        }

        public ObservableCollection<AlbumViewModel> Albums
        {
            get
            {
                return CatalogViewModel.Albums;
            }
        }

        /// <summary>
        /// Builds the brush from the stored background photo only when none is cached; later calls
        /// return the cached brush until ClearBackgroundBrush resets it. The stream is closed in
        /// every case, even when decoding fails. In that case the method keeps returning null.
        /// </summary>
        internal Brush GetBackgroundBrush()
        {
            Stream stream;
            if (backgroundBrush == null && BackgroundPhotoManager.Instance.TryGetBackground(out stream))
            {
                try
                {
                    BitmapImage image = new BitmapImage();
                    image.SetSource(stream);                    
                    backgroundBrush = new ImageBrush() { ImageSource = image, Opacity = 0.8 };
                }
                catch (Exception ex)
                {
                }
                finally
                {
                    stream.Close();
                }
            }
            return backgroundBrush;
        }

        internal void ClearBackgroundBrush()
        {
            this.backgroundBrush = null;
        }

        /// <summary>
        /// Stops an upload in progress before signing out, then clears the stored session so
        /// LoadData will not resume with it.
        /// </summary>
        internal void Logout()
        {
            if (PhotoUploadScheduler.IsUploading)
            {
                PhotoUploadScheduler.Stop();
            }
            LoginViewModel.Logout();
            LoginSession = null;
        }

        /// <summary>
        /// Loads data if neccessary.
        /// </summary>
        public void LoadData()
        {
            // Does nothing once data has loaded. Otherwise the code uses a saved session, then a
            // login that needs no user input, and finally falls back to showing the login UI.
            if (!IsDataLoaded)
            {
                if (LoginSession != null)
                {
                    OnLoginCompleted(this, new LoginCompletedEventArgs(LoginSession));
                }
                else if (LoginViewModel.IsLoginRequired() == false)
                {
                    LoginViewModel.Login();
                }
                else
                {
                    IsShowingLogin = true;
                }
            }
        }


        /// <summary>
        /// Stores the session and starts only the loads that have not finished. When all three are
        /// already loaded, OnDataLoaded is called at once.
        /// </summary>
        private void OnLoginCompleted(object sender, LoginCompletedEventArgs args)
        {
            IsDataLoading = true;

            LoginSession = args.LoginSession;

            LoadingProgressViewModel.ProgressMessage = "Loading data...";
            // All pending loads are counted before any is started. A load whose callback runs
            // immediately can then only bring the count down to zero after every load has been
            // counted. For example, with albums and news pending the count is 2: the first
            // callback leaves 1, and the second reaches 0 and calls OnDataLoaded.
            int thingsToLoad = 0;

            // Touches both cache singletons so their catalogs and folders exist before any load
            // uses them.
            AlbumsCacheManager.Instance.Init();
            PhotoCacheManager.Instance.Init();

            if (!CatalogViewModel.IsAlbumsLoaded)
            {
                thingsToLoad++;
                
            }
            
            if (!RecentPhotosViewModel.IsImagesLoaded)
            {
                thingsToLoad++;
            }

            if (!RecentNewsViewModel.IsNewsLoaded)
            {
                thingsToLoad++;
            }

            if (thingsToLoad == 0)
            {
                OnDataLoaded();
                return;
            }


            if (!CatalogViewModel.IsAlbumsLoaded)
            {
                CatalogViewModel.LoadAlbums(() =>
                        {
                            if (--thingsToLoad == 0)
                            {
                                OnDataLoaded();
                            }
                        }
                    );
            }

            if (!RecentPhotosViewModel.IsImagesLoaded)
            {
                RecentPhotosViewModel.LoadImages(() =>
                {
                    if (--thingsToLoad == 0)
                    {
                        OnDataLoaded();
                    }
                });
            }

            if (!RecentNewsViewModel.IsNewsLoaded)
            {
                RecentNewsViewModel.LoadNews(() =>
                    {
                        if (--thingsToLoad == 0)
                        {
                            OnDataLoaded();
                        }
                    }
                );
            }
        }

        /// <summary>
        /// Marks loading as finished, then registers the photo and news view models as progress
        /// providers. It then restores the saved upload session, starts it if it holds uploads, and
        /// finally notifies listeners.
        /// </summary>
        private void OnDataLoaded()
        {
            IsDataLoading = false;
            IsDataLoaded = true;

            RegisterProgressProvider(RecentPhotosViewModel);
            RegisterProgressProvider(RecentNewsViewModel);

            PhotoUploadScheduler.LoadSession();

            if (PhotoUploadScheduler.HasUploads)
            {
                PhotoUploadScheduler.Start();
            }

            if (DataLoaded != null)
            {
                DataLoaded(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Passes the pending force flag to both syncs and then clears it, so a forced resync
        /// applies to one sync round only.
        /// </summary>
        internal void SyncContent()
        {
            recentPhotosViewModel.SyncImages(forceResync, null);
            recentNewsViewModel.SyncNews(forceResync);
            forceResync = false;
        }

        /// <summary>
        /// Forwards uploaded and total counts to the root frame's progress display.
        /// </summary>
        void PhotoUploadScheduler_UploadSessionProgressChanged(object sender, PhotoUploadSessionProgressEventArgs e)
        {
            (Application.Current as App).RootFrame.ShowUploadProgress(e.UploadedCount, e.TotalCount);
        }

        void PhotoUploadScheduler_UploadSessionCompleted(object sender, PhotoUploadSessionCompletedEventArgs e)
        {
            (Application.Current as App).RootFrame.HideUploadProgress(e.ContainsErrors, e.Stopped);
        }
    }
}
