// Stand-in for Microsoft.Phone: the frame and its page navigation, pages, the application service and bar, tasks and the store licence (phone platform stand-in).
namespace Microsoft.Phone.Controls
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Navigation;
    using Microsoft.Phone.Shell;

    [Flags]
    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        PortraitDown = 9,
        LandscapeLeft = 18,
        LandscapeRight = 34,
    }

    public enum SupportedPageOrientation
    {
        Portrait = 1,
        Landscape = 2,
        PortraitOrLandscape = 3,
    }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation)
        {
            this.Orientation = orientation;
        }

        public PageOrientation Orientation { get; private set; }
    }

    public sealed class ObscuredEventArgs : EventArgs
    {
    }

    public partial class PhoneApplicationPage : Page
    {
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        public event EventHandler<CancelEventArgs> BackKeyPress;

        public IApplicationBar ApplicationBar { get; set; }

        public PageOrientation Orientation { get; set; } = PageOrientation.PortraitUp;

        public SupportedPageOrientation SupportedOrientations { get; set; } = SupportedPageOrientation.Portrait;

        protected internal virtual void OnBackKeyPress(CancelEventArgs e)
        {
            this.BackKeyPress?.Invoke(this, e);
        }

        protected virtual void OnOrientationChanged(OrientationChangedEventArgs e)
        {
            this.OrientationChanged?.Invoke(this, e);
        }
    }

    /// <summary>Navigates through the dispatcher as the phone does: "/Name.xaml?query" opens the page class named Name; the back stack keeps page instances.</summary>
    public partial class PhoneApplicationFrame : ContentControl
    {
        private readonly List<JournalEntry> backStack = new List<JournalEntry>();
        private readonly NavigationService navigationService;

        public PhoneApplicationFrame()
        {
            this.navigationService = new NavigationService(this);
        }

        public event NavigatedEventHandler Navigated;

        public event NavigationFailedEventHandler NavigationFailed;

        public event EventHandler<ObscuredEventArgs> Obscured;

        public event EventHandler Unobscured;

        public bool CanGoBack
        {
            get { return this.backStack.Count > 0; }
        }

        private Uri CurrentSource { get; set; }

        public bool Navigate(Uri source)
        {
            this.Dispatcher.BeginInvoke(() => this.NavigateNow(source, NavigationMode.New, null));
            return true;
        }

        public void GoBack()
        {
            if (!this.CanGoBack)
            {
                throw new InvalidOperationException("No entries in the back stack.");
            }

            this.Dispatcher.BeginInvoke(() =>
            {
                JournalEntry entry = this.backStack[this.backStack.Count - 1];
                this.NavigateNow(entry.Source, NavigationMode.Back, entry);
            });
        }

        /// <summary>Host side: the hardware back key. The page may cancel it; otherwise the frame goes back (false when it cannot).</summary>
        public bool PressBackKey()
        {
            PhoneApplicationPage page = this.Content as PhoneApplicationPage;
            CancelEventArgs args = new CancelEventArgs();
            if (page != null)
            {
                page.OnBackKeyPress(args);
            }

            if (args.Cancel || !this.CanGoBack)
            {
                return false;
            }

            this.GoBack();
            return true;
        }

        private void NavigateNow(Uri source, NavigationMode mode, JournalEntry entry)
        {
            PhoneApplicationPage old = this.Content as PhoneApplicationPage;
            NavigatingCancelEventArgs navigating = new NavigatingCancelEventArgs(source, mode);
            if (old != null)
            {
                old.OnNavigatingFrom(navigating);
            }

            if (navigating.Cancel)
            {
                return;
            }

            PhoneApplicationPage page;
            try
            {
                page = entry != null ? entry.Page : CreatePage(source);
            }
            catch (Exception e)
            {
                Exception error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                NavigationFailedEventArgs failed = new NavigationFailedEventArgs(source, error);
                this.NavigationFailed?.Invoke(this, failed);
                if (!failed.Handled)
                {
                    throw error;
                }

                return;
            }

            if (!this.IsInLiveTree)
            {
                this.Load();
            }

            if (entry != null)
            {
                this.backStack.Remove(entry);
            }
            else if (old != null)
            {
                this.backStack.Add(new JournalEntry(this.CurrentSource, old));
            }

            page.NavigationService = this.navigationService;
            if (page.NavigationContext == null)
            {
                page.NavigationContext = new System.Windows.Navigation.NavigationContext(ParseQuery(source));
            }

            NavigationEventArgs args = new NavigationEventArgs(page, source, mode);
            if (old != null)
            {
                old.OnNavigatedFrom(args);
            }

            this.CurrentSource = source;
            this.Content = page;
            this.Navigated?.Invoke(this, args);
            page.OnNavigatedTo(args);
        }

        private static PhoneApplicationPage CreatePage(Uri source)
        {
            string path = source.OriginalString;
            int query = path.IndexOf('?');
            // Only the file name is used, so the folders are dropped: "/Views/Main.xaml?id=3" and
            // "/Main.xaml" both open the first non-abstract PhoneApplicationPage subclass named
            // Main in assembly load order, whereas the phone loads the XAML at that path and its
            // x:Class.
            string name = Path.GetFileNameWithoutExtension(query < 0 ? path : path.Substring(0, query));
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }

                foreach (Type type in types)
                {
                    if (type.Name == name && typeof(PhoneApplicationPage).IsAssignableFrom(type) && !type.IsAbstract)
                    {
                        return (PhoneApplicationPage)Activator.CreateInstance(type);
                    }
                }
            }

            throw new InvalidOperationException("No page found for " + source.OriginalString);
        }

        private static IDictionary<string, string> ParseQuery(Uri source)
        {
            Dictionary<string, string> query = new Dictionary<string, string>();
            string path = source.OriginalString;
            int start = path.IndexOf('?');
            if (start >= 0)
            {
                foreach (string pair in path.Substring(start + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (pair.Length > 0)
                    {
                        query[WebUtility.UrlDecode(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? string.Empty : WebUtility.UrlDecode(pair.Substring(eq + 1));
                    }
                }
            }

            return query;
        }
    }
}

namespace Microsoft.Phone.Shell
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Markup;

    public enum IdleDetectionMode
    {
        Enabled,
        Disabled,
    }

    public sealed class LaunchingEventArgs : EventArgs
    {
    }

    public sealed class ActivatedEventArgs : EventArgs
    {
    }

    public sealed class DeactivatedEventArgs : EventArgs
    {
    }

    public sealed class ClosingEventArgs : EventArgs
    {
    }

    /// <summary>Created by App.xaml's ApplicationLifetimeObjects; the host raises the lifetime events.</summary>
    public partial class PhoneApplicationService
    {
        private static PhoneApplicationService current;

        public PhoneApplicationService()
        {
            this.State = new Dictionary<string, object>();
            current = this;
        }

        public event EventHandler<LaunchingEventArgs> Launching;

        public event EventHandler<ActivatedEventArgs> Activated;

        public event EventHandler<DeactivatedEventArgs> Deactivated;

        public event EventHandler<ClosingEventArgs> Closing;

        public static PhoneApplicationService Current
        {
            get { return current; }
        }

        public IDictionary<string, object> State { get; private set; }

        public IdleDetectionMode ApplicationIdleDetectionMode { get; set; }

        /// <summary>Host side: the app starts fresh.</summary>
        public void RaiseLaunching()
        {
            this.Launching?.Invoke(this, new LaunchingEventArgs());
        }

        /// <summary>Host side: the app comes back to the foreground.</summary>
        public void RaiseActivated()
        {
            this.Activated?.Invoke(this, new ActivatedEventArgs());
        }

        /// <summary>Host side: the app goes to the background.</summary>
        public void RaiseDeactivated()
        {
            this.Deactivated?.Invoke(this, new DeactivatedEventArgs());
        }

        /// <summary>Host side: the app exits.</summary>
        public void RaiseClosing()
        {
            this.Closing?.Invoke(this, new ClosingEventArgs());
        }
    }

    public static class SystemTray
    {
        public static readonly DependencyProperty IsVisibleProperty =
            DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), new PropertyMetadata(true));

        public static void SetIsVisible(DependencyObject element, bool isVisible)
        {
            element.SetValue(IsVisibleProperty, isVisible);
        }
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }

        bool IsMenuEnabled { get; set; }

        IList Buttons { get; }

        IList MenuItems { get; }
    }

    [ContentProperty("Buttons")]
    public partial class ApplicationBar : IApplicationBar
    {
        public ApplicationBar()
        {
            this.Buttons = new List<object>();
            this.MenuItems = new List<object>();
        }

        public bool IsVisible { get; set; } = true;

        public bool IsMenuEnabled { get; set; } = true;

        public IList Buttons { get; private set; }

        public IList MenuItems { get; private set; }
    }

    public partial class ApplicationBarMenuItem
    {
        public event EventHandler Click;

        /// <summary>The x:Name the item carries in XAML (CommonLibrary's FindMenuItem looks items up by it).</summary>
        public string Name { get; set; }

        public bool IsEnabled { get; set; } = true;

        public string Text { get; set; }
    }

    public partial class ApplicationBarIconButton
    {
        public ApplicationBarIconButton()
        {
        }

        public ApplicationBarIconButton(Uri iconUri)
        {
            this.IconUri = iconUri;
        }

        public event EventHandler Click;

        public bool IsEnabled { get; set; } = true;

        public string Text { get; set; }

        public Uri IconUri { get; set; }
    }
}

namespace Microsoft.Phone.Tasks
{
    using System;

    /// <summary>Prints the mail the phone would open for the user.</summary>
    public sealed class EmailComposeTask
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public void Show()
        {
            Console.WriteLine("[EmailComposeTask] To: {0}; Subject: {1}\n{2}", this.To, this.Subject, this.Body);
        }
    }

    public sealed class MarketplaceDetailTask
    {
        public void Show()
        {
            // Only writes a line to standard output; the phone's task opens this app's page in the
            // store.
            Console.WriteLine("[MarketplaceDetailTask] this application");
        }
    }

    public sealed class MarketplaceReviewTask
    {
        public void Show()
        {
            // Only writes a line to standard output; the phone's task opens the store's review
            // page for this app.
            Console.WriteLine("[MarketplaceReviewTask] review this application");
        }
    }
}

namespace Microsoft.Phone.Marketplace
{
    /// <summary>The store answers "trial" (unpaid); only a test's own call switches it.</summary>
    public sealed class LicenseInformation
    {
        internal static bool Trial { get; set; } = true;

        /// <summary>
        /// Answers the static Trial flag, which starts true, instead of the licence installed with
        /// the app as on the phone.
        /// </summary>
        public bool IsTrial()
        {
            return Trial;
        }
    }
}
