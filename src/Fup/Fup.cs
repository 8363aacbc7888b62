namespace DorroVan.Fup {
	#region DeviceStateEnum
	/// <summary>
	/// FW upgrade main states; the exact state is carried in a sub-state.
	/// </summary>
	public enum FWUpdateState {
		IDLE,
		SRV_MONITOR,
		SAFE_DOWNLOAD,
		SMART_UPDATE,
		APPLY_FLEX_OPT,
		WARNING,
		CLEAR_WARNING
	}
	/// <summary>
	/// FW upgrade sub states, grouped by stage: errors, download monitoring, safe download,
	/// download and cancel, update, options, then the R_ states.
	/// </summary>
	public enum FWUpdateSubstate {
		IDLE,

		//critical errors
		DEVICE_ERROR,
		COMMAND_ERROR,

		//download monitoring
		DOWNLOAD_DELAYED,

		//safe download states
		S_DOWNLOAD_RETRY,
		S_DOWNLOAD_SET,
		S_DOWNLOAD_READY,
		S_UPDATE_SETTING,
		S_DOWNLOADING,

		//download states
		DOWNLOAD_RETRY,
		DOWNLOAD_SET,
		DOWNLOADING,
		DOWNLOAD_COMPLETED,
		CANCEL_RETRY,
		CANCEL_SET,
		CANCEL_CONFIRMED,
		REBOOT_SET,
		DOWNLOAD_ERROR,

		//update states
		UPDATE_SETTING,
		UPDATING,
		UPDATE_COMPLETED,
		TRANSITION_COMPLETED,

		//asr option states
		FLEXOPTIONS_SETTING,
		FLEXOPTIONS_COMPLETED,

		//states with an R_ prefix mirror idle, dead, downloading, error and updating
		R_IDLE,
		R_DEAD,
		R_DOWNLOADING,
		R_ERROR,
		R_UPDATING,
	}
	#endregion
}
