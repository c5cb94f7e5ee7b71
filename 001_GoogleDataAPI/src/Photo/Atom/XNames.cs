/*
 * Precomputed qualified XML names for elements read from the photo feeds, grouped by namespace.
 * Each name pairs a namespace from XNamespaces with a local name, so Element lookups match only
 * that exact namespace and case.
 */
#region Using directives

using System.Xml.Linq;

#endregion

namespace Google.DataAPI.Photo.Atom {

    internal static class XNames {
        internal static class Atom {
            /// <summary>
            /// Atom names. title here differs from Media.title, so an entry's atom:title and
            /// media:title are never confused.
            /// </summary>
            internal static XName entry = XNamespaces.Atom + "entry";
            internal static XName title = XNamespaces.Atom + "title";

            internal static XName summary = XNamespaces.Atom + "summary";
            internal static XName content = XNamespaces.Atom + "content";

            internal static XName published = XNamespaces.Atom + "published";
            internal static XName updated = XNamespaces.Atom + "updated";

            internal static XName link = XNamespaces.Atom + "link";

            internal static XName category = XNamespaces.Atom + "category";
        }

        /// <summary>
        /// Local names are case-sensitive and must match the feed exactly. The field albumId
        /// resolves to "albumid", while bytesUsed, imageVersion and commentCount keep their mixed
        /// case.
        /// </summary>
        internal static class GooglePhoto {
            internal static XName user = XNamespaces.GooglePhoto + "user";
            internal static XName nickname = XNamespaces.GooglePhoto + "nickname";
            /// <summary>
            /// gphoto:thumbnail is distinct from Media.thumbnail; contact entries read this one as
            /// plain text.
            /// </summary>
            internal static XName thumbnail = XNamespaces.GooglePhoto + "thumbnail";

            internal static XName quotalimit = XNamespaces.GooglePhoto + "quotalimit";
            internal static XName quotacurrent = XNamespaces.GooglePhoto + "quotacurrent";
            internal static XName maxPhotosPerAlbum = XNamespaces.GooglePhoto + "maxPhotosPerAlbum";

            /// <summary>
            /// AtomAlbumEntry.Id and AtomPhotoEntry.Id both read this same gphoto:id name.
            /// </summary>
            internal static XName id = XNamespaces.GooglePhoto + "id";
            internal static XName photoid = XNamespaces.GooglePhoto + "photoid";
            internal static XName albumId = XNamespaces.GooglePhoto + "albumid";

            internal static XName location = XNamespaces.GooglePhoto + "location";
            internal static XName access = XNamespaces.GooglePhoto + "access";

            /// <summary>
            /// The text is in epoch milliseconds and is parsed by TimeUtilities.FromEpochBased.
            /// </summary>
            internal static XName timestamp = XNamespaces.GooglePhoto + "timestamp";

            internal static XName numphotos = XNamespaces.GooglePhoto + "numphotos";
            internal static XName numphotosremaining = XNamespaces.GooglePhoto + "numphotosremaining";
            internal static XName bytesUsed = XNamespaces.GooglePhoto + "bytesUsed";

            internal static XName width = XNamespaces.GooglePhoto + "width";
            internal static XName height = XNamespaces.GooglePhoto + "height";
            internal static XName size = XNamespaces.GooglePhoto + "size";
            internal static XName imageVersion = XNamespaces.GooglePhoto + "imageVersion";

            internal static XName commentingEnabled = XNamespaces.GooglePhoto + "commentingEnabled";
            internal static XName commentCount = XNamespaces.GooglePhoto + "commentCount";
        }

        /// <summary>
        /// Media RSS names; group is the container that the entry wrappers pass to AtomMedia.
        /// </summary>
        internal static class Media {
            internal static XName group = XNamespaces.Media + "group";
            internal static XName content = XNamespaces.Media + "content";
            internal static XName credit = XNamespaces.Media + "credit";
            internal static XName description = XNamespaces.Media + "description";
            internal static XName keywords = XNamespaces.Media + "keywords";
            internal static XName thumbnail = XNamespaces.Media + "thumbnail";
            internal static XName title = XNamespaces.Media + "title";
        }

        /// <summary>
        /// georss:where holds the gml:Point, whose gml:pos carries the "latitude longitude" text
        /// read by AtomPhotoEntry.GeoLocation.
        /// </summary>
        internal static class Georss {
            internal static XName where = XNamespaces.Georss + "where";
        }

        internal static class Gml {
            /// <summary>
            /// Capitalised to match the GML element name exactly.
            /// </summary>
            internal static XName Point = XNamespaces.Gml + "Point";
            internal static XName pos = XNamespaces.Gml + "pos";
        }

    }
}
