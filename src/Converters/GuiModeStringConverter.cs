using System;
using System.Globalization;
using System.Windows.Data;

namespace DorroVan.Converters
{
    /// <summary>
    /// Gui mode -> the mode's name as the user sees it
    /// </summary>
    public class GuiModeStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null or non-mode value shows as undefined instead of throwing.
            try
            {
                switch ((MainWindow.eGuiMode)value)
                {
                    case MainWindow.eGuiMode.DISABLED_MODE:
                        return "Disabled mode";
                    case MainWindow.eGuiMode.PASSIVE_MODE:
                        return "Passive mode";
                    case MainWindow.eGuiMode.ACTIVE_MODE:
                        return "Active mode";
                    case MainWindow.eGuiMode.FULL_MODE:
                        return "Full mode";
                }
            }
            catch { }
            return "Undefined mode";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotSupportedException();
        }
    }
}
