using System.Xml.Linq;

namespace Google.DataAPI.Photo.Atom
{
    internal static class XElementExtensions
    {
        /// <summary>
        /// Lets a missing element read as a default; attributes have their own overload in
        /// XAttributeExtensions.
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
