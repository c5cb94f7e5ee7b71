/*
 * Manages a user's album list over a logged-in session. Each public operation builds a
 * UriGenerator for its request URI, opens a PicassaServiceConnection with the session and sends
 * the request asynchronously. Its callback parses the returned Atom XML into AtomAlbumEntry
 * objects, adds them to the shared Albums list, and raises the matching completion event with the
 * error, or with null on success. Edit and delete send If-Match "*". GetAlbumEntry builds the XML
 * body for add and edit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using Google.DataAPI.Photo.Atom;

namespace Google.DataAPI.Photo
{
    public class CatalogListing
    {
        /// <summary>
        /// This is required for thumbnails of type 144 or smaller to succeed.
        /// </summary>
        private const int DefaultThumbSize = 140;

        /// <summary>
        /// Handed to every connection this class opens.
        /// </summary>
        private LoginSession session;

        /// <summary>
        /// Starts empty and is filled only from request callbacks. Refresh, GetAlbum, AddNewAlbum
        /// and EditAlbum append to it, and nothing here removes entries.
        /// </summary>
        public List<AtomAlbumEntry> Albums { get; private set; }

        /// <summary>
        /// Each completion event fires once per call; on success it fires after Albums has been
        /// updated. The args carry the request error, or null on success.
        /// </summary>
        public event EventHandler<OperationCompletedEventArgs> RefreshCompleted;

        public event EventHandler<OperationCompletedEventArgs> AddAlbumCompleted;

        public event EventHandler<OperationCompletedEventArgs> EditAlbumCompleted;

        public event EventHandler<OperationCompletedEventArgs> DeleteAlbumCompleted;

        public event EventHandler<OperationCompletedEventArgs> GetAlbumCompleted;

        public CatalogListing(LoginSession session)
        {
            this.session = session;
            Albums = new List<AtomAlbumEntry>();
        }

        /// <summary>
        /// A fresh generator per call keeps one operation's settings from carrying into another.
        /// </summary>
        private UriGenerator GetNewUriGenerator()
        {
            return new UriGenerator();
        }

        /// <summary>
        /// Requests the album feed for userId with 140-pixel cropped thumbnails. Every returned
        /// entry is appended to whatever Albums already holds.
        /// </summary>
        public void Refresh(string userId)
        {
            var generator = GetNewUriGenerator();
            generator.UserId = userId;
            generator.ThumbSize = DefaultThumbSize;
            generator.ThumbCrop = true;

            var serviceConnection = new PicassaServiceConnection(generator.GetFeedUri(), session);
            serviceConnection.CallUri(
                result =>
                {
                    if (result.Error != null)
                    {
                        OnRefreshCompleted(new OperationCompletedEventArgs(result.Error));
                        return;
                    }

                    // GetAlbums loads the whole response document before any entry is added.
                    foreach (var album in GetAlbums(result.WebResponse.GetResponseStream()))
                    {
                        Albums.Add(album);
                    }

                    OnRefreshCompleted(new OperationCompletedEventArgs(null));
                });
        }

        /// <summary>
        /// Fetches one album entry by id with the same thumbnail settings and appends it to Albums.
        /// </summary>
        public void GetAlbum(string albumId)
        {
            var generator = GetNewUriGenerator();
            generator.ThumbSize = DefaultThumbSize;
            generator.ThumbCrop = true;

            var serviceConnection = new PicassaServiceConnection(generator.GetAlbumUri(albumId), session);
            serviceConnection.CallUri(
                result =>
                {
                    if (result.Error != null)
                    {
                        OnGetAlbumCompleted(new OperationCompletedEventArgs(result.Error));
                        return;
                    }

                    var album = GetAlbum(result.WebResponse.GetResponseStream());
                    Albums.Add(album);

                    OnGetAlbumCompleted(new OperationCompletedEventArgs(null));
                });
        }

        /// <summary>
        /// Posts a new album entry that has no id element. The entry the server returns, not the
        /// one sent, is what gets appended to Albums.
        /// </summary>
        public void AddNewAlbum(string title, DateTime date, string description, AccessType accessType)
        {
            var generator = GetNewUriGenerator();
            generator.ThumbSize = DefaultThumbSize;
            generator.ThumbCrop = true;

            var serviceConnection = new PicassaServiceConnection(generator.GetAddAlbumUri(), session);

            var element = GetAlbumEntry(null, title, date, description, accessType);
            var body = element.ToString(SaveOptions.DisableFormatting);
            serviceConnection.SendPost(
                Constant.WebContentTypes.ApplicationAtomXml,
                body,
                result =>
                {
                    if (result.Error != null)
                    {
                        // The error is written to the console before the event is raised.
                        Console.WriteLine(result.Error);
                        OnAddAlbumCompleted(new OperationCompletedEventArgs(result.Error));
                        return;
                    }

                    var entryElement = XElement.Load(result.WebResponse.GetResponseStream());
                    var entry = new AtomAlbumEntry(entryElement);
                    Albums.Add(entry);
                    OnAddAlbumCompleted(new OperationCompletedEventArgs(null));
                });
        }

        /// <summary>
        /// Replaces an album with a PUT of a newly built entry that includes albumId. The entry the
        /// server returns is appended to Albums.
        /// </summary>
        public void EditAlbum(string albumId, string title, DateTime date, string description, AccessType accessType)
        {
            var generator = GetNewUriGenerator();
            generator.ThumbSize = DefaultThumbSize;
            generator.ThumbCrop = true;

            var serviceConnection = new PicassaServiceConnection(generator.GetEditAlbumUri(albumId), session);
            // In HTTP, If-Match "*" matches any current version of the resource, so the change is
            // applied whatever the entry's ETag is.
            serviceConnection.IfMatchHeader = "*";

            var element = GetAlbumEntry(albumId, title, date, description, accessType);
            var body = element.ToString(SaveOptions.DisableFormatting);
            
            serviceConnection.SendPut(
                Constant.WebContentTypes.ApplicationAtomXml,
                body,
                result =>
                {
                    if (result.Error != null)
                    {
                        Console.WriteLine(result.Error);
                        OnEditAlbumCompleted(new OperationCompletedEventArgs(result.Error));
                        return;
                    }

                    var entryElement = XElement.Load(result.WebResponse.GetResponseStream());
                    var entry = new AtomAlbumEntry(entryElement);
                    Albums.Add(entry);
                    OnEditAlbumCompleted(new OperationCompletedEventArgs(null));
                });
        }

        /// <summary>
        /// Sends a DELETE with no body and no thumbnail query. Albums is not changed on success.
        /// </summary>
        public void DeleteAlbum(string albumId)
        {
            var generator = GetNewUriGenerator();

            var serviceConnection = new PicassaServiceConnection(generator.GetDeleteAlbumUri(albumId), session);
            serviceConnection.IfMatchHeader = "*";

            serviceConnection.SendDelete(
                Constant.WebContentTypes.ApplicationAtomXml,
                null,
                result =>
                {
                    if (result.Error != null)
                    {
                        Console.WriteLine(result.Error);
                        OnDeleteAlbumCompleted(new OperationCompletedEventArgs(result.Error));
                        return;
                    }

                    OnDeleteAlbumCompleted(new OperationCompletedEventArgs(null));
                });
        }

        /// <summary>
        /// Builds the Atom entry used as the request body. Title, an empty location, the access
        /// level, the timestamp and the album category are always present. Access is the enum name
        /// in lower case, so a member named Private becomes "private". The timestamp is the string
        /// form of TimeUtilities.ToEpochBased(date).
        /// </summary>
        private static XElement GetAlbumEntry(string id, string title, DateTime date, string description, AccessType accessType)
        {
            var element = new XElement(
                XNames.Atom.entry,
                new XElement(
                    XNames.Atom.title,
                    new XAttribute("type", "text"))
                {
                    Value = title
                },
                new XElement(XNames.GooglePhoto.location)
                {
                    Value = string.Empty
                },
                new XElement(XNames.GooglePhoto.access)
                {
                    Value = accessType.ToString().ToLowerInvariant()
                },
                new XElement(XNames.GooglePhoto.timestamp)
                {
                    Value = TimeUtilities.ToEpochBased(date).ToString()
                },
                new XElement(
                    XNames.Atom.category,
                    new XAttribute("scheme", "http://schemas.google.com/g/2005#kind"),
                    new XAttribute("term", "http://schemas.google.com/photos/2007#album")));

            // The id element is added only for edits; AddNewAlbum passes null.
            if (id != null)
            {
                element.Add(new XElement(XNames.GooglePhoto.id) { Value = id });
            }

            // A null description leaves out the summary. An empty string still produces an empty
            // summary element.
            if (description != null)
            {
                element.Add(new XElement(
                    XNames.Atom.summary,
                    new XAttribute("type", "text"))
                    {
                        Value = description
                    });
            }
            return element;
        }

        /// <summary>
        /// Reads the full document and wraps its root as an AtomCatalogFeed; that feed's Entries
        /// become the albums.
        /// </summary>
        private IEnumerable<AtomAlbumEntry> GetAlbums(Stream feedStream)
        {
            var document = XDocument.Load(feedStream);
            var atomFeed = new AtomCatalogFeed(document.Root);
            return atomFeed.Entries;
        }

        /// <summary>
        /// Expects a single entry element as the root of the response.
        /// </summary>
        private AtomAlbumEntry GetAlbum(Stream entryStream)
        {
            var element = XElement.Load(entryStream);
            return new AtomAlbumEntry(element);
        }

        /// <summary>
        /// The delegate is copied first so that a handler removed between the null check and the
        /// call cannot leave a null delegate to invoke. The other On methods follow the same
        /// pattern.
        /// </summary>
        private void OnRefreshCompleted(OperationCompletedEventArgs args)
        {
            var completed = RefreshCompleted;
            if (completed != null)
            {
                completed(this, args);
            }
        }

        private void OnAddAlbumCompleted(OperationCompletedEventArgs args)
        {
            var completed = AddAlbumCompleted;
            if (completed != null)
            {
                completed(this, args);
            }
        }

        private void OnEditAlbumCompleted(OperationCompletedEventArgs args)
        {
            var completed = EditAlbumCompleted;
            if (completed != null)
            {
                completed(this, args);
            }
        }

        private void OnDeleteAlbumCompleted(OperationCompletedEventArgs args)
        {
            var completed = DeleteAlbumCompleted;
            if (completed != null)
            {
                completed(this, args);
            }
        }

        private void OnGetAlbumCompleted(OperationCompletedEventArgs args)
        {
            var completed = GetAlbumCompleted;
            if (completed != null)
            {
                completed(this, args);
            }
        }

        /// <summary>
        /// Builds request URIs from its properties. Properties at 0 or false are left out of the
        /// query, except prettyprint in the feed URI, which is always sent.
        /// </summary>
        private class UriGenerator
        {
            private const string FeedUserUriBaseString = "https://picasaweb.google.com/data/feed/api/user/default";

            /// <summary>
            /// This base already carries a query string, so GetFeedUri appends every further option
            /// with '&amp;'.
            /// </summary>
            private const string FeedAlbumUriBaseString = "https://picasaweb.google.com/data/feed/api/user/{0}?kind=album";

            /// <summary>
            /// The {0} is filled with the album id exactly as given, without escaping.
            /// </summary>
            private const string EntryAlbumUriBaseString = "https://picasaweb.google.com/data/entry/api/user/default/albumid/{0}";

            public string UserId { get; set; }

            public int StartIndex { get; set; }

            public int MaxResults { get; set; }

            public bool PrettyPrint { get; set; }

            public int ThumbSize { get; set; }

            public bool ThumbCrop { get; set; }

            /// <summary>
            /// With ThumbSize 140 and ThumbCrop true, "?thumbsize=140c" is appended. With ThumbSize
            /// 0 no query is added and ThumbCrop has no effect.
            /// </summary>
            public Uri GetAddAlbumUri()
            {
                var uriString = FeedUserUriBaseString;

                if (ThumbSize > 0)
                {
                    uriString += "?thumbsize=" + ThumbSize;

                    if (ThumbCrop)
                    {
                        uriString += "c";
                    }
                }

                return new Uri(uriString);
            }

            /// <summary>
            /// Returns the entry URI for albumId with the same thumbsize suffix as GetAddAlbumUri.
            /// </summary>
            public Uri GetAlbumUri(string albumId)
            {
                var uriString = string.Format(EntryAlbumUriBaseString, albumId);

                if (ThumbSize > 0)
                {
                    uriString += "?thumbsize=" + ThumbSize;

                    if (ThumbCrop)
                    {
                        uriString += "c";
                    }
                }

                return new Uri(uriString);
            }

            /// <summary>
            /// Builds the same string as GetAlbumUri. The connection's request method decides
            /// whether the entry is read or replaced.
            /// </summary>
            public Uri GetEditAlbumUri(string albumId)
            {
                var uriString = string.Format(EntryAlbumUriBaseString, albumId);

                if (ThumbSize > 0)
                {
                    uriString += "?thumbsize=" + ThumbSize;

                    if (ThumbCrop)
                    {
                        uriString += "c";
                    }
                }

                return new Uri(uriString);
            }

            /// <summary>
            /// Returns the entry URI with no query at all.
            /// </summary>
            public Uri GetDeleteAlbumUri(string albumId)
            {
                var uriString = string.Format(EntryAlbumUriBaseString, albumId);

                return new Uri(uriString);
            }

            /// <summary>
            /// For UserId "u" with the settings Refresh uses, the query becomes
            /// "?kind=album&amp;prettyprint=false&amp;thumbsize=140c". StartIndex and MaxResults
            /// appear only when above zero.
            /// </summary>
            public Uri GetFeedUri()
            {
                // UserId is inserted as given. A null UserId leaves that path segment empty.
                var uriString = string.Format(FeedAlbumUriBaseString, UserId);

                if (StartIndex > 0)
                {
                    uriString += "&start-index=" + StartIndex;
                }

                if (MaxResults > 0)
                {
                    uriString += "&max-results=" + MaxResults;
                }

                uriString += "&prettyprint=" + PrettyPrint.ToString().ToLowerInvariant();

                if (ThumbSize > 0)
                {
                    uriString += "&thumbsize=" + ThumbSize;

                    if (ThumbCrop)
                    {
                        uriString += "c";
                    }
                }

                return new Uri(uriString);
            }
        }
    }
}
