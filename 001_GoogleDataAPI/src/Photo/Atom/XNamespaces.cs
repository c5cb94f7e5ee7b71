/*
 * Namespace URIs for Atom, Google Photo, Media RSS, GeoRSS and GML. They must equal the feed's
 * xmlns values exactly, or lookups find nothing.
 */
#region Using directives

using System.Xml.Linq;

#endregion

namespace Google.DataAPI.Photo.Atom {
    internal static class XNamespaces {
        public static XNamespace Atom = "http://www.w3.org/2005/Atom";
        public static XNamespace GooglePhoto = "http://schemas.google.com/photos/2007";
        public static XNamespace Media = "http://search.yahoo.com/mrss/";
        public static XNamespace Georss = "http://www.georss.org/georss";
        public static XNamespace Gml = "http://www.opengis.net/gml";
    }
}
