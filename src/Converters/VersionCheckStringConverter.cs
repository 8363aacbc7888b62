/*
 * Turns an eVersionMatch value into one of four strings set through properties, one each for
 * OBSOLETE, MISMATCH, MATCH and a default.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DorroVan.Converters {
	public class VersionCheckStringConverter : IValueConverter {
		/// <summary>
		/// Returned for any eVersionMatch value other than the three cases below. A property left
		/// unset yields null.
		/// </summary>
		public string VCheck_DefaultData { set; get; }
		public string VCheck_MatchData { set; get; }
		public string VCheck_MismatchData { set; get; }
		public string VCheck_ObsoleteData { set; get; }
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			// There is no try here, so a null or non-enum value throws.
			var versionMatch = (DeviceDescriptor.eVersionMatch)value;
			switch (versionMatch) {
				case DeviceDescriptor.eVersionMatch.OBSOLETE:
					return VCheck_ObsoleteData;
				case DeviceDescriptor.eVersionMatch.MISMATCH:
					return VCheck_MismatchData;
				case DeviceDescriptor.eVersionMatch.MATCH:
					return VCheck_MatchData;
			}
			return VCheck_DefaultData;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			// Converting back is not supported, so any input gives null.
			return null;
		}
	}
}
