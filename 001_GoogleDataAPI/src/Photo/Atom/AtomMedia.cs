/*
 * Reads fields from a media group element without changing it. The text properties return the
 * empty string when their child element is missing. In that case Content and Thumbnail wrap a new
 * detached element instead, so callers get wrappers that report defaults rather than null.
 */
using System.Xml.Linq;

namespace Google.DataAPI.Photo.Atom
{
    public class AtomMedia
    {
        private XElement group;

        public MediaContent Content
        {
            get
            {
                var contentElement = group.Element(XNames.Media.content);
                if (contentElement == null)
                {
                    // The new element is never attached to group. It only lets MediaContent return
                    // its default values.
                    contentElement = new XElement(XNames.Media.content);
                }

                return new MediaContent(contentElement);
            }
        }

        public string Credit
        {
            get
            {
                return group.Element(XNames.Media.credit).GetValueOrDefault(string.Empty);
            }
        }

        public string Keywords
        {
            get
            {
                return group.Element(XNames.Media.keywords).GetValueOrDefault(string.Empty);
            }
        }

        public string Description
        {
            get
            {
                return group.Element(XNames.Media.description).GetValueOrDefault(string.Empty);
            }
        }

        public string Title
        {
            get
            {
                return group.Element(XNames.Media.title).GetValueOrDefault(string.Empty);
            }
        }

        public MediaThumbnail Thumbnail
        {
            get
            {
                var thumbnailElement = group.Element(XNames.Media.thumbnail);
                if (thumbnailElement == null)
                {
                    // Detached like the content element above, so MediaThumbnail reads its
                    // defaults from an empty element.
                    thumbnailElement = new XElement(XNames.Media.thumbnail);
                }

                return new MediaThumbnail(thumbnailElement);
            }
        }

        public AtomMedia(XElement group)
        {
            this.group = group;
        }
    }
}
