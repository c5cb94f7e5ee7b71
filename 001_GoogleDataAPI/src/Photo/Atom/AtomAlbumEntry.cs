/*
 * Read-only view over one Atom album entry element. Each property looks up a child by its
 * namespaced name on every access and turns the text into a string, number, date, enum or media
 * wrapper, using a fallback when the element is absent. Nothing is cached, so edits to the
 * underlying XElement show up on the next read.
 */
namespace Google.DataAPI.Photo.Atom {
    using System;
    using System.Xml;
    using System.Xml.Linq;

    public class AtomAlbumEntry {
        private XElement entry;

        public AtomAlbumEntry(XElement entry) {
            this.entry = entry;
        }

        public string Id {
            get {
                return entry.Element(XNames.GooglePhoto.id).GetValueOrDefault(String.Empty);
            }
        }

        /// <summary>
        /// A missing or empty updated element yields DateTime.MinValue. RoundtripKind keeps the
        /// kind that the text states, so a trailing Z gives a UTC value.
        /// </summary>
        public DateTime Updated {
            get {
                XElement updated = entry.Element(XNames.Atom.updated);
                if (updated == null || String.IsNullOrEmpty(updated.Value)) return DateTime.MinValue;
                return XmlConvert.ToDateTime(updated.Value, XmlDateTimeSerializationMode.RoundtripKind);
            }
        }

        public string Location {
            get {
                return entry.Element(XNames.GooglePhoto.location).GetValueOrDefault(String.Empty);
            }
        }

        /// <summary>
        /// An absent or empty access element means Private. Otherwise the text is matched to an
        /// AccessType name ignoring case, and Enum.Parse throws on text that matches none.
        /// </summary>
        public AccessType Access {
            get {
                XElement access = entry.Element(XNames.GooglePhoto.access);
                if (access == null || String.IsNullOrEmpty(access.Value)) return AccessType.Private;
                return (AccessType)Enum.Parse(typeof(AccessType), access.Value, true);
            }
        }

        /// <summary>
        /// gphoto:timestamp holds milliseconds since the Unix epoch; for example, 1000 becomes
        /// 1970-01-01 00:00:01 UTC.
        /// </summary>
        public DateTime Timestamp {
            get {
                XElement timestamp = entry.Element(XNames.GooglePhoto.timestamp);
                if (timestamp == null || String.IsNullOrEmpty(timestamp.Value)) return DateTime.MinValue;
                long milliseconds = long.Parse(timestamp.Value);
                return TimeUtilities.FromEpochBased(milliseconds);
            }
        }


        /// <summary>
        /// The fallback "0" is passed to GetValueOrDefault and then parsed, while non-numeric or
        /// negative text makes UInt32.Parse throw.
        /// </summary>
        public UInt32 NumPhotos {
            get {
                return UInt32.Parse(entry.Element(XNames.GooglePhoto.numphotos).GetValueOrDefault("0"));
            }
        }

        public UInt32 NumPhotosRemaining {
            get {
                return UInt32.Parse(entry.Element(XNames.GooglePhoto.numphotosremaining).GetValueOrDefault("0"));
            }
        }

        public UInt32 BytesUsed {
            get {
                return UInt32.Parse(entry.Element(XNames.GooglePhoto.bytesUsed).GetValueOrDefault("0"));
            }
        }

        public string User {
            get {
                return entry.Element(XNames.GooglePhoto.user).GetValueOrDefault(String.Empty);
            }
        }

        public string Nickname {
            get {
                return entry.Element(XNames.GooglePhoto.nickname).GetValueOrDefault(String.Empty);
            }
        }

        /// <summary>
        /// An empty media:group is built when none exists, so callers receive an AtomMedia instead
        /// of null.
        /// </summary>
        public AtomMedia Media {
            get {
                XElement element = entry.Element(XNames.Media.group);
                if (element == null) element = new XElement(XNames.Media.group);
                return new AtomMedia(element);
            }
        }


        public string AlternateUrl {
            get {
                return LinkUtilites.GetLink(entry, "alternate");
            }
        }
    }
}
