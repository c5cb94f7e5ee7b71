/*
 * Holds the sign-in form state and performs sign-in and sign-out. The constructor prefills the
 * user name, the password and the save-password choice from LoginInfoStorage and remembers the
 * stored user name. Login drives MainViewModel's loading and login flags. On success it persists
 * the credentials, clears cached user data when a different account signed in, and raises
 * LoginCompleted with the session; a captcha challenge switches the form into captcha mode for the
 * next attempt. Each bindable property raises PropertyChanged only when its value actually
 * changes.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Google.DataAPI;
using PicasaPhone.Storage;

namespace PicasaPhone.ViewModels
{
    public class LoginViewModel : INotifyPropertyChanged
    {
        private MainViewModel mainViewModel;

        /// <summary>
        /// Server token from the last captcha challenge; it is sent back with the typed answer
        /// while CaptchaRequired is true.
        /// </summary>
        private string captchaToken;

        /// <summary>
        /// User name of the last stored or successful sign-in. It starts empty, so a first sign-in
        /// with no stored info counts as an account change and clears the caches.
        /// </summary>
        private string originalUserName;
        private string message;
        private string userName;
        private string password;
        private bool savePassword;
        private bool captchaRequired;
        private BitmapImage captchaImage;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raised on the UI dispatcher after a successful sign-in and carries the new session.
        /// </summary>
        internal event EventHandler<LoginCompletedEventArgs> LoginCompleted;

        private string captcha;

        public LoginViewModel(MainViewModel mainViewModel)
        {
            this.mainViewModel = mainViewModel;

            this.originalUserName = string.Empty;
            LoginInfoStorage storage = new LoginInfoStorage();
            LoginInfo loginInfo;
            if (storage.TryGet(out loginInfo))
            {
                this.UserName = loginInfo.UserName;
                this.Password = loginInfo.Password;
                this.SavePassword = loginInfo.SavePassword;
                this.originalUserName = this.UserName;
            }
        }

        public string Message
        {
            get { return this.message; }
            set
            {
                if (this.message != value)
                {
                    this.message = value;
                    this.OnPropertyChanged("Message");
                }
            }
        }

        public string UserName
        {
            get { return this.userName; }
            set
            {
                if (this.userName != value)
                {
                    this.userName = value;
                    this.OnPropertyChanged("UserName");
                }
            }
        }

        public string Password
        {
            get { return this.password; }
            set
            {
                if (this.password != value)
                {
                    this.password = value;
                    this.OnPropertyChanged("Password");
                }
            }
        }

        public bool SavePassword
        {
            get { return this.savePassword; }
            set
            {
                if (this.savePassword != value)
                {
                    this.savePassword = value;
                    this.OnPropertyChanged("SavePassword");
                }
            }
        }

        public bool CaptchaRequired
        {
            get { return this.captchaRequired; }
            set
            {
                if (this.captchaRequired != value)
                {
                    this.captchaRequired = value;
                    this.OnPropertyChanged("CaptchaRequired");
                }
            }
        }

        public BitmapImage CaptchaImage
        {
            get { return this.captchaImage; }
            set
            {
                if (this.captchaImage != value)
                {
                    this.captchaImage = value;
                    this.OnPropertyChanged("CaptchaImage");
                }
            }
        }

        public string Captcha
        {
            get { return this.captcha; }
            set
            {
                if (this.captcha != value)
                {
                    this.captcha = value;
                    this.OnPropertyChanged("Captcha");
                }
            }
        }

        /// <summary>
        /// Sign-in is needed when either the user name or the password is null or empty, as after
        /// Logout clears the password.
        /// </summary>
        internal bool IsLoginRequired()
        {
            return string.IsNullOrEmpty(this.UserName) || string.IsNullOrEmpty(this.Password);
        }

        /// <summary>
        /// The flags switch before the request so the loading view shows. Field values are copied
        /// to locals so later edits to the form do not change what is sent.
        /// </summary>
        internal void Login()
        {
            Dispatcher rootDispatcher = Application.Current.RootVisual.Dispatcher;

            this.mainViewModel.IsShowingLogin = false;
            this.mainViewModel.IsDataLoading = true;
            this.mainViewModel.LoadingProgressViewModel.ProgressMessage = "Signing in...";
            string userName = this.UserName;
            string password = this.Password;
            // Outside captcha mode, both captcha values are sent as null.
            string captchaToken = this.CaptchaRequired ? this.captchaToken : null;
            string captcha = this.CaptchaRequired ? this.Captcha : null;
            AccountAuthorization account = AccountAuthorization.GetPicassaAccountAuthorization("ExampleCompany-PicasaMetro-1.0");
            account.Login(userName, password, captchaToken, captcha,
                result =>
                {
                    rootDispatcher.BeginInvoke(() =>
                    {
                        // On any error the form comes back with the error text; a captcha
                        // exception also stores its token and loads its image so the next Login
                        // sends the answer.
                        if (result.Error != null)
                        {
                            this.Message = result.Error.Message;
                            this.mainViewModel.IsShowingLogin = true;
                            this.mainViewModel.IsDataLoading = false;
                            if (result.Error is AccountAuthorizationCaptchaException)
                            {
                                var ex = (AccountAuthorizationCaptchaException) result.Error;
                                this.CaptchaRequired = true;
                                this.captchaToken = ex.CaptchaToken;
                                this.CaptchaImage = new BitmapImage(ex.CaptchaUrl);
                            }
                    }
                    else
                    {
                        this.Message = null;
                        // An answered captcha is not sent again on a later sign-in.
                        this.CaptchaRequired = false;
                        // Compared ignoring case, so a change in letter case alone keeps the
                        // caches; any other change deletes the album, contact, recent news and
                        // background data of the previous account.
                        if (!string.Equals(this.UserName, this.originalUserName, StringComparison.OrdinalIgnoreCase))
                        {
                            AlbumsCacheManager.Instance.DeleteCache("default");
                            ContactsCacheManager.Instance.DeleteCache();
                            RecentNewsCacheManager.Instance.DeleteCache();
                            BackgroundPhotoManager.Instance.DeleteBackground();
                        }

                        var storage = new LoginInfoStorage();
                        // The password is stored only when SavePassword is set; otherwise null is
                        // saved and the user name is kept.
                        storage.Update(new LoginInfo
                        {
                            UserName = this.UserName,
                            SavePassword = this.SavePassword,
                            Password = (this.SavePassword ? this.Password : null)
                        });
                        // Updated after the check so the next sign-in compares against this
                        // account.
                        this.originalUserName = this.UserName;

                        if (this.LoginCompleted != null)
                            this.LoginCompleted(this, new LoginCompletedEventArgs(result.Session));
                    }
                });
                });
        }

        /// <summary>
        /// Clears the password in memory and in storage but keeps the user name and the
        /// SavePassword choice, so IsLoginRequired becomes true while the form can still be
        /// prefilled with the name.
        /// </summary>
        internal void Logout()
        {
            this.Password = null;
            var storage = new LoginInfoStorage();
            storage.Update(new LoginInfo
            {
                UserName = this.UserName,
                SavePassword = this.SavePassword,
                Password = null
            });

            this.mainViewModel.IsShowingLogin = true;
        }

        /// <summary>
        /// Copies the handler to a local so an unsubscribe between the null check and the call
        /// cannot cause a null invocation.
        /// </summary>
        private void OnPropertyChanged(string property)
        {
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(property));
        }
    }
}
