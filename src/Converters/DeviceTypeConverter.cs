/*
 * Converts a McastDevType binding to its member name for display, and parses a name back into the
 * enum. Either direction falls back to UNKNOWN_DEV_TYPE when the cast or parse throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using UPTK_Extension;

namespace DorroVan.Converters {
	public class DeviceTypeConverter : IValueConverter {
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			try {
				// A McastDevType value with no named member makes GetName return null rather than
				// throw, so it skips the fallback.
				return Enum.GetName(typeof(UPTK_Extension_Wrapper.McastDevType), (UPTK_Extension_Wrapper.McastDevType)value);
			} catch (Exception) {
				return Enum.GetName(typeof(UPTK_Extension_Wrapper.McastDevType), UPTK_Extension_Wrapper.McastDevType.UNKNOWN_DEV_TYPE);
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			try {
				// The parse is case-sensitive. A null value, an empty string or an unknown name
				// throws and is caught.
				return Enum.Parse(typeof(UPTK_Extension_Wrapper.McastDevType), (string)value);
			} catch (Exception) {
				return UPTK_Extension_Wrapper.McastDevType.UNKNOWN_DEV_TYPE;
			}
		}
	}
}
