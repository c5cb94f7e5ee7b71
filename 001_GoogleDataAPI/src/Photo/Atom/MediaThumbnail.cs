using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Google.DataAPI.Photo.Atom
{
    /// <summary>
    /// Provides access to the properties of a media:thumbnail element in an
    /// application level atom feed from Picassa.
    /// </summary>
    public class MediaThumbnail
    {
        /// <summary>
        /// Values are read from the element on each access, so later changes to the XML show
        /// through.
        /// </summary>
        private XElement thumbnail;

        /// <summary>
        /// The thumbnail URL.
        /// </summary>
        public string Url
        {
            // Returns an empty string rather than null when the url attribute is absent.
            get { return thumbnail.Attribute("url").GetValueOrDefault(string.Empty); }
        }

        /// <summary>
        /// The thumbnail width.
        /// </summary>
        public int Width
        {
            // A missing width attribute parses as 0, but a present non-numeric value makes
            // int.Parse throw on every read.
            get { return int.Parse(thumbnail.Attribute("width").GetValueOrDefault("0")); }
        }

        /// <summary>
        /// The thumbnail height.
        /// </summary>
        public int Height
        {
            // Same rule as Width: absent gives 0, malformed text throws.
            get { return int.Parse(thumbnail.Attribute("height").GetValueOrDefault("0")); }
        }

        /// <summary>
        /// Initializes an instance of the MediaThumbnail.
        /// </summary>
        /// <param name="thumbnail">The media:thumbnail element from the XML which will be used as the source 
        /// of all information.</param>
        public MediaThumbnail(XElement thumbnail)
        {
            this.thumbnail = thumbnail;
        }
    }
}
