/*
 * Reads attributes of a media content element and gives defaults when they are missing: an empty
 * Url, the Image medium, and zero width, height and file size.
 */
using System;
using System.Xml.Linq;

namespace Google.DataAPI.Photo.Atom
{
    public class MediaContent
    {
        private XElement content;

        public string Url
        {
            get
            {
                return content.Attribute("url").GetValueOrDefault(string.Empty);
            }
        }

        public ContentMedium Medium
        {
            get
            {
                var attribute = content.Attribute("medium");
                if (attribute == null || string.IsNullOrEmpty(attribute.Value))
                {
                    return ContentMedium.Image;
                }

                // Any non-empty value is matched to a ContentMedium name ignoring case.
                return (ContentMedium)Enum.Parse(typeof(ContentMedium), attribute.Value, true);
            }
        }

        public int Width
        {
            get
            {
                // A missing attribute reads as "0". A present non-numeric value makes int.Parse
                // throw FormatException, and the same holds for Height and FileSize.
                return int.Parse(content.Attribute("width").GetValueOrDefault("0"));
            }
        }

        public int Height
        {
            get
            {
                return int.Parse(content.Attribute("height").GetValueOrDefault("0"));
            }
        }

        public long FileSize
        {
            get
            {
                return long.Parse(content.Attribute("filesize").GetValueOrDefault("0"));
            }
        }

        public MediaContent(XElement content)
        {
            this.content = content;
        }
    }
}
