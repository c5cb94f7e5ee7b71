/*
 * Turns an upload state value into a localized message. It builds a resource key from the state's
 * name, and falls back to the raw name when no resource exists. Conversion is one-way only.
 */
using System;
using System.Text;
using System.Windows.Data;
using System.Globalization;

namespace PicasaPhone.Converters
{
    public class UploadStateToStringConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string state = value.ToString();
            // For example, "Uploading" becomes the key "UploadState_Uploading", while
            // "PendingCheckExist" alone uses the prefix "UpdateState_" and becomes
            // "UpdateState_PendingCheckExist".
            string key = (state == "PendingCheckExist" ? "UpdateState_" : "UploadState_") + state;
            string message = StringResources.ResourceManager.GetString(key, culture);
            if (message == null)
            {
                // A missing resource shows the enum name itself instead of a blank label.
                return state;
            }
            else
            {
                return message;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
