/*
 * Read-only view over one photo entry element. Properties parse gphoto fields into sizes, counts,
 * flags and dates, wrap the media group, and extract a point from the GeoRSS/GML location. Values
 * are recomputed from the XElement on each read.
 */
namespace Google.DataAPI.Photo.Atom {
    using System;
    using System.Globalization;
    using System.Xml;
    using System.Xml.Linq;
    using System.Windows;

    public class AtomPhotoEntry {
        private XElement entry;

        public AtomPhotoEntry(XElement entry) {
            this.entry = entry;
        }

        public string Id {
            get {
                return entry.Element(XNames.GooglePhoto.id).GetValueOrDefault(String.Empty);
            }
        }

        public string AlbumId {
            get {
                return entry.Element(XNames.GooglePhoto.albumId).GetValueOrDefault(String.Empty);
            }
        }

        /// <summary>
        /// Unsigned 64-bit parse of the text; a missing width goes through the "0" fallback, while
        /// non-numeric text throws.
        /// </summary>
        public UInt64 Width {
            get {
                return UInt64.Parse(entry.Element(XNames.GooglePhoto.width).GetValueOrDefault("0"));
            }
        }

        public UInt64 Height {
            get {
                return UInt64.Parse(entry.Element(XNames.GooglePhoto.height).GetValueOrDefault("0"));
            }
        }

        public UInt64 Size {
            get {
                return UInt64.Parse(entry.Element(XNames.GooglePhoto.size).GetValueOrDefault("0"));
            }
        }

        public int ImageVersion {
            get {
                return int.Parse(entry.Element(XNames.GooglePhoto.imageVersion).GetValueOrDefault("0"));
            }
        }

        /// <summary>
        /// A missing element counts as enabled. Only text equal to "true", ignoring case, gives
        /// true, so "false", "1" or an empty value give false.
        /// </summary>
        public bool CommentingEnabled {
            get {
                return String.Equals("true", entry.Element(XNames.GooglePhoto.commentingEnabled).GetValueOrDefault("true"), StringComparison.OrdinalIgnoreCase);
            }
        }

        public UInt32 CommentCount {
            get {
                return UInt32.Parse(entry.Element(XNames.GooglePhoto.commentCount).GetValueOrDefault("0"));
            }
        }

        public DateTime Updated {
            get {
                XElement updated = entry.Element(XNames.Atom.updated);
                if (updated == null || String.IsNullOrEmpty(updated.Value)) return DateTime.MinValue;
                return XmlConvert.ToDateTime(updated.Value, XmlDateTimeSerializationMode.RoundtripKind);
            }
        }

        /// <summary>
        /// Same epoch-millisecond conversion as album entries; for example, 1500000000000 maps to a
        /// UTC DateTime 1.5e12 ms after 1970-01-01.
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
        /// Substitutes an empty media:group so that Media does not return null.
        /// </summary>
        public AtomMedia Media {
            get {
                XElement element = entry.Element(XNames.Media.group);
                if (element == null) element = new XElement(XNames.Media.group);
                return new AtomMedia(element);
            }
        }

        /// <summary>
        /// Walks georss:where, gml:Point and gml:pos in turn, returning null if any of them is
        /// absent. The pos text must split into exactly two parts on single spaces, latitude first;
        /// a double space or an extra value changes the count and so gives null.
        /// </summary>
        public Point? GeoLocation {
            get {
                XElement where = entry.Element(XNames.Georss.where);
                if (where != null) {
                    XElement point = where.Element(XNames.Gml.Point);
                    if (point != null) {
                        XElement pos = point.Element(XNames.Gml.pos);
                        if (pos != null) {
                            string[] cords = pos.Value.Split(' ');
                            double latitude, longatude;

                            // The feed always writes a decimal point, so the invariant culture
                            // reads it whatever the phone's language.
                            if (cords.Length == 2 &&
                                double.TryParse(cords[0], CultureInfo.InvariantCulture, out latitude) &&
                                double.TryParse(cords[1], CultureInfo.InvariantCulture, out longatude)) {

                                // Point takes X then Y, so longitude becomes X and latitude
                                // becomes Y; "47.5 -122.25" yields Point(-122.25, 47.5).
                                return new Point(longatude, latitude);
                            }
                        }
                    }
                }
                return null;
            }
        }

    }
}
