using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Google.DataAPI.Photo.Atom
{
    /// <summary>
    /// Handles conversion from Atom feed in XML to an object model.
    /// Currently only converts needed items from Atom, later can be
    /// enhanced to fully represent Atom elements.
    /// </summary>
    internal class AtomCatalogFeed
    {
        // Only support what's needed.
        private XElement feed;

        public string User
        {
            // Empty string when the user element is missing.
            get { return feed.Element(XNames.GooglePhoto.user).GetValueOrDefault(string.Empty); }
        }

        public string Nickname
        {
            get { return feed.Element(XNames.GooglePhoto.nickname).GetValueOrDefault(string.Empty); }
        }

        public ulong Quotalimit
        {
            // Quota values use ulong since byte counts can exceed the int range; absent gives 0,
            // malformed text throws.
            get { return ulong.Parse(feed.Element(XNames.GooglePhoto.quotalimit).
                GetValueOrDefault("0")); }
        }

        public ulong Quotacurrent
        {
            get { return ulong.Parse(feed.Element(XNames.GooglePhoto.quotacurrent).
                GetValueOrDefault("0")); }
        }

        /// <summary>
        /// Unsigned parse: a negative value in the feed throws instead of wrapping.
        /// </summary>
        public uint MaxPhotosPerAlbum
        {
            get { return uint.Parse(feed.Element(XNames.GooglePhoto.maxPhotosPerAlbum).
                GetValueOrDefault("0")); }
        }

        public IEnumerable<AtomAlbumEntry> Entries
        {
            get
            {
                // Deferred query: new AtomAlbumEntry objects are created on each enumeration of
                // Entries.
                return from element in feed.Elements(XNames.Atom.entry)
                       select new AtomAlbumEntry(element);
            }
        }

        public AtomCatalogFeed(XElement feed)
        {
            this.feed = feed;
        }
    }
}
