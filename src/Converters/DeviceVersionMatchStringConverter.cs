/*
 * Picks one of three configurable strings from a nullable boolean binding value: true gives
 * MatchDataTemplate, false gives NotMatchDataTemplate, and null gives DefaultMatchDataTemplate.
 */
using System;
using System.Windows.Data;

namespace DorroVan.Converters
{
    public class DeviceVersionMatchStringConverter : IValueConverter
    {
        public string DefaultMatchDataTemplate { get; set; }
        public string MatchDataTemplate { get; set; }
        public string NotMatchDataTemplate { get; set; }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value casts to an empty bool? and falls through to the default string, while
            // a non-null value of any type other than bool makes this cast throw.
            bool? match = (bool?)value;
            if (match.HasValue)
            {
                if (!match.Value)
                {
                    return NotMatchDataTemplate;
                }

                return MatchDataTemplate;
            }

            return DefaultMatchDataTemplate;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
