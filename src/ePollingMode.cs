using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using UPTK_Extension;
using UClassLibrary;



namespace DorroVan {
	/// <summary>
	/// Device polling modes, ordered from none to full.
	/// </summary>
	public enum ePollingMode {
		OFF,
		PROTECTED,
		FULL
	}
}
