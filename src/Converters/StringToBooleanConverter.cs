/*
 * Two WPF converters turn a string into whether it has visible content, one direct and one
 * inverted. Converting back gives either a non-blank placeholder or an empty string, so the result
 * reads back as the same boolean.
 */
using System;
using System.Windows.Data;

namespace DorroVan.Converters
{
    public class StringToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // A null value casts cleanly and counts as blank, giving false. A non-string value
                // throws, is caught, and also gives false.
                return !string.IsNullOrWhiteSpace((string)value);
            }
            catch { }

            return false;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // "?" is non-blank, so passing it back through Convert gives true again.
                return (bool)value ? "?" : string.Empty;
            }
            catch { }

            return false;
        }
    }

    public class ReverseStringToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                return string.IsNullOrWhiteSpace((string)value);
            }
            catch { }

            return false;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                return (bool)value ? string.Empty : "?";
            }
            catch { }

            return false;
        }
    }
}
