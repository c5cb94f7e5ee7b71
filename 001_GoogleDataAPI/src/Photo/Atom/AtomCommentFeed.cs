/*
 * Wraps an Atom feed element and exposes each entry child as an AtomCommentEntry, creating new
 * wrappers on every enumeration.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Google.DataAPI.Photo.Atom
{
    public class AtomCommentFeed 
    {
        private XElement feed;

        public IEnumerable<AtomCommentEntry> Entries
        {
            get
            {
                return feed.Elements(XNames.Atom.entry).Select(element => new AtomCommentEntry(element));
            }
        }

        public AtomCommentFeed(XElement feed)
        {
            this.feed = feed;
        }
    }
}
