/*
 * An ePollingMode that is never set defaults to OFF, its first member.
 */
namespace DorroVan {
	public enum ePollingMode {
		OFF,
		PROTECTED,
		FULL
	}
}
