/*
 * Picks a header brush for a contact group: the theme's chrome brush when the group is empty, its
 * accent brush otherwise, and null for any value that is not a ContactViewModelGroup. Converting
 * back is not supported.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using PicasaPhone.ViewModels;

namespace PicasaPhone.Converters
{
    /// <summary>
    /// Selects a brush from an groupheader
    /// </summary>
    public class GroupToBrushValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ContactViewModelGroup group = value as ContactViewModelGroup;
            // Stays null when the bound value is not a group, so the binding gets a null brush.
            object brush = null;
            if (group != null)
            {
                if (group.Count == 0)
                {
                    brush = (SolidColorBrush)Application.Current.Resources["PhoneChromeBrush"];
                }
                else
                {
                    brush = (SolidColorBrush)Application.Current.Resources["PhoneAccentBrush"];
                }
            }
            return brush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
