/*
 * Wraps the photo operations of a Picasa Web Albums account. These are listing an album or recent
 * photos, fetching one photo by id or by file name, uploading, editing caption, location or image
 * bytes, and deleting. Each public operation builds a fresh UriGenerator, sets only the options it
 * needs and asks it for a request URI. It hands that URI, with the shared LoginSession, to a
 * PicassaServiceConnection and returns at once. The callback later parses the Atom reply, appends
 * the resulting entries to Photos and raises the matching completed event, which carries the error
 * when the request failed. No operation removes anything from Photos, so repeated calls accumulate
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Xml.Linq;

using Google.DataAPI.Photo.Atom;

namespace Google.DataAPI.Photo
{
    /// <summary>
    /// Holds one Photos collection for its whole lifetime. Operations share only that collection
    /// and the session, and each builds its own generator and connection.
    /// </summary>
    public class AlbumListing
    {
        // Default 104
        private const int DefaultThumbSize = 104;

        // Default 200
        private const int DefaultRecentThumbSize = 200;
        
        private const int PageSize = 50;
        /// <summary>
        /// Passed to every PicassaServiceConnection this class creates and never replaced after
        /// construction.
        /// </summary>
        private LoginSession session;

        /// <summary>
        /// Turns option properties into request URIs. Callers set the properties first, then call
        /// one Get...Uri method, and each method reads only the properties it needs. GetFeedUri
        /// uses UserId and AlbumId, while the photo-entry and media URIs hard-code the default user
        /// and ignore UserId.
        /// </summary>
        private class UriGenerator
        {
            /// <summary>
            /// Each album and entry base ends with '?', so later parameters are appended as
            /// '&amp;name=value'. The recent-photos base already carries kind=photo in its query.
            /// </summary>
            private const string FeedAlbumUriBaseString    = "https://picasaweb.google.com/data/feed/api/user/{0}/albumid/{1}?";
            private const string EntryPhotoFullUriBaseString = "https://picasaweb.google.com/data/entry/api/user/default/albumid/{0}/photoid/{1}?";
            private const string MediaPhotoFullUriBaseString = "https://picasaweb.google.com/data/media/api/user/default/albumid/{0}/photoid/{1}?";
            private const string EntryPhotoUriBaseString   = "https://picasaweb.google.com/data/entry/api/user/default/photoid/{0}?";
            private const string FeedPhotoUriBaseString    = "https://picasaweb.google.com/data/feed/api/user/default?kind=photo";

            public UriGenerator()
            {
                // Starts at EntryFields.All. Both GetPhoto overloads replace it with the caller's
                // requested fields, and the other operations keep it.
                EntryFields = EntryFields.All;
            }

            public string UserId { get; set; }
            public EntryFields EntryFields { get; set; }
            public string AlbumId { get; set; }
            public int MaxResults { get; set; }
            public bool PrettyPrint { get; set; }
            /// <summary>
            /// Zero or less means no thumbsize parameter. Any positive value is sent with a 'c' or
            /// 'u' suffix chosen by ThumbCrop.
            /// </summary>
            public int ThumbSize { get; set; }
            public bool ThumbCrop { get; set; }

            /// <summary>
            /// Builds the partial-response fields parameter from the three flags it checks:
            /// gphoto:albumid, gphoto:id and media:group(media:thumbnail). With a parent selector
            /// the selected names are nested inside it in parentheses; without one they stand
            /// alone.
            /// </summary>
            private String GetFieldsFilter(string parent)
            {
                // No fields requested. An empty parent yields an empty string, so no parameter is
                // added, and a non-empty parent yields just that selector.
                if (EntryFields == EntryFields.None)
                    return String.IsNullOrEmpty(parent) ? parent : "&fields=" + parent;

                StringBuilder sb = new StringBuilder();
                if ((EntryFields & EntryFields.AlbumId) == EntryFields.AlbumId)
                    sb.Append("gphoto:albumid,");
                if ((EntryFields & EntryFields.Id) == EntryFields.Id)
                    sb.Append("gphoto:id,");
                if ((EntryFields & EntryFields.Thumbnail) == EntryFields.Thumbnail)
                    sb.Append("media:group(media:thumbnail),");

                // Flags that include none of the three mapped ones take the same path as None.
                if (sb.Length == 0)
                {
                    return String.IsNullOrEmpty(parent) ? parent : "&fields=" + parent;
                }

                // For example, AlbumId and Thumbnail with an empty parent give
                // '&fields=gphoto:albumid,media:group(media:thumbnail)'. Id with parent
                // entry[title='a.jpg'] gives '&fields=entry[title='a.jpg'](gphoto:id)'.
                string child = sb.ToString(0, sb.Length - 1); // Remove trailing comma.
                if (!String.IsNullOrEmpty(parent))
                {
                    child = '(' + child + ')';
                }

                return "&fields=" + parent + child;
            }


            /// <summary>
            /// Bare entry URI with no query parameters, used for DELETE. None of the generator
            /// options are read.
            /// </summary>
            public Uri GetDeletePhotoUri(string photoId)
            {
                string u = string.Format(EntryPhotoUriBaseString, photoId);
                return new Uri(u);
            }


            /// <summary>
            /// Addresses the entry by photo id alone under the default user, adding prettyprint,
            /// the fields filter and the thumb size. For example, ThumbSize 72 with ThumbCrop true
            /// ends in '&amp;thumbsize=72c'.
            /// </summary>
            public Uri GetPhotoUri(string photoId)
            {
                string u = string.Format(EntryPhotoUriBaseString, photoId);
                u += "&prettyprint=" + PrettyPrint.ToString().ToLowerInvariant();
                u += GetFieldsFilter(string.Empty);
                if (ThumbSize > 0)
                {
                    u += "&thumbsize=" + ThumbSize;
                    // Cropping is implicit for sizes below 144. For sizes of 144 and above we need to
                    // specifially indicate wether or not we'd like cropping.
                    if (ThumbCrop)
                    {
                        u += "c";
                    }
                    else
                    {
                        u += "u";
                    }
                }
                return new Uri(u);
            }

            /// <summary>
            /// Same query as the id-only overload but with the album id in the path. EditPhoto uses
            /// it as the PUT target for caption and location.
            /// </summary>
            public Uri GetPhotoUri(string albumId, string photoId)
            {
                string u = string.Format(EntryPhotoFullUriBaseString, albumId, photoId);
                u += "&prettyprint=" + PrettyPrint.ToString().ToLowerInvariant();
                u += GetFieldsFilter(string.Empty);
                if (ThumbSize > 0)
                {
                    u += "&thumbsize=" + ThumbSize;
                    // Cropping is implicit for sizes below 144. For sizes of 144 and above we need to
                    // specifially indicate wether or not we'd like cropping.
                    if (ThumbCrop)
                    {
                        u += "c";
                    }
                    else
                    {
                        u += "u";
                    }
                }
                return new Uri(u);
            }

            /// <summary>
            /// Media URI rather than entry URI; the stream overload of EditPhoto sends new JPEG
            /// bytes to it with PUT. The query is built the same way as for the entry URIs.
            /// </summary>
            public Uri GetMediaPhotoUri(string albumId, string photoId)
            {
                string u = string.Format(MediaPhotoFullUriBaseString, albumId, photoId);
                u += "&prettyprint=" + PrettyPrint.ToString().ToLowerInvariant();
                u += GetFieldsFilter(string.Empty);
                if (ThumbSize > 0)
                {
                    u += "&thumbsize=" + ThumbSize;
                    // Cropping is implicit for sizes below 144. For sizes of 144 and above we need to
                    // specifially indicate wether or not we'd like cropping.
                    if (ThumbCrop)
                    {
                        u += "c";
                    }
                    else
                    {
                        u += "u";
                    }
                }
                return new Uri(u);
            }


            /// <summary>
            /// Looks a photo up by title inside the album's feed, because a file name is not an id.
            /// The name is escaped for the query, so an ampersand or hash in it stays in the filter.
            /// </summary>
            public Uri GetPhotoUriByFileName(string albumId, string fileName)
            {
                // Queries the default user's album feed rather than a single entry, so the reply
                // is a feed that may hold several entries or none.
                string u = string.Format(FeedAlbumUriBaseString, "default", albumId);
                u += "&prettyprint=" + PrettyPrint.ToString().ToLowerInvariant();
                // The title predicate becomes the parent selector, so the requested fields end up
                // nested under it.
                u += GetFieldsFilter("entry[title='" + Uri.EscapeDataString(fileName) + "']");
                if (ThumbSize > 0)
                {
                    u += "&thumbsize=" + ThumbSize;
                    // Cropping is implicit for sizes below 144. For sizes of 144 and above we need to
                    // specifially indicate wether or not we'd like cropping.
                    if (ThumbCrop)
                    {
                        u += "c";
                    }
                    else
                    {
                        u += "u";
                    }
                }
                return new Uri(u);
            }
            

            /// <summary>
            /// Only the album path and thumb size are used, with no prettyprint or fields. Here
            /// thumbsize follows the '?' directly, e.g. user/default/albumid/5?thumbsize=104u.
            /// </summary>
            public Uri GetAddPhotoUri()
            {
                string u = string.Format(FeedAlbumUriBaseString, UserId, AlbumId);
                if (ThumbSize > 0)
                {
                    u += "thumbsize=" + ThumbSize;
                    // Cropping is implicit for sizes below 144. For sizes of 144 and above we need to
                    // specifially indicate wether or not we'd like cropping.
                    if (ThumbCrop)
                    {
                        u += "c";
                    }
                    else
                    {
                        u += "u";
                    }
                }
                return new Uri(u);
            }

            /// <summary>
            /// Example: UserId u, AlbumId 5, MaxResults 0, PrettyPrint false and ThumbSize 104
            /// uncropped yield .../user/u/albumid/5?&amp;prettyprint=false&amp;thumbsize=104u.
            /// </summary>
            public Uri GetFeedUri()
            {
                string u = string.Format(FeedAlbumUriBaseString, UserId, AlbumId);
                // Zero or less leaves max-results out of the query.
                if (MaxResults > 0)
                {
                    u += "&max-results=" + MaxResults;
                }
                u += "&prettyprint=" + PrettyPrint.ToString().ToLowerInvariant();
                if (ThumbSize > 0)
                {
                    u += "&thumbsize=" + ThumbSize;
                    // Cropping is implicit for sizes below 144. For sizes of 144 and above we need to
                    // specifially indicate wether or not we'd like cropping.
                    if (ThumbCrop)
                    {
                        u += "c";
                    }
                    else
                    {
                        u += "u";
                    }
                }
                return new Uri(u);
            }

            /// <summary>
            /// Lists recent photos of the default user rather than one album. MaxResults caps the
            /// count only when positive.
            /// </summary>
            public Uri GetRecentPhotosFeedUri()
            {
                string u = FeedPhotoUriBaseString;
                if (MaxResults > 0)
                {
                    u += "&max-results=" + MaxResults;
                }
                u += "&prettyprint=" + PrettyPrint.ToString().ToLowerInvariant();
                if (ThumbSize > 0)
                {
                    u += "&thumbsize=" + ThumbSize;
                    // Cropping is implicit for sizes below 144. For sizes of 144 and above we need to
                    // specifially indicate wether or not we'd like cropping.
                    if (ThumbCrop)
                    {
                        u += "c";
                    }
                    else
                    {
                        u += "u";
                    }
                }
                return new Uri(u);
            }
        }

        /// <summary>
        /// Every operation takes a new generator, so options set for one call never carry into
        /// another.
        /// </summary>
        private UriGenerator GetNewUriGenerator()
        {
            return new UriGenerator();
        }

        /// <summary>
        /// Receives entries from each successful Refresh, AddPhoto, GetPhoto, GetRecentPhotos and
        /// EditPhoto, while DeletePhoto leaves it as is. It is never cleared here, so a second
        /// Refresh appends the album's entries again.
        /// </summary>
        public ObservableCollection<AtomPhotoEntry> Photos { get; private set; }

        public AlbumListing(LoginSession session)
        {
            this.session = session;
            Photos = new ObservableCollection<AtomPhotoEntry>();
        }

        // -----------------------------------------------------------------------
        #region Refresh

        public event EventHandler<OperationCompletedEventArgs> RefreshCompleted;

        /// <summary>
        /// Requests the album feed with no max-results value and 104-pixel uncropped thumbnails. It
        /// appends each returned entry to Photos before raising RefreshCompleted.
        /// </summary>
        public void Refresh(string userId, string albumId)
        {
            UriGenerator ug = GetNewUriGenerator();
            ug.UserId = userId;
            ug.AlbumId = albumId;
            ug.ThumbSize = DefaultThumbSize;
            ug.ThumbCrop = false;
            

            PicassaServiceConnection service = new PicassaServiceConnection(ug.GetFeedUri(), session);
            service.CallUri(delegate(ServiceConnection.SendResult result)
            {
                // On failure nothing is added and the error goes to the completed event. Every
                // callback below follows the same pattern.
                if (result.Error != null)
                {
                    OnRefreshCompleted(new OperationCompletedEventArgs(result.Error));
                    return;
                }

                foreach (AtomPhotoEntry e in GetPhotos(result.WebResponse.GetResponseStream()))
                {
                    Photos.Add(e);
                }
                OnRefreshCompleted(new OperationCompletedEventArgs(null));
            } );

        }

        #endregion
       
        // -----------------------------------------------------------------------
        #region Add Photo

        public event EventHandler<OperationCompletedEventArgs> AddPhotoCompleted;


        // -----------------------------------------------------------------------
        public void AddPhoto(string albumId, string fileName, Stream photoStream)
        {
            UriGenerator ug = GetNewUriGenerator();
            // 'default' names the signed-in user of the session in the Google Data API path.
            ug.UserId = "default";
            ug.AlbumId = albumId;
            ug.ThumbSize = DefaultThumbSize;
            ug.ThumbCrop = false;

            PicassaServiceConnection service = new PicassaServiceConnection(ug.GetAddPhotoUri(), session);

            // The Slug header gives the server the file name for the new photo.
            service.Headers["Slug"] = fileName;
            // The stream is posted with the JPEG content type. The reply is the created entry,
            // which is parsed and appended.
            service.Send("POST", Constant.WebContentTypes.ImageJpeg, photoStream, delegate(ServiceConnection.SendResult result)
            {
                if (result.Error != null)
                {
                    OnAddPhotoCompleted(new OperationCompletedEventArgs(result.Error));
                    return;
                }
                
                XElement entry = XElement.Load(result.WebResponse.GetResponseStream());
                AtomPhotoEntry photoEntry = new AtomPhotoEntry(entry);
                Photos.Add(photoEntry);
                OnAddPhotoCompleted(new OperationCompletedEventArgs(null));
            } );


        }

        #endregion


        // -----------------------------------------------------------------------
        #region Get Photo

        public event EventHandler<OperationCompletedEventArgs> GetPhotoCompleted;

        /// <summary>
        /// Fetches one entry by id with cropped thumbnails of the given size and only the requested
        /// fields. The appended AtomPhotoEntry therefore lacks any elements the filter left out.
        /// </summary>
        public void GetPhoto(string photoId, int thumbSize, EntryFields requestedFields)
        {
            UriGenerator ug = GetNewUriGenerator();
            ug.EntryFields = requestedFields;
            ug.ThumbSize = thumbSize;
            ug.ThumbCrop = true;

            PicassaServiceConnection service = new PicassaServiceConnection(ug.GetPhotoUri(photoId), session);
            service.CallUri(delegate(ServiceConnection.SendResult result)
            {
                if (result.Error != null)
                {
                    OnGetPhotoCompleted(new OperationCompletedEventArgs(result.Error));
                    return;
                }

                AtomPhotoEntry photoEntry = GetPhoto(result.WebResponse.GetResponseStream());
                Photos.Add(photoEntry);
                OnGetPhotoCompleted(new OperationCompletedEventArgs(null));
            } );
        }

        /// <summary>
        /// Finds the photo by title within an album. Every entry the filtered feed yields is
        /// appended, and GetPhotoCompleted carries no error even when none match.
        /// </summary>
        public void GetPhoto(string albumId, string fileName, int thumbSize, EntryFields requestedFields)
        {
            UriGenerator ug = GetNewUriGenerator();
            ug.EntryFields = requestedFields;
            ug.ThumbSize = thumbSize;
            ug.ThumbCrop = true;

            PicassaServiceConnection service = new PicassaServiceConnection(ug.GetPhotoUriByFileName(albumId, fileName), session);
            service.CallUri(delegate(ServiceConnection.SendResult result)
            {
                if (result.Error != null)
                {
                    OnGetPhotoCompleted(new OperationCompletedEventArgs(result.Error));
                    return;
                }

                foreach (AtomPhotoEntry photoEntry in GetPhotos(result.WebResponse.GetResponseStream()))
                {
                    Photos.Add(photoEntry);
                }
                OnGetPhotoCompleted(new OperationCompletedEventArgs(null));
            } );
        }

        #endregion


        // -----------------------------------------------------------------------
        #region Delete Photo

        public event EventHandler<OperationCompletedEventArgs> DeletePhotoCompleted;

        /// <summary>
        /// Deletes by photo id with no album in the path, and Photos is not updated.
        /// </summary>
        public void DeletePhoto(string photoId)
        {
            UriGenerator ug = GetNewUriGenerator();

            PicassaServiceConnection service = new PicassaServiceConnection(ug.GetDeletePhotoUri(photoId), session);
            // If-Match '*' lets the delete apply to whatever version the server currently holds.
            service.IfMatchHeader = "*";
            // No body is sent; the callback reports only success or the error.
            service.SendDelete(Constant.WebContentTypes.ApplicationAtomXml, null, delegate(ServiceConnection.SendResult result)
            {
                if (result.Error != null)
                {
                    OnDeletePhotoCompleted(new OperationCompletedEventArgs(result.Error));
                    return;
                }

                OnDeletePhotoCompleted(new OperationCompletedEventArgs(null));
            } );
        }

        #endregion

        // -----------------------------------------------------------------------
        #region Recent Photos

        public event EventHandler<OperationCompletedEventArgs> GetRecentPhotosCompleted;

        /// <summary>
        /// recentPhotos becomes max-results, so zero or a negative value drops the limit. Entries
        /// come with 200-pixel uncropped thumbnails.
        /// </summary>
        public void GetRecentPhotos(int recentPhotos)
        {
            UriGenerator ug = GetNewUriGenerator();
            ug.ThumbSize = DefaultRecentThumbSize;
            ug.ThumbCrop = false;
            ug.MaxResults = recentPhotos;

            PicassaServiceConnection service = new PicassaServiceConnection(ug.GetRecentPhotosFeedUri(), session);
            service.CallUri(delegate(ServiceConnection.SendResult result)
            {
                if (result.Error != null)
                {
                    OnGetRecentPhotosCompleted(new OperationCompletedEventArgs(result.Error));
                    return;
                }

                foreach (AtomPhotoEntry e in GetPhotos(result.WebResponse.GetResponseStream()))
                {
                    Photos.Add(e);
                }
                OnGetRecentPhotosCompleted(new OperationCompletedEventArgs(null));
            } );
        }


        #endregion


        // -----------------------------------------------------------------------
        #region Edit Photo

        public event EventHandler<OperationCompletedEventArgs> EditPhotoCompleted;

        /// <summary>
        /// Updates caption and location only. The title is passed as null, so no title element is
        /// sent, and a null caption or pos leaves that element out too. The entry the server
        /// returns is appended to Photos.
        /// </summary>
        public void EditPhoto(string albumId, string photoId, string caption, Point? pos)
        {
            UriGenerator ug = GetNewUriGenerator();
            ug.ThumbSize = DefaultThumbSize;
            ug.ThumbCrop = false;

            PicassaServiceConnection service = new PicassaServiceConnection(ug.GetPhotoUri(albumId, photoId), session);
            // '*' lets the PUT overwrite regardless of the entry's current version.
            service.IfMatchHeader = "*";


            XElement entry = GetPhotoEntry(null, caption, pos);
            // Sent unformatted, so the XML body carries no added whitespace.
            string body = entry.ToString(SaveOptions.DisableFormatting);
            service.Send("PUT", Constant.WebContentTypes.ApplicationAtomXml, body, delegate(ServiceConnection.SendResult result)
            {
                if (result.Error != null)
                {
                    OnEditPhotoCompleted(new OperationCompletedEventArgs(result.Error));
                    return;
                }

                XElement entryElement = XElement.Load(result.WebResponse.GetResponseStream());
                AtomPhotoEntry photoEntry = new AtomPhotoEntry(entryElement);
                Photos.Add(photoEntry);

                OnEditPhotoCompleted(new OperationCompletedEventArgs(null));
            } );
        }


        /// <summary>
        /// Replaces the image bytes by sending the stream as JPEG with PUT to the media URI. The
        /// returned entry is appended, as with the other edit.
        /// </summary>
        public void EditPhoto(string albumId, string photoId, Stream photoStream)
        {
            UriGenerator ug = GetNewUriGenerator();
            ug.UserId = "default";
            ug.ThumbSize = DefaultThumbSize;
            ug.ThumbCrop = false;

            PicassaServiceConnection service = new PicassaServiceConnection(ug.GetMediaPhotoUri(albumId, photoId), session);

            service.IfMatchHeader = "*";
            service.Send("PUT", Constant.WebContentTypes.ImageJpeg, photoStream, delegate(ServiceConnection.SendResult result)
            {
                if (result.Error != null)
                {
                    OnEditPhotoCompleted(new OperationCompletedEventArgs(result.Error));
                    return;
                }
                
                XElement entry = XElement.Load(result.WebResponse.GetResponseStream());
                AtomPhotoEntry photoEntry = new AtomPhotoEntry(entry);
                Photos.Add(photoEntry);
                OnEditPhotoCompleted(new OperationCompletedEventArgs(null));
            } );
        }


        #endregion
        // -----------------------------------------------------------------------

        private XElement GetPhotoEntry(string title, string caption, Point? pos)
        {
            // Minimal Atom entry for a metadata PUT: a photo-kind category, then an optional
            // title, a summary holding the caption, and a georss:where element. Each null argument
            // leaves its element out.
            XElement entry = new XElement(XNames.Atom.entry,
                new XElement(XNames.Atom.category,
                    new XAttribute("scheme", "http://schemas.google.com/g/2005#kind"),
                    new XAttribute("term", "http://schemas.google.com/photos/2007#photo")));

            if (title != null)
                entry.Add(new XElement(XNames.Atom.title) { Value = title });

            if (caption != null)
                entry.Add(new XElement(XNames.Atom.summary) { Value = caption });

            if (pos != null)
            {
                // Values.NullGeoLocaiton produces a where element with an empty gml:pos.
                if (pos == Values.NullGeoLocaiton)
                {
                    entry.Add(new XElement(XNames.Georss.where, new XElement(XNames.Gml.Point, new XElement(XNames.Gml.pos))));
                }
                else
                {
                    // gml:pos lists latitude first, so Y is written before X. The invariant
                    // culture keeps '.' as the decimal point, so X 13.4 and Y 52.5 give '52.5
                    // 13.4'.
                    entry.Add(new XElement(XNames.Georss.where, new XElement(XNames.Gml.Point, new XElement(XNames.Gml.pos,
                        string.Format(CultureInfo.InvariantCulture, "{0} {1}", pos.Value.Y, pos.Value.X)))));
                }
            }

            return entry;
        }

        private IEnumerable<AtomPhotoEntry> GetPhotos(Stream feedStream)
        {
            // Loads the whole reply as a document and lets AtomAlbumFeed read its root. Used for
            // the album, recent and by-name feeds.
            XDocument feedDocument = XDocument.Load(feedStream);
            AtomAlbumFeed album = new AtomAlbumFeed(feedDocument.Root);
            return album.Entries;
        }

        private AtomPhotoEntry GetPhoto(Stream entryStream)
        {
            // Parses a single-entry reply; only the by-id GetPhoto uses it.
            XElement entry = XElement.Load(entryStream);
            return new AtomPhotoEntry(entry);
        }


        private void OnRefreshCompleted(OperationCompletedEventArgs args)
        {
            // The event is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null handler. The other On... methods do the same.
            EventHandler<OperationCompletedEventArgs> handler = RefreshCompleted;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private void OnAddPhotoCompleted(OperationCompletedEventArgs args)
        {
            EventHandler<OperationCompletedEventArgs> handler = AddPhotoCompleted;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private void OnDeletePhotoCompleted(OperationCompletedEventArgs args)
        {
            EventHandler<OperationCompletedEventArgs> handler = DeletePhotoCompleted;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private void OnGetRecentPhotosCompleted(OperationCompletedEventArgs args)
        {
            EventHandler<OperationCompletedEventArgs> handler = GetRecentPhotosCompleted;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private void OnGetPhotoCompleted(OperationCompletedEventArgs args)
        {
            // Shared by both GetPhoto overloads; the arguments built here hold only an error or
            // null.
            EventHandler<OperationCompletedEventArgs> handler = GetPhotoCompleted;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        private void OnEditPhotoCompleted(OperationCompletedEventArgs args)
        {
            // Raised by both EditPhoto overloads alike, so handlers cannot tell from these
            // arguments which edit completed.
            EventHandler<OperationCompletedEventArgs> handler = EditPhotoCompleted;
            if (handler != null)
            {
                handler(this, args);
            }
        }
    }
}
