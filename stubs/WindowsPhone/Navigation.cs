// Stand-in for Silverlight's System.Windows.Navigation and the page base class (phone platform stand-in).
namespace System.Windows.Navigation
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using Microsoft.Phone.Controls;

    public enum NavigationMode
    {
        New,
        Back,
        Forward,
        Refresh,
    }

    public delegate void NavigatedEventHandler(object sender, NavigationEventArgs e);

    public delegate void NavigationFailedEventHandler(object sender, NavigationFailedEventArgs e);

    public class NavigationEventArgs : EventArgs
    {
        internal NavigationEventArgs(object content, Uri uri, NavigationMode mode)
        {
            this.Content = content;
            this.Uri = uri;
            this.NavigationMode = mode;
        }

        public object Content { get; private set; }

        public Uri Uri { get; private set; }

        public NavigationMode NavigationMode { get; private set; }
    }

    public sealed class NavigatingCancelEventArgs : CancelEventArgs
    {
        internal NavigatingCancelEventArgs(Uri uri, NavigationMode mode)
        {
            this.Uri = uri;
            this.NavigationMode = mode;
        }

        public Uri Uri { get; private set; }

        public NavigationMode NavigationMode { get; private set; }
    }

    public sealed class NavigationFailedEventArgs : EventArgs
    {
        internal NavigationFailedEventArgs(Uri uri, Exception exception)
        {
            this.Uri = uri;
            this.Exception = exception;
        }

        public Uri Uri { get; private set; }

        public Exception Exception { get; private set; }

        public bool Handled { get; set; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString)
        {
            this.QueryString = queryString;
        }

        public IDictionary<string, string> QueryString { get; private set; }
    }

    internal sealed class JournalEntry
    {
        internal JournalEntry(Uri source, PhoneApplicationPage page)
        {
            this.Source = source;
            this.Page = page;
        }

        public Uri Source { get; private set; }

        public PhoneApplicationPage Page { get; private set; }
    }

    /// <summary>
    /// The phone's NavigationService also offers CanGoBack, BackStack and RemoveBackEntry; here
    /// only Navigate and GoBack exist, and CanGoBack is on the frame.
    /// </summary>
    public sealed class NavigationService
    {
        private readonly PhoneApplicationFrame frame;

        internal NavigationService(PhoneApplicationFrame frame)
        {
            this.frame = frame;
        }

        public bool Navigate(Uri source)
        {
            return this.frame.Navigate(source);
        }

        public void GoBack()
        {
            this.frame.GoBack();
        }
    }
}

namespace System.Windows.Controls
{
    using System.ComponentModel;
    using System.Windows.Navigation;

    public partial class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }

        public NavigationContext NavigationContext { get; internal set; }

        protected internal virtual void OnNavigatedTo(NavigationEventArgs e)
        {
        }

        protected internal virtual void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
        }

        protected internal virtual void OnNavigatedFrom(NavigationEventArgs e)
        {
        }
    }
}
