/*
 * Keeps an observable list of the signed-in user's photo contacts. Refresh requests the contacts
 * feed through a connection that carries the login session, parses the Atom response into contact
 * entries, and refills the list before raising RefreshCompleted. On failure it skips parsing and
 * reports the error through the same event.
 */
namespace Google.DataAPI.Photo {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Windows;
    using System.Xml.Linq;
    using Photo.Atom;

    public class ContactListing {
        private LoginSession session;

        public ContactListing(LoginSession session) {
            this.session = session;
            Contacts = new ObservableCollection<AtomContactEntry>();
        }
        
        public ObservableCollection<AtomContactEntry> Contacts { get; private set; }

        #region Events
        public event EventHandler<OperationCompletedEventArgs> RefreshCompleted;
        #endregion

        private UriGenerator GetNewUriGenerator() {
            return new UriGenerator();
        }

        /// <summary>
        /// Asynchronous: the method returns at once, and the list update and event happen later
        /// inside the connection's callback, on whichever thread runs it.
        /// </summary>
        public void Refresh() {
            var generator = GetNewUriGenerator();
            var connection = new PicassaServiceConnection(generator.GetFeedUri(), session);

            connection.CallUri(
                result => {
                    if (result.Error != null) {
                        OnRefreshCompleted(new OperationCompletedEventArgs(result.Error));
                        return;
                    }
                    // Cleared only after a successful response, so new results replace earlier
                    // ones rather than being appended; after an error the old list stays as it
                    // was.
                    Contacts.Clear();
                    foreach (var contact in GetContacts(result.WebResponse.GetResponseStream())) {
                        Contacts.Add(contact);
                    }
                    OnRefreshCompleted(new OperationCompletedEventArgs(null));
                }
            );
        }

        /// <summary>
        /// Loads the whole response stream into an XDocument and hands its root to AtomContactFeed.
        /// </summary>
        private IEnumerable<AtomContactEntry> GetContacts(Stream feedStream) {
            XDocument document = XDocument.Load(feedStream);
            AtomContactFeed feed = new AtomContactFeed(document.Root);

            return feed.Entries;
        }

        private void OnRefreshCompleted(OperationCompletedEventArgs args) {
            // Copied to a local so that a handler removed between the null check and the call
            // cannot cause a null invocation.
            var handler = RefreshCompleted;
            if (handler != null) {
                handler(this, args);
            }
        }

        #region UriGenerator
        private class UriGenerator {
            private const string FeedUserUriBaseString = "https://picasaweb.google.com/data/feed/api/user/default/contacts?kind=user";

            public bool PrettyPrint { get; set; }

            public Uri GetFeedUri() {
                string uriString = FeedUserUriBaseString;

                // PrettyPrint is never set here, so it stays false and the address ends with
                // "kind=user&prettyprint=false".
                uriString += "&prettyprint=" + PrettyPrint.ToString().ToLowerInvariant();

                return new Uri(uriString);
            }
        }
        #endregion
    }
}
