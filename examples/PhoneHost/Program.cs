// The phone's part: starts PicasaPhone.App on the start page and runs its UI dispatcher until standard input closes.
using System;
using System.Net;
using System.Threading;
using System.Windows;
using Microsoft.Phone.Shell;

namespace PhoneHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The service's hosts go to PHOTO_SERVICE_URL (the stand-in server on this machine).
            string target = Environment.GetEnvironmentVariable("PHOTO_SERVICE_URL");
            if (!string.IsNullOrEmpty(target))
            {
                var redirect = new Redirect(new Uri(target));
                // Both prefixes send matching URIs through Redirect, so sign-in and photo requests
                // the app makes with WebRequest.Create reach the configured server. If the
                // variable is unset or empty, nothing is registered and requests go to the named
                // hosts.
                WebRequest.RegisterPrefix("https://www.google.com/", redirect);
                WebRequest.RegisterPrefix("https://picasaweb.google.com/", redirect);
            }

            var app = new PicasaPhone.App();
            PhoneApplicationService.Current.RaiseLaunching();
            app.RootFrame.Navigated += (s, e) => Console.WriteLine("Navigated to " + e.Uri);
            PicasaPhone.App.MainViewModel.PropertyChanged += (s, e) =>
            {
                // Only the change to true is logged; the same notification when the panel hides
                // prints nothing.
                if (e.PropertyName == "IsShowingLogin" && PicasaPhone.App.MainViewModel.IsShowingLogin)
                {
                    Console.WriteLine("Showing the login panel");
                }
            };

            // A query such as ?Action=ShareContent&FileId=... is passed through, as the share menu does.
            string query = args.Length > 0 ? args[0] : string.Empty;
            // The argument is appended as is, so it must begin with '?':
            // '?Action=ShareContent&FileId=7' gives '/MainPage.xaml?Action=ShareContent&FileId=7'.
            app.RootFrame.Navigate(new Uri("/MainPage.xaml" + query, UriKind.Relative));

            bool inputClosed = false;
            // The reader consumes input until ReadLine returns null at end of stream, then sets
            // the flag. As a background thread, it does not keep the process alive.
            new Thread(() => { while (Console.In.ReadLine() != null) { } inputClosed = true; }) { IsBackground = true }.Start();
            Deployment.Current.Dispatcher.RunUntil(() => inputClosed, Timeout.InfiniteTimeSpan);

            PhoneApplicationService.Current.RaiseClosing();
        }

        private class Redirect : IWebRequestCreate
        {
            private readonly Uri target;

            public Redirect(Uri target)
            {
                this.target = target;
            }

            public WebRequest Create(Uri uri)
            {
                return WebRequest.Create(new UriBuilder(uri) { Scheme = this.target.Scheme, Host = this.target.Host, Port = this.target.Port }.Uri);
            }
        }
    }
}
