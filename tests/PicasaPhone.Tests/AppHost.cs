// Test host side: starts PicasaPhone.App as examples/PhoneHost does, on a clean isolated store, and drives its dispatcher.
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Windows;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using Xunit;

namespace PicasaPhone.Tests
{
    public static class AppHost
    {
        public static App App { get; private set; }

        /// <summary>What the phone printed (message boxes, tasks) since the app started.</summary>
        public static StringWriter Output { get; private set; }

        public static App Start(string query = "", bool cleanStore = true)
        {
            TestService.Start();
            if (cleanStore)
            {
                using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    store.Remove();
                }

                Environment.SetEnvironmentVariable("PHONE_PICTURES", Directory.CreateTempSubdirectory("pictures").FullName);
            }

            Output = new StringWriter();
            Console.SetOut(Output);
            LicenseInformation.Trial = true;
            // A new process: the storage singletons are made anew, as the view model is.
            foreach (Type type in typeof(App).Assembly.GetTypes())
            {
                FieldInfo instance = type.Namespace == "PicasaPhone.Storage" ? type.GetField("instance", BindingFlags.NonPublic | BindingFlags.Static) : null;
                instance?.SetValue(null, null);
            }

            App.GenerateNewMainViewModel();
            App = new App();
            PhoneApplicationService.Current.RaiseLaunching();
            App.RootFrame.Navigate(new Uri("/MainPage.xaml" + query, UriKind.Relative));
            Run(() => App.RootFrame.Content is MainPage);
            Pump();
            return App;
        }

        /// <summary>Signs in through MainPage's LoginControl as a user would, and waits until it has finished.</summary>
        public static void SignIn(string user, string password)
        {
            LoginControl control = CommonLibrary.WpfHelpers.FindVisualChild<LoginControl>(App.RootFrame);
            control.DataContext = App.MainViewModel.LoginViewModel;
            App.MainViewModel.LoginViewModel.UserName = user;
            App.MainViewModel.LoginViewModel.Password = password;
            Tap(control, "OnLoginButtonClick");
            Run(() => App.MainViewModel.IsDataLoaded || !string.IsNullOrEmpty(App.MainViewModel.LoginViewModel.Message));
        }

        /// <summary>Calls a page's or control's own event handler, as a tap would.</summary>
        public static void Tap(object target, string handler, object sender = null, EventArgs args = null)
        {
            MethodInfo method = target.GetType().GetMethod(handler, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            method.Invoke(target, new[] { sender ?? target, args ?? (method.GetParameters()[1].ParameterType == typeof(EventArgs) ? EventArgs.Empty : Activator.CreateInstance(method.GetParameters()[1].ParameterType)) });
            Pump();
        }

        public static T Page<T>() where T : class
        {
            Run(() => App.RootFrame.Content is T);
            return (T)App.RootFrame.Content;
        }

        public static void Run(Func<bool> done, int seconds = 20)
        {
            Assert.True(Deployment.Current.Dispatcher.RunUntil(done, TimeSpan.FromSeconds(seconds)), "timed out");
        }

        public static void Pump()
        {
            Deployment.Current.Dispatcher.RunPending(TimeSpan.FromMilliseconds(200));
        }
    }
}
