/*
 * Turns an upload count into display text for one-way binding, using the singular format string
 * only for exactly one and the plural one for every other number, zero included.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace PicasaPhone.Converters
{
    public class UploadCountToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value converts to 0 here and so gets the plural text.
            int uploadCount = System.Convert.ToInt32(value);

            if (uploadCount == 1)
            {
                return string.Format(CultureInfo.CurrentUICulture, StringResources.UploadCountText, uploadCount);
            }
            else
            {
                return string.Format(CultureInfo.CurrentUICulture, StringResources.UploadCountPluralText, uploadCount);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only conversion to text is supported, so a two-way binding fails here.
            throw new NotSupportedException();
        }
    }
}
