/*
 * Bridges a Log.eVerbosity binding and a bool: TEST reads as true and anything else as false, and
 * writing back gives TEST for true, otherwise DEBUG.
 */
using UClassLibrary;
using System;
using System.Globalization;
using System.Windows.Data;

namespace DorroVan.Converters {
	public class BoolLoggerVerboseConverter : IValueConverter {
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			try {
				if ((Log.eVerbosity)value == Log.eVerbosity.TEST)
					return true;
			}
			catch { }
			return false;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			try {
				if ((bool)value)
					return Log.eVerbosity.TEST;
			}
			catch { }
			return Log.eVerbosity.DEBUG;
		}
	}
}
