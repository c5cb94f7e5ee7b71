/*
 * Adds a null-tolerant read of XAttribute values that returns the supplied default when the
 * attribute is absent.
 */
using System.Xml.Linq;
using System.Xml.Schema;

namespace Google.DataAPI.Photo.Atom {
    internal static class XAttributeExtensions {
        internal static string GetValueOrDefault(this XAttribute attribute, string defaultValue) {
            if (attribute == null) return defaultValue;
            return attribute.Value;
        }
    }
}
