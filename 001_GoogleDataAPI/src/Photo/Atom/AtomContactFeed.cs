/*
 * Wraps an Atom feed element and exposes each entry child as an AtomContactEntry, creating new
 * wrappers on every enumeration.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Google.DataAPI.Photo.Atom
{
    public class AtomContactFeed 
    {
        private XElement feed;

        public IEnumerable<AtomContactEntry> Entries
        {
            get
            {
                return feed.Elements(XNames.Atom.entry).Select(element => new AtomContactEntry(element));
            }
        }

        public AtomContactFeed(XElement feed)
        {
            this.feed = feed;
        }
    }
}
