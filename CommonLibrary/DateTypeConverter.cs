namespace CommonLibrary
{
    using System;
    using System.ComponentModel;
    using System.Globalization;

    /// <summary>
    /// Shows a date as text: its short date and short time in the given culture.
    /// </summary>
    public class DateTypeConverter : TypeConverter
    {
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (value is DateTime && destinationType == typeof(string))
            {
                return ((DateTime)value).ToString("g", culture);
            }

            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
