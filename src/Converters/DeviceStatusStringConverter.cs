/*
 * Turns a device status value into display text for WPF one-way bindings, with the text for each
 * status set through the properties, usually in XAML. Convert compares the status with ALIVE,
 * DEAD, WORKING and ERROR in turn, and any other status gets DefaultStatusString.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DorroVan.Converters
{
    /// <summary>
    /// Device status -> status string
    /// </summary>
    public class DeviceStatusStringConverter : IValueConverter
    {
        /// <summary>
        /// Any string left unset stays null, and the binding then receives null for that status.
        /// </summary>
        public string DefaultStatusString { get; set; }
        public string AliveStatusString { get; set; }
        public string DeadStatusString { get; set; }
        public string ErrorStatusString { get; set; }
        public string WorkingStatusString { get; set; }

        public object Convert(object value, Type targetType, object parameter,
                              CultureInfo culture)
        {
            // The value must be a non-null boxed eDeviceStatus, because unboxing null or another
            // type throws.
            if ((DeviceDescriptor.eDeviceStatus)value == DeviceDescriptor.eDeviceStatus.ALIVE)
                return AliveStatusString;
            else if ((DeviceDescriptor.eDeviceStatus)value == DeviceDescriptor.eDeviceStatus.DEAD)
                return DeadStatusString;
            else if ((DeviceDescriptor.eDeviceStatus)value == DeviceDescriptor.eDeviceStatus.WORKING)
                return WorkingStatusString;
            else if ((DeviceDescriptor.eDeviceStatus)value == DeviceDescriptor.eDeviceStatus.ERROR)
                return ErrorStatusString;
            else
                return DefaultStatusString;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
                                  CultureInfo culture)
        {
            // Any binding that writes back to its source reaches this line and throws.
            throw new NotSupportedException();
        }
    }
}
