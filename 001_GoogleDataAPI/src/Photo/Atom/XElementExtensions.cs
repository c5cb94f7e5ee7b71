using System.Xml.Linq;

namespace Google.DataAPI.Photo.Atom
{
    internal static class XElementExtensions
    {
        /// <summary>
        /// Lets a missing element or attribute read as a default, since XAttribute converts to
        /// XElement implicitly.
        /// </summary>
        internal static string GetValueOrDefault(this XElement element, string defaultValue)
        {
            if (element == null)
            {
                return defaultValue;
            }
            
            return element.Value;
        }
    }
}
