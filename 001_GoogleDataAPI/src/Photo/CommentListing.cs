/*
 * Fetches and posts comments on photos and keeps them in one observable list. Each public
 * operation builds a new UriGenerator, fills in the ids, opens a PicassaServiceConnection with the
 * stored session and passes a callback. On error, the callback writes the error to the console and
 * raises that operation's completed event with the error. On success, it parses the Atom response
 * and updates the shared Comments list, then raises the event with a null error. Refresh and
 * GetRecentComments replace the list; AddComment appends to it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Google.DataAPI.Photo.Atom;

namespace Google.DataAPI.Photo
{
    /// <summary>
    /// Fetches and adds photo comments and converts responses into
    /// comment objects.
    /// </summary>
    public class CommentListing
    {
        /// <summary>
        /// Private routines for generating the various URIs for feeds and new entry POSTs.
        /// </summary>
        private class UriGenerator
        {
            /// <summary>
            /// Has no query string, so GetFeedUri starts its parameters with "?", while
            /// FeedCommentUriBaseString already carries "?kind=comment" and its parameters start
            /// with "&amp;".
            /// </summary>
            private const string UriBaseString =
                "https://picasaweb.google.com/data/feed/api/user/{0}/albumid/{1}/photoid/{2}";
            private const string FeedCommentUriBaseString = 
                "https://picasaweb.google.com/data/feed/api/user/{0}?kind=comment";

            public string UserId { get; set; }
            public string AlbumId { get; set; }
            public string PhotoId { get; set; }
            /// <summary>
            /// Defaults to false; bool.ToString gives "False", so callers lowercase it to the
            /// "false" form used in the query.
            /// </summary>
            public bool PrettyPrint { get; set; }
            /// <summary>
            /// Stays 0 unless set; only GetRecentCommentsFeedUri reads it.
            /// </summary>
            public int MaxResults { get; set; }

            /// <summary>
            /// Assembles the various fields into a completed URI.
            /// </summary>
            /// <returns>The URI to use for fetching the desired comments.</returns>
            public Uri GetFeedUri()
            {
                // Example: user "u", album "a", photo "p" with PrettyPrint false gives
                // .../user/u/albumid/a/photoid/p?kind=comment&prettyprint=false.
                var uri = string.Format(UriBaseString, UserId, AlbumId, PhotoId) + @"?kind=comment";
                uri = uri + @"&prettyprint=" + this.PrettyPrint.ToString().ToLowerInvariant();

                return new Uri(uri);
            }

            /// <summary>
            /// Same photo path with no query parameters; AddComment POSTs the new entry here.
            /// </summary>
            public Uri GetAddUri()
            {
                var uri = string.Format(UriBaseString, UserId, AlbumId, PhotoId);
                return new Uri(uri);
            }

            public Uri GetRecentCommentsFeedUri()
            {
                var uri = string.Format(FeedCommentUriBaseString, UserId);

                // Note: A max-results value of zero means to use no max-results.
                if (MaxResults > 0)
                {
                    // Example: MaxResults 5 with PrettyPrint false gives
                    // .../user/default?kind=comment&max-results=5&prettyprint=false.
                    uri = uri + @"&max-results=" + MaxResults;
                }

                uri = uri + @"&prettyprint=" + this.PrettyPrint.ToString().ToLowerInvariant();

                return new Uri(uri);
            }
        }

        /// <summary>
        /// Handed to every connection this class creates.
        /// </summary>
        private LoginSession session;

        /// <summary>
        /// All three operations write to this one list. Whichever operation completes last decides
        /// its contents, and an AddComment result can land in a list filled by either query.
        /// </summary>
        public ObservableCollection<AtomCommentEntry> Comments { get; private set; }

        /// <summary>
        /// Initializes the service connection and prepares it to 
        /// request comments on photos.
        /// </summary>
        /// <param name="session">The login session returned from login.</param>
        public CommentListing(LoginSession session)
        {
            this.session = session;
            this.Comments = new ObservableCollection<AtomCommentEntry>();
        }

        /// <summary>
        /// A fresh generator per call keeps values such as MaxResults from carrying over between
        /// operations.
        /// </summary>
        private UriGenerator GetNewUriGenerator()
        {
            return new UriGenerator();
        }

        /// <summary>
        /// Calls the API and replaces the listed comments with those
        /// of the given photo.
        /// </summary>
        public void Refresh(string userId, string albumId, string photoId)
        {
            var uriGenerator = GetNewUriGenerator();
            uriGenerator.UserId = userId;
            uriGenerator.AlbumId = albumId;
            uriGenerator.PhotoId = photoId;

            PicassaServiceConnection serviceConnection =
                new PicassaServiceConnection(uriGenerator.GetFeedUri(), session);

            serviceConnection.CallUri(
                (ServiceConnection.SendResult result) =>
                {
                    if (result.Error != null)
                    {
                        Console.WriteLine(result.Error);
                        OnRefreshCompleted(new OperationCompletedEventArgs(result.Error));
                        return;
                    }

                    // Cleared only after a successful response, so a failed refresh leaves the
                    // previous comments in place.
                    Comments.Clear();

                    // Entries are added one at a time, so collection observers get one
                    // notification per comment rather than a single reset.
                    foreach (var comment in GetComments(result.WebResponse.GetResponseStream()))
                    {
                        Comments.Add(comment);
                    }
                    OnRefreshCompleted(new OperationCompletedEventArgs(null));
                });
        }

        /// <summary>
        /// Create a new comment using the single entry POST call
        /// and the Atom entry schema for comments.
        /// </summary>
        public void AddComment(string userId, string albumId, string photoId, string content)
        {
            var uriGenerator = GetNewUriGenerator();
            uriGenerator.UserId = userId;
            uriGenerator.AlbumId = albumId;
            uriGenerator.PhotoId = photoId;

            PicassaServiceConnection serviceConnection =
                new PicassaServiceConnection(uriGenerator.GetAddUri(), session);

            // Builds a minimal Atom entry: the comment text as content plus a category whose kind
            // term marks it as a photo comment.
            XElement entry = new XElement(XNames.Atom.entry,
                new XElement(XNames.Atom.content)
                {
                    Value = content,
                },
                new XElement(XNames.Atom.category,
                    new XAttribute("scheme", "http://schemas.google.com/g/2005#kind"),
                    new XAttribute("term", "http://schemas.google.com/photos/2007#comment")));
            // Sent as a single unindented string in the POST body.
            string newEntryText = entry.ToString(SaveOptions.DisableFormatting);

            serviceConnection.SendPost(
                Constant.WebContentTypes.ApplicationAtomXml,
                newEntryText,
                (ServiceConnection.SendResult result) =>
                {
                    if (result.Error != null)
                    {
                        Console.WriteLine(result.Error);
                        OnAddCommentCompleted(new OperationCompletedEventArgs(result.Error));
                        return;
                    }

                    // The response is a single entry rather than a feed, so it is loaded as an
                    // XElement and appended as the server returned it, without refetching the
                    // list.
                    XElement responseEntry = XElement.Load(result.WebResponse.GetResponseStream());
                    AtomCommentEntry atomCommentEntry = new AtomCommentEntry(responseEntry);

                    Comments.Add(atomCommentEntry);

                    OnAddCommentCompleted(new OperationCompletedEventArgs(null));
                });
        }

        public void GetRecentComments(int recentComments)
        {
            var uriGenerator = GetNewUriGenerator();
            // "default" is placed in the URI in place of a specific user id.
            uriGenerator.UserId = @"default";
            // A value of 0 or less leaves max-results out of the URI.
            uriGenerator.MaxResults = recentComments;

            PicassaServiceConnection serviceConnection =
                new PicassaServiceConnection(uriGenerator.GetRecentCommentsFeedUri(), session);

            serviceConnection.CallUri(
                (ServiceConnection.SendResult result) =>
                {
                    if (result.Error != null)
                    {
                        Console.WriteLine(result.Error);
                        OnGetRecentCommentsCompleted(new OperationCompletedEventArgs(result.Error));
                        return;
                    }

                    // As in Refresh, the list is replaced, so repeated calls do not append.
                    Comments.Clear();

                    foreach (var comment in GetComments(result.WebResponse.GetResponseStream()))
                    {
                        Comments.Add(comment);
                    }

                    OnGetRecentCommentsCompleted(new OperationCompletedEventArgs(null));
                });
        }

        /// <summary>
        /// Loads the whole response into an XDocument and lets AtomCommentFeed read the entries
        /// from its root element.
        /// </summary>
        private IEnumerable<AtomCommentEntry> GetComments(Stream feedStream)
        {
            XDocument doc = XDocument.Load(feedStream);
            AtomCommentFeed atomCommentFeed = new AtomCommentFeed(doc.Root);
            return atomCommentFeed.Entries;
        }

        public event EventHandler<OperationCompletedEventArgs> RefreshCompleted;
        public event EventHandler<OperationCompletedEventArgs> AddCommentCompleted;
        public event EventHandler<OperationCompletedEventArgs> GetRecentCommentsCompleted;
        /// <summary>
        /// Copying the delegate to a local first means a handler that unsubscribes between the null
        /// check and the call cannot cause a null invocation.
        /// </summary>
        private void OnRefreshCompleted(OperationCompletedEventArgs args)
        {
            var handler = RefreshCompleted;
            if (handler != null)
            {
                handler(this, args);
            }
        }
        private void OnAddCommentCompleted(OperationCompletedEventArgs args)
        {
            var handler = AddCommentCompleted;
            if (handler != null)
            {
                handler(this, args);
            }
        }
        private void OnGetRecentCommentsCompleted(OperationCompletedEventArgs args)
        {
            var handler = GetRecentCommentsCompleted;
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}
