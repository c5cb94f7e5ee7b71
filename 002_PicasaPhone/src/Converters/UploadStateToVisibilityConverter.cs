/*
 * Shows a binding target only when its upload state falls within the flags named by the converter
 * parameter; anything that is not an upload state collapses it.
 */
using System;
using System.Windows;
using System.Windows.Data;
using PicasaPhone.Data;

namespace PicasaPhone.Converters
{
    public class UploadStateToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || !(value is PhotoUploadState))
                return Visibility.Collapsed;

            var uploadState = (PhotoUploadState)value;
            var filter = (PhotoUploadState)Enum.Parse(typeof(PhotoUploadState), parameter.ToString(), true);
            // Visible when every bit of the state is also in the filter; the parameter may list
            // several names, comma-separated, and must not be null.
            return ((uploadState & filter) == uploadState) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
