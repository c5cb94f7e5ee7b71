/*
 * Maps an access-type value to localized display text for data binding; converting back is not
 * supported.
 */
using System;
using System.Windows.Data;
using Google.DataAPI.Photo.Atom;

namespace PicasaPhone.Converters
{
    public class AccessTypeToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var enumValue = value.ToString();
            // The key is "AccessType_" plus the value's text; if no resource matches, the raw text
            // is returned instead.
            var text = StringResources.ResourceManager.GetString("AccessType_" + enumValue, culture);
            return text == null ? enumValue : text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
