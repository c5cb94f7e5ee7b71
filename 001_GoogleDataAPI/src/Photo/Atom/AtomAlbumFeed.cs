/*
 * Wraps an album feed root element. It exposes owner fields and photo counts read on demand, and
 * presents the feed's entry elements as photo entry wrappers.
 */
namespace Google.DataAPI.Photo.Atom {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    internal class AtomAlbumFeed {
        private XElement feed;

        public AtomAlbumFeed(XElement feed) {
            this.feed = feed;
        }

        #region Feed attributes

        public string User {
            get {
                return feed.Element(XNames.GooglePhoto.user).GetValueOrDefault(String.Empty);
            }
        }

        public string Nickname {
            get {
                return feed.Element(XNames.GooglePhoto.nickname).GetValueOrDefault(String.Empty);
            }
        }

        public UInt32 NumPhotos {
            get {
                return UInt32.Parse(feed.Element(XNames.GooglePhoto.numphotos).GetValueOrDefault("0"));
            }
        }

        public UInt32 NumPhotosRemaining {
            get {
                return UInt32.Parse(feed.Element(XNames.GooglePhoto.numphotosremaining).GetValueOrDefault("0"));
            }
        }

        /// <summary>
        /// Deferred query: each enumeration walks the feed's direct atom:entry children again and
        /// creates fresh AtomPhotoEntry objects, so wrappers from separate passes are different
        /// instances.
        /// </summary>
        public IEnumerable<AtomPhotoEntry> Entries {
            get {
                return from entry in feed.Elements(XNames.Atom.entry)
                       select new AtomPhotoEntry(entry);
            }
        }
        #endregion
    }
}
