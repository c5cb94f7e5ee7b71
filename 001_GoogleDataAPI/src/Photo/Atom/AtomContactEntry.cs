/*
 * Read-only wrapper over one contact entry element, giving its Atom title and its gphoto nickname
 * and thumbnail as text read on each access.
 */
namespace Google.DataAPI.Photo.Atom {
    using System;
    using System.Xml.Linq;

    public class AtomContactEntry {
        private XElement entry;

        public AtomContactEntry(XElement entry) {
            this.entry = entry;
        }

        public string Title {
            get {
                return entry.Element(XNames.Atom.title).GetValueOrDefault(String.Empty);
            }
        }
        
        public string Nickname {
            get {
                return entry.Element(XNames.GooglePhoto.nickname).GetValueOrDefault(String.Empty);
            }
        }

        /// <summary>
        /// Returned as text, not a Uri, so the caller decides how to load it.
        /// </summary>
        public string Thumbnail {
            get {
                return entry.Element(XNames.GooglePhoto.thumbnail).GetValueOrDefault(String.Empty);
            }
        }
    }
}
