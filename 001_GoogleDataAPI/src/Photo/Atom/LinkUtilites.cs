/*
 * Returns the href of the first link child whose rel equals the given value exactly,
 * case-sensitively. Returns null if nothing matches or if that first match has no href.
 */
using System.Linq;
using System.Xml.Linq;

namespace Google.DataAPI.Photo.Atom
{
    internal static class LinkUtilites
    {
        public static string GetLink(XElement entry, string rel)
        {
            var href = entry
                .Elements(XNames.Atom.link)
                .Where(e => e.Attribute("rel") != null && e.Attribute("rel").Value == rel)
                .Select(e => e.Attribute("href"))
                .FirstOrDefault();
            if (href == null)
            {
                return null;
            }

            return href.Value;
        }
    }
}
