/*
 * Read-only view over one Atom comment entry. Each property looks up its child element on every
 * read, so changes to the wrapped XElement show through. The text properties pass String.Empty as
 * the default to GetValueOrDefault.
 */
using System;
using System.Xml.Linq;
using System.Xml;

namespace Google.DataAPI.Photo.Atom
{
    public class AtomCommentEntry
    {
        private XElement entry;

        public string Id
        {
            get
            {
                return entry.Element(XNames.GooglePhoto.id).GetValueOrDefault(String.Empty);
            }
        }

        public string PhotoId
        {
            get
            {
                return entry.Element(XNames.GooglePhoto.photoid).GetValueOrDefault(String.Empty);
            }
        }

        public string AuthorTitle
        {
            get
            {
                return entry.Element(XNames.Atom.title).GetValueOrDefault(String.Empty);
            }
        }

        public string Content
        {
            get
            {
                return entry.Element(XNames.Atom.content).GetValueOrDefault(String.Empty);
            }
        }

        /// <summary>
        /// A missing or empty published element gives DateTime.MinValue. Otherwise the text is
        /// parsed as an XML date and converted to UTC.
        /// </summary>
        public DateTime Published
        {
            get
            {
                XElement publishedElement = entry.Element(XNames.Atom.published);
                if (publishedElement == null || String.IsNullOrEmpty(publishedElement.Value))
                {
                    return DateTime.MinValue;
                }
                return XmlConvert.ToDateTime(publishedElement.Value, XmlDateTimeSerializationMode.Utc);
            }
        }

        /// <summary>
        /// Stores a reference to the element, which every property reads later.
        /// </summary>
        public AtomCommentEntry(XElement entry)
        {
            this.entry = entry;
        }
    }
}
