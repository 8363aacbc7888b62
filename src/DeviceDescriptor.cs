/*
 * Tracks one networked device for the firmware update manager. It keeps identity and version data
 * that bound views follow through property-change events, and it runs a per-device state machine
 * made of an FWUpdateState phase and an FWUpdateSubstate step. A periodic caller passes the
 * manager's phase to SendCommandHandling. Depending on the polling mode, that call pings the
 * device, reads its reflected status, or sends one protocol command (get status, start download,
 * start update, cancel, reboot or flex options). Device replies come back through
 * GetResponseHandling, which parses the XML and picks a handler by the current substate, and TFTP
 * transfer events arrive through OnTftpReadOperation. The timestamps, retry counter, error
 * counters and waiting flag set by the send methods feed UpdateDeviceStatus, which derives Status;
 * SendCommandHandling, GetResponseHandling and OnRebootCmdResult serialise their work on
 * m_thisLock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using UClassLibrary;

namespace DorroVan
{
    using Fup;
    using FileTransfer;
    using System.Xml.Serialization;
    using System.Globalization;

    /// <summary>
    /// Implements INotifyPropertyChanged so bound views refresh. Most setters raise the event only
    /// when the value really changes, but Name, Description, Mode and TopologicCode raise it on
    /// every assignment, even when the value is the same.
    /// </summary>
    public class DeviceDescriptor : INotifyPropertyChanged
    {
		#region Constants
		/// <summary>
		/// Maximum number of Tx attempts retrying remote commands (_polling_ period based).
		/// </summary>
		private const int MAX_RETRY = 3;
        /// <summary>
        /// Maximum time for a download operation, including retries.
        /// </summary>
        private static TimeSpan MAXSAFE_DOWNLOAD_TIME = TimeSpan.FromMinutes(5);
        /// <summary>
        /// The time before treating a downloading task as stuck (stop).
        /// </summary>
        private static TimeSpan STUCK_DOWNLOAD_TIME = TimeSpan.FromMinutes(5);
        /// <summary>
        /// The minimum time of each update, including any system reboot that may be performed.
        /// </summary>
        private static TimeSpan UPDATE_TO_ALIVE_TIME = TimeSpan.FromMinutes(22);
        /// <summary>
        /// Time between commands retries.
        /// </summary>
        private static TimeSpan COMMAND_RETRY_TIME = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Interval for checking update termination (to overcome "time out" responses).
        /// </summary>
        private static TimeSpan CHECK_END_UPGRADE_RETRY_TIME = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Time between "refresh status" commands on inactive reflected device.
        /// </summary>
        private static TimeSpan CHECK_ALIVE_RETRY_TIME = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Estimated boot time.
        /// </summary>
        private static TimeSpan BOOT_TIME = TimeSpan.FromSeconds(150);
        /// <summary>
        /// Estimated maximum roundtrip time (including device response time).
        /// </summary>
        private static TimeSpan DEAD_TIME = TimeSpan.FromSeconds(5);
		#endregion

		#region Public Enumerations
		/// <summary>
		/// Summary status for display. Within this class it is assigned only by the constructor and
		/// by UpdateDeviceStatus, which derives it from the substate and the communication
		/// counters.
		/// </summary>
		public enum eDeviceStatus
        {
            ALIVE = 0,
            DEAD,
            WORKING,
            ERROR,
            UNKNOWN,
        }

        /// <summary>
        /// Result of the VersionMatch property. UNDEFINED covers both a blank device version and a
        /// blank expected version. OBSOLETE is used when the manager flags the version. Otherwise
        /// the result is MISMATCH or MATCH, decided by exact string comparison.
        /// </summary>
        public enum eVersionMatch
        {
            UNDEFINED = 0,
            OBSOLETE,
            MISMATCH,
            MATCH,
        }

        /// <summary>
        /// Any value other than NONE makes the Checked setter hand the change to the owner's
        /// CheckGroup instead of storing it, unless GroupSelecting is true at that moment.
        /// </summary>
        public enum eGroupSelection
        {
            NONE = 0,
            IPC_SERVER,
        }

        /// <summary>
        /// sendReboot sends UPGRADE_REBOOT directly through the update protocol. The two NORRERIA
        /// modes go through StandardInterface, and they differ only in whether a later failure
        /// report from OnRebootCmdResult becomes COMMAND_ERROR; the silent mode never does.
        /// </summary>
        public enum eRebootMode
        {
            NORRERIA_REBOOT = 0,
            NORRERIA_REBOOT_SILENT,
            UPGRADE_REBOOT,
        }
        #endregion

        #region public properties
        public int Id { get; set; }

        /// <summary>
        /// Stored trimmed. ToString returns this value, so any list that renders the device object
        /// shows the name.
        /// </summary>
        public string Name
        {
            get { return m_name; }
            set
            {
                m_name = value.Trim();
                NotifyPropertyChanged("Name");
            }
        }

        public string Description
        {
            get { return m_description; }
            set
            {
                m_description = value.Trim();
                NotifyPropertyChanged("Description");
            }
        }

        public string IpAddr
        {
            get { return m_ipAddress.ToString(); }
            set
            {
                IPAddress parsed;
                if (value != m_ipAddress.ToString())
                {
                    if (System.Net.IPAddress.TryParse(value, out parsed))
                    {
                        m_ipAddress = parsed;
                        if(this.Owner != null)
                            this.Owner.OnDeviceDataChanged(this, "IpAddr");
                        NotifyPropertyChanged("IpAddr");
                    }
                }
            }
        }
        
        public bool SubnetOk { get; private set; }
        /// <summary>
        /// Derives the device's network address from m_ipAddress and subnetMask with
        /// Utils.GetNetworkAddress, then compares the text of that address with networkIP. A match
        /// therefore needs networkIP in the same textual form that IPAddress.ToString produces.
        /// SubnetOk is notified on every call, and only a mismatch is logged.
        /// </summary>
        public bool CheckSubnetIP(string networkIP, IPAddress subnetMask)
        {
            string devNetwork = Utils.GetNetworkAddress(m_ipAddress, subnetMask).ToString();

            // string.Equals is ordinal here, so a networkIP with extra spaces or leading zeros
            // never matches.
            SubnetOk = devNetwork.Equals(networkIP);
            if (!SubnetOk) WriteLog("IP address " + this.IpAddr + " outside of local subnet " + networkIP, Log.eVerbosity.NORMAL);

            NotifyPropertyChanged("SubnetOk");
            return SubnetOk;
        }

        public string MacAddr
        { get; set; }
        public int DevType
        { get; set; }
        /// <summary>
        /// The change test compares the raw incoming value with the stored trimmed one. " 1.0"
        /// against a stored "1.0" therefore counts as a change, yet it stores the same text.
        /// VersionMatch is renotified as well because it is computed from Version.
        /// </summary>
        public string Version
        {
            get { return m_version; }
            set
            {
                if (m_version != value)
                {
                    m_version = value.Trim();
                    if (this.Owner != null)
                        this.Owner.OnDeviceDataChanged(this, "Version");
                    NotifyPropertyChanged("Version");
                    NotifyPropertyChanged("VersionMatch");
                }
            }
        }

        /// <summary>
        /// Nothing is cached: every read asks FWUpdateManager for the version expected for the
        /// current Model and Version. Each binding refresh therefore queries the manager, and the
        /// result changes as soon as either property or the manager's data changes.
        /// </summary>
        public eVersionMatch VersionMatch
        {
            get
            {
                //  If no version (device not updatable) returns 'undefined'
                if (string.IsNullOrWhiteSpace(Version))
                    return eVersionMatch.UNDEFINED;

                bool isObsolete;
                // isObsolete is consulted only after the expected version has been found
                // non-blank. An obsolete flag that comes with a blank expected version still
                // yields UNDEFINED.
                string expected = FWUpdateManager.Instance.GetExpectedVersion(Model, Version, out isObsolete);
                //  If no id in response (PFM status OFF) returns 'undefined'
                if (string.IsNullOrWhiteSpace(expected))
                    return eVersionMatch.UNDEFINED;

                //  If flagged by PFM return 'obsolete'
                if (isObsolete)
                    return eVersionMatch.OBSOLETE;

                // Ordinal, case-sensitive comparison. Any textual difference, even formatting such
                // as "2.1" against "2.1.0", gives MISMATCH.
                if (!Version.Equals(expected))
                    return eVersionMatch.MISMATCH;

                return eVersionMatch.MATCH;
            }
        }

        /// <summary>
        /// Smart updates compare this value exactly with the local FUP base version. A difference
        /// stops the update with FUP NOT COMPATIBLE, so whatever the status replies store here
        /// decides whether an update may start.
        /// </summary>
        public string BaseVersion
        {
            get { return m_baseversion; }
            set
            {
                if (m_baseversion != value)
                {
                    m_baseversion = value.Trim();
                    NotifyPropertyChanged("BaseVersion");
                }
            }
        }
        /// <summary>
        /// Version the device reports as downloaded or being installed. The update handlers compare
        /// it with Version to decide success, and they clear it to empty after an outcome. An empty
        /// value means no comparison is pending.
        /// </summary>
        public string DownloadedVersion
        { get; set; }
        /// <summary>
        /// The setter is private, so after construction only setMode changes it, and only to a
        /// value found in the mode dictionary.
        /// </summary>
        public string Mode
        {
            get { return m_mode; }
            private set
            {
                m_mode = value.Trim();
                NotifyPropertyChanged("Mode");
            }
        }
        /// <summary>
        /// Builds the lookup key as value alone, or as value plus "_" plus option when option is
        /// not blank, and looks for an exact key in DevMode.dict_deviceMode. Example: value "A"
        /// with option "B" looks up "A_B", while option "" looks up "A".
        /// </summary>
        public void setMode(string value, string option)
        {
            try
            {
                string modeKey = string.IsNullOrWhiteSpace(option) ? value : value + "_" + option;
                // FirstOrDefault on a dictionary yields a default KeyValuePair when nothing
                // matches, and its Value is null.
                KeyValuePair<string, string> modeEntry = DevMode.dict_deviceMode.FirstOrDefault(x => x.Key == modeKey);
                // A missing entry or a blank mapped value returns early, so Mode keeps its
                // previous text instead of being cleared. Any exception is swallowed by the catch
                // below with the same effect.
                if (string.IsNullOrWhiteSpace(modeEntry.Value)) return;
                this.Mode = modeEntry.Value;
            }
            catch
            {
                //NU
            }
        }

        public string TopologicCode
        {
            get { return m_topologicCode; }
            set
            {
                m_topologicCode = value.Trim();
                NotifyPropertyChanged("TopologicCode");
            }
        }
        
        /// <summary>
        /// Read only by the Checked setter. While it is true, a Checked assignment applies to this
        /// device alone. While it is false on a grouped device, the assignment goes back to
        /// Owner.CheckGroup.
        /// </summary>
        public bool GroupSelecting
        { get; set; }

        public eGroupSelection GroupSelection
        { get; set; }

        /// <summary>
        /// A different owner is notified through OnDeviceDataChanged, and the previous owner is
        /// not. Assigning the same instance does nothing.
        /// </summary>
        public Configuration Owner
        {
            get { return m_Owner; }
            set
            {
                if (value != m_Owner)
                {
                    m_Owner = value;
                    
                    // Hack: Device not attached to the XML document -------
                    if(this.Owner != null)
                        this.Owner.OnDeviceDataChanged(this, "Owner");

                    NotifyPropertyChanged("Owner");
                }
            }
        }
		#endregion

		#region Programmatic interface
		/// <summary>
		/// Assigning the current value does nothing. In FULL and PROTECTED polling an unchecked
		/// device is forced back to IDLE on each poll, so this flag decides which devices take part
		/// in update phases.
		/// </summary>
		[XmlIgnore]
        public bool Checked
        {
            get { return m_checkd; }
            set
            {
                if (m_checkd != value)
                {
                    // On a grouped device the value is never stored here. CheckGroup receives it
                    // and the setter returns, so Locked is not consulted on this path.
                    if (!GroupSelecting && Owner != null && GroupSelection != eGroupSelection.NONE)
                    {
                        Owner.CheckGroup(GroupSelection, value);
                        return;
                    }

                    // A locked device silently keeps its current Checked value. Nothing is raised,
                    // so a bound checkbox may show the attempted value until it rebinds.
                    if (!m_locked)
                    {
                        m_checkd = value;

                        // Hack: Device not attached to the XML document -------
                        if (this.Owner != null)
                            this.Owner.OnDeviceDataChanged(this, "Checked");

                        NotifyPropertyChanged("Checked");
                    }
                }
            }
        }

        /// <summary>
        /// Blocks only direct Checked changes. Group delegation in the Checked setter happens
        /// before this flag is read.
        /// </summary>
        [XmlIgnore]
        public bool Locked
        {
            get { return m_locked; }
            set
            {
                if (m_locked != value)
                {
                    m_locked = value;
                    NotifyPropertyChanged("Locked");
                }
            }
        }
        
        /// <summary>
        /// Picks the branch in SendCommandHandling. OFF relies on reflected status and pings,
        /// PROTECTED pings only checked devices, and any other mode sends protocol commands. OFF
        /// also makes sendReboot refuse to send.
        /// </summary>
        [XmlIgnore]
        public ePollingMode Polling
        {
            get { return m_polling; }
            set
            {
                if (m_polling != value)
                {
                    m_polling = value;
                    NotifyPropertyChanged("Polling");
                }
            }
        }
        
        /// <summary>
        /// No range is enforced. Callers write fixed markers such as 0, 1, 10, 33 and 100, or
        /// values computed from transfer progress or elapsed update time.
        /// </summary>
        [XmlIgnore]
        public int ProgressPercentage
        {
            get { return m_progressPerc; }
            set
            {
                if (m_progressPerc != value)
                {
                    m_progressPerc = value;
                    NotifyPropertyChanged("ProgressPercentage");
                }
            }
        }

        /// <summary>
        /// The change test runs before normalisation. Assigning "1139.3" while the combined key is
        /// already stored still counts as a change and renotifies. VersionMatch is renotified
        /// because the expected version, IsFlexable and the local FUP lookup all depend on Model.
        /// </summary>
        public string Model
        {
            get { return m_model; }
            set
            {
                if (m_model != value)
                {
                    // Fakery: both models share a single entry
                    if (value.Equals("1139.3") || value.Equals("1160.3"))
                        m_model = "1160.3-1139.3";
                    else
                        m_model = value.Trim();

                    NotifyPropertyChanged("Model");
                    NotifyPropertyChanged("VersionMatch");
                }
            }
        }
                
        /// <summary>
        /// UpdateDeviceStatus recomputes this after every reply, refresh and poll, so a value
        /// written from outside lasts only until the next such call.
        /// </summary>
        [XmlIgnore]
        public eDeviceStatus Status
        {
            get { return m_status; }
            set
            {
                if (m_status != value)
                {
                    m_status = value;
                    NotifyPropertyChanged("Status");
                }
            }
        }
        #endregion

        #region Private/Internal meters
        /// <summary>  // Internal
        /// The time instant for starting downloading task.
        /// </summary>
        [XmlIgnore]
        public DateTime StartDownloadTime { get; private set; }

        /// <summary>  // Internal
        /// The time instant for starting updating task.
        /// </summary>
        [XmlIgnore]
        public DateTime StartUpdateTime { get; private set; }

        /// <summary>  // Internal
        /// The time instant for telegram transmission.
        /// </summary>
        [XmlIgnore]
        public DateTime LastTxTime { get; private set; }

        
        /// <summary>  // Internal
        /// The time instant for sending inactive device check.
        /// </summary>
        [XmlIgnore]
        public DateTime LastRefreshTime { get; private set; }

        /// <summary>  // Internal
        /// The time instant for current retry on sending telegram.
        /// </summary>
        [XmlIgnore]
        public DateTime LastRetryTime { get; private set; }

        /// <summary>  // Internal
        /// The number of retries for the current command.
        /// </summary>
        [XmlIgnore]
        public int RetryCounter { get; private set; }

        /// <summary>  // Internal
        /// The current device substate.
        /// </summary>
        [XmlIgnore]
        public FWUpdateSubstate DeviceSubstate
        {
            // The substate chooses the reply handler in GetResponseHandling and the step taken by
            // each SendCommandOn method. Change it through setDeviceState so the transition is
            // logged.
            get { return m_DeviceSubstate; }
            set
            {
                if (m_DeviceSubstate != value)
                {
                    m_DeviceSubstate = value;
                    NotifyPropertyChanged("DeviceSubstate");
                }
            }
        }

        /// <summary>  // Internal
        /// The current device state.
        /// </summary>
        [XmlIgnore]
        public FWUpdateState DeviceState
        {
            // Holds the manager phase the device has joined. Each SendCommandOn method treats
            // "DeviceState differs from my phase" as its first-call step.
            get { return m_DeviceState; }
            set
            {
                if (m_DeviceState != value)
                {
                    m_DeviceState = value;
                    NotifyPropertyChanged("DeviceState");
                }
            }
        }
        #endregion
        #region Private/Internal data
        private string m_name;
        private string m_description;
        /// <summary>
        /// Starts as the all-zero address so that the IpAddr getter has something to format before
        /// any address is assigned.
        /// </summary>
        private IPAddress m_ipAddress = new IPAddress(0);
        private string m_version;
        private string m_baseversion;
        private string m_mode = string.Empty;
        private string m_topologicCode;

        private Configuration m_Owner;

        // Hack: Model info not saved on XML file
        [XmlIgnore]
        public string m_model;
        [XmlIgnore]
        private bool m_checkd;
        [XmlIgnore]
        private bool m_locked;
        [XmlIgnore]
        private eDeviceStatus m_status;
        //  SAFE FUP variables
        [XmlIgnore]
        private FWUpdateSubstate m_DeviceSubstate;
        [XmlIgnore]
        private FWUpdateState m_DeviceState;
        [XmlIgnore]
        private ePollingMode m_polling;
        [XmlIgnore]
        private int m_progressPerc;

        // Number of downloads (just for TFTP updates)
        int m_TftpDownloadCount;
		// Value for skipping polls
        int m_pollingCounter;

		/// <summary>
		/// Guards the state machine and the counters. Methods that hold it call each other, for
		/// example SetInactive calls setDeviceState and UpdateDeviceStatus. This works because C#
		/// lock (Monitor) is re-entrant on the same thread.
		/// </summary>
		object m_thisLock = new object();
        /// <summary>
        /// Backing field for LastRebootTime. MinValue means no reboot is recorded, and Rebooting
        /// then reads false.
        /// </summary>
        DateTime m_LastRebootTime;
        /// <summary>
        /// Last computed value of Rebooting. It is kept only so the getter can raise a notification
        /// when the computed value flips.
        /// </summary>
        bool m_rebooting;
		/// <summary>
		/// Set by sendReboot when a non-silent NORRERIA reboot was handed over successfully.
		/// OnRebootCmdResult(false) turns a failure into COMMAND_ERROR only when this flag is set.
		/// </summary>
		bool m_rebootSetError;
		/// <summary>
		/// Raised by sends that expect a reply, and cleared by any parsed reply, refresh, failed
		/// send or SetInactive. IsWaitingForResponse also requires a recorded LastTxTime.
		/// </summary>
		bool m_waitingForResponse;
        /// <summary>
        /// Counts consecutive failed sends. Any successful send or parsed reply resets it, and
        /// reaching MAX_RETRY (3) makes isStatusDEAD true.
        /// </summary>
        int m_txErrorCounter;
        /// <summary>
        /// Counts polls on which an awaited reply had not arrived within DEAD_TIME. Any parsed
        /// reply or refresh resets it, and reaching 3 makes isStatusDEAD true.
        /// </summary>
        int m_rxErrorCounter;
        #endregion

        #region public methods

        /// <summary>
        /// Every default goes through its property, so trimming and notifications run. Owner is
        /// still null, so no owner callbacks fire, and GroupSelection is NONE while Checked is set,
        /// so no group delegation happens.
        /// </summary>
        public DeviceDescriptor()
        {
            this.Name = "Invalid";
            this.Description = string.Empty;
            // Equals the text of the initial all-zero address, so the IpAddr setter treats this as
            // no change and does nothing.
            this.IpAddr = "0.0.0.0";
            this.MacAddr = string.Empty;
            this.DevType = 0x00;
            this.Version = string.Empty;
            this.BaseVersion = string.Empty;
            this.DownloadedVersion = string.Empty;
            this.Mode = string.Empty;
            this.Status = eDeviceStatus.UNKNOWN;
            this.Locked = false;
            this.Checked = false;
            // OFF polling makes the first SendCommandHandling calls use reflected status and pings
            // until a caller selects another mode.
            this.Polling = ePollingMode.OFF;
            this.Model = string.Empty;
            this.ProgressPercentage = 0;
            this.TopologicCode = String.Empty;
            this.GroupSelecting = false;
            this.GroupSelection = eGroupSelection.NONE;
            this.DeviceState = FWUpdateState.IDLE;
            this.DeviceSubstate = FWUpdateSubstate.IDLE;

			// Phase timers are reset in properties utilized
			// LastTxTime and LastRebootTime are unconditionally reset in here
			LastTxTime = LastRebootTime = DateTime.MinValue;

            this.LastRetryTime = this.StartUpdateTime = this.StartDownloadTime = DateTime.MinValue;
            // The refresh clock starts at construction. In OFF and PROTECTED modes, the first ping
            // therefore waits until TimeElapsed reports CHECK_ALIVE_RETRY_TIME (5 s) past this
            // moment.
            this.LastRefreshTime = DateTime.Now;
            this.RetryCounter = 0;
        }

        public override string ToString()
        {
            return this.Name;
        }

        /// <summary>
        /// Forcibly switches device state and substate, resetting the
        /// communication counters (inactive device).
        /// </summary>
        /// <param name="detail">
        /// Optional comment
        /// </param>
        public void SetInactive(FWUpdateState newDevState, FWUpdateSubstate newDevSubstate, string detail = "")
        {
            // Zeroing LastTxTime makes IsInactive true and IsWaitingForResponse false.
            // UpdateDeviceStatus then reports UNKNOWN for the idle and working substates until
            // failed sends raise RetryCounter to MAX_RETRY. The error and R_ substates still map
            // directly.
            lock(m_thisLock)
            {
                RetryCounter = 0;
                m_txErrorCounter = 0;
                m_rxErrorCounter = 0;
                // Clearing LastRebootTime ends any Rebooting window. That is why both reboot paths
                // stamp LastRebootTime again right after calling this method.
                LastTxTime = LastRebootTime = LastRetryTime = DateTime.MinValue;

                setDeviceState(newDevState, newDevSubstate, detail);
                m_waitingForResponse = false;
                UpdateDeviceStatus();
            }
        }

        // Summary:
        //      Writes to log file
        public void WriteLog(string textToLog, Log.eVerbosity verbosity = Log.eVerbosity.NORMAL)
        {
            // Every entry carries the MAC address. Entries written before MacAddr is set show only
            // the empty constructor value.
            UClassLibrary.Utils.Logger.Append("Device " + this.MacAddr + " " + textToLog, verbosity);
        }
        #endregion

		#region Property notifiers
		public event PropertyChangedEventHandler PropertyChanged;
       
        /// <summary>
        /// A subscriber exception is swallowed, so a failing handler cannot abort the state change
        /// that raised the event. As with any multicast delegate, handlers after the failing one
        /// are not invoked for that event.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            try
            {
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs(propName));
                }
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Reads a get-status reply while the device is idle. It refreshes Version, BaseVersion and
        /// Mode, then maps DownloadStatus to a substate while keeping DeviceState. If FromXML
        /// fails, nothing changes. A Version in the reply replaces the stored one only when it is
        /// non-blank.
        /// </summary>
        private void GetResponse_IDLE(XmlDocument xml)
        {
            FWUpdateProtocol.GetStatusResponse rspGetStatus = new FWUpdateProtocol.GetStatusResponse();
            if (rspGetStatus.FromXML(xml))
            {
                if (!string.IsNullOrWhiteSpace(rspGetStatus.InstalledVersion))
                    this.Version = rspGetStatus.InstalledVersion;

                // For model 1717.31 a blank base version is replaced by the fixed string shown.
                // For any other model a blank reply clears BaseVersion. The same rule appears in
                // the DOWNLOAD_SET, DOWNLOADING and UPDATING handlers, but not in S_DOWNLOAD_SET.
                this.BaseVersion = string.IsNullOrWhiteSpace(rspGetStatus.BaseVersion) && this.Model.Equals("1717.31") ? "5.0.0-8_VER_1_33" : rspGetStatus.BaseVersion;
                this.setMode(rspGetStatus.ModeValue, rspGetStatus.ModeOptions);
                string fupVersion = GetLocalFupInfo().FileVersion;

                // A blank status or a missing local FUP version resets progress and
                // DownloadedVersion and stays IDLE. Without a local file there is nothing to
                // compare a download with.
                if (string.IsNullOrWhiteSpace(rspGetStatus.DownloadStatus) || string.IsNullOrEmpty(fupVersion))
                {
                    this.ProgressPercentage = 0;
                    this.DownloadedVersion = string.Empty;
                    setDeviceState(this.DeviceState, FWUpdateSubstate.IDLE);
                }
                else if (rspGetStatus.DownloadStatus == "STARTING")
                {
                    this.ProgressPercentage = 0;
                    this.DownloadedVersion = string.Empty;
                    this.StartDownloadTime = DateTime.Now; //  To avoid premature stucking detection
                    setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOAD_SET);
                }
                else if (rspGetStatus.DownloadStatus == "RUNNING")
                {
                    this.ProgressPercentage = (int)rspGetStatus.DownloadProgress;
                    this.DownloadedVersion = string.Empty;
                    this.setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOADING);
                }
                else if (rspGetStatus.DownloadStatus == "COMPLETED")
                {
                    this.ProgressPercentage = 100;
                    this.DownloadedVersion = rspGetStatus.DownloadedVersion;
                    // READY TO UPDATE and WRONG FUP only annotate the log line; the substate is
                    // DOWNLOAD_COMPLETED either way. GetResponse_DOWNLOAD_SET, by contrast, turns
                    // a wrong file into DOWNLOAD_ERROR.
                    string detail = (fupVersion.Equals(rspGetStatus.DownloadedVersion)) ? "READY TO UPDATE" : "WRONG FUP";
                    this.setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOAD_COMPLETED, detail);
                }
                else if (rspGetStatus.DownloadStatus == "INTERRUPTED")
                {
                            this.ProgressPercentage = 0;
                            this.DownloadedVersion = string.Empty;
                            setDeviceState(this.DeviceState, FWUpdateSubstate.IDLE);
                }
                else
                {
                    // Any other status keeps the device IDLE and shows 33%. The same marker value
                    // appears in the other handlers' fallback branches.
                    this.ProgressPercentage = 33;
                    this.DownloadedVersion = string.Empty;
                    setDeviceState(this.DeviceState, FWUpdateSubstate.IDLE, rspGetStatus.DownloadStatus);
                }
            }
        }

        /// <summary>
        /// Handles the acknowledgement of a safe-download start. STARTING and RUNNING keep waiting
        /// at 0%. COMPLETED copies the version data, shows 1% and moves to S_DOWNLOAD_READY, so the
        /// next SAFE_DOWNLOAD poll sends the start-update command. Any other status becomes
        /// DOWNLOAD_ERROR at 10%.
        /// </summary>
        private void GetResponse_S_DOWNLOAD_SET(XmlDocument xml)
        {
            FWUpdateProtocol.GetStatusResponse rspGetStatus = new FWUpdateProtocol.GetStatusResponse();
            if (rspGetStatus.FromXML(xml))
            {
                if (rspGetStatus.DownloadStatus == "STARTING" || rspGetStatus.DownloadStatus == "RUNNING")
                {
                    this.ProgressPercentage = 0;
                    // Just wait for "COMPLETED"
                    setDeviceState(this.DeviceState, FWUpdateSubstate.S_DOWNLOAD_SET);
                }
                else if (rspGetStatus.DownloadStatus == "COMPLETED")
                {
                    if (!string.IsNullOrWhiteSpace(rspGetStatus.InstalledVersion))
                        this.Version = rspGetStatus.InstalledVersion;
                    // BaseVersion is copied as reported here, so a blank reply clears it for every
                    // model, including 1717.31.
                    this.BaseVersion = rspGetStatus.BaseVersion;
                    this.setMode(rspGetStatus.ModeValue, rspGetStatus.ModeOptions);
                    this.ProgressPercentage = 1;
                    this.DownloadedVersion = rspGetStatus.DownloadedVersion;
                    setDeviceState(this.DeviceState, FWUpdateSubstate.S_DOWNLOAD_READY);
                }
                else
                {
                    this.ProgressPercentage = 10;
                    this.DownloadedVersion = string.Empty;
                    setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOAD_ERROR, rspGetStatus.DownloadStatus);
                }
            }
        }

        /// <summary>
        /// Handles a reply while the device waits for a requested download to begin. COMPLETED
        /// counts as success only when the device's downloaded version equals the local FUP
        /// version; otherwise it is DOWNLOAD_ERROR tagged WRONG_FUP.
        /// </summary>
        private void GetResponse_DOWNLOAD_SET(XmlDocument xml)
        {
            FWUpdateProtocol.GetStatusResponse rspGetStatus = new FWUpdateProtocol.GetStatusResponse();
            if (rspGetStatus.FromXML(xml))
            {
                string fupVersion = GetLocalFupInfo().FileVersion;

                if (rspGetStatus.DownloadStatus == "STARTING")
                {
                    // STARTING keeps the substate until STUCK_DOWNLOAD_TIME (5 min) has passed
                    // since StartDownloadTime, which sendStartDownload or the IDLE handler
                    // stamped. After that the device drops to DOWNLOAD_ERROR.
                    this.ProgressPercentage = 0;

                    // checks a maximum waiting interval
                    if (Utils.TimeElapsed(StartDownloadTime, STUCK_DOWNLOAD_TIME))
                    {
                        this.setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOAD_ERROR);
                    }
                }
                else if (rspGetStatus.DownloadStatus == "RUNNING")
                {
                    this.ProgressPercentage = (int)rspGetStatus.DownloadProgress;
                    this.setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOADING);
                }
                else if (rspGetStatus.DownloadStatus == "COMPLETED")
                {
                    if (!string.IsNullOrWhiteSpace(rspGetStatus.InstalledVersion))
                        this.Version = rspGetStatus.InstalledVersion;
                    this.BaseVersion = string.IsNullOrWhiteSpace(rspGetStatus.BaseVersion) && this.Model.Equals("1717.31") ? "5.0.0-8_VER_1_33" : rspGetStatus.BaseVersion;
                    this.setMode(rspGetStatus.ModeValue, rspGetStatus.ModeOptions);
                    this.ProgressPercentage = 100;
                    this.DownloadedVersion = rspGetStatus.DownloadedVersion;

                    // Example: local FUP version "2.1" and a downloaded "2.1" give
                    // DOWNLOAD_COMPLETED. A downloaded "2.0" gives DOWNLOAD_ERROR, which
                    // CLEAR_WARNING later resolves by cancelling.
                    if (fupVersion.Equals(rspGetStatus.DownloadedVersion))
                        setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOAD_COMPLETED);
                    else
                        setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOAD_ERROR, "WRONG_FUP");
                }
                else
                {
                    this.ProgressPercentage = 33;
                    this.DownloadedVersion = string.Empty;
                    this.setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOAD_ERROR, rspGetStatus.DownloadStatus);
                }
            }
        }

        /// <summary>
        /// Handles a reply during an active download. A reply of STARTING means the transfer has
        /// restarted, so the stuck timer is stamped again and the substate returns to DOWNLOAD_SET,
        /// where the 5-minute limit applies afresh.
        /// </summary>
        private void GetResponse_DOWNLOADING(XmlDocument xml)
        {
            FWUpdateProtocol.GetStatusResponse rspGetStatus = new FWUpdateProtocol.GetStatusResponse();
            if (rspGetStatus.FromXML(xml))
            {
                string fupVersion = GetLocalFupInfo().FileVersion;

                if (rspGetStatus.DownloadStatus == "STARTING")
                {
                    this.ProgressPercentage = 0;
                    this.StartDownloadTime = DateTime.Now;
                    this.setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOAD_SET);
                }
                else if (rspGetStatus.DownloadStatus == "RUNNING")
                {
                    // The (int) cast truncates the reported progress, so 42.9 shows as 42.
                    this.ProgressPercentage = (int)rspGetStatus.DownloadProgress;
                    this.setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOADING);
                }
                else if (rspGetStatus.DownloadStatus == "COMPLETED")
                {
                    if (!string.IsNullOrWhiteSpace(rspGetStatus.InstalledVersion))
                        this.Version = rspGetStatus.InstalledVersion;
                    this.BaseVersion = string.IsNullOrWhiteSpace(rspGetStatus.BaseVersion) && this.Model.Equals("1717.31") ? "5.0.0-8_VER_1_33" : rspGetStatus.BaseVersion;
                    this.setMode(rspGetStatus.ModeValue, rspGetStatus.ModeOptions);
                    this.ProgressPercentage = 100;
                    this.DownloadedVersion = rspGetStatus.DownloadedVersion;

                    string detail = (fupVersion.Equals(rspGetStatus.DownloadedVersion)) ? "READY TO UPDATE" : "WRONG FUP";
                    this.setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOAD_COMPLETED, detail);
                }
                else
                {
                    this.ProgressPercentage = 33;
                    this.DownloadedVersion = string.Empty;
                    this.setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOAD_ERROR, rspGetStatus.DownloadStatus);
                }
            }
        }

        /// <summary>
        /// Handles the reply to a cancel request. Every status other than STARTING and RUNNING, a
        /// blank one included, counts as the cancel having taken effect. From CANCEL_CONFIRMED the
        /// CLEAR_WARNING phase then reboots the device.
        /// </summary>
        private void GetResponse_CANCEL_SET(XmlDocument xml)
        {
            FWUpdateProtocol.GetStatusResponse rspGetStatus = new FWUpdateProtocol.GetStatusResponse();
            // A reply that fails to parse is ignored, and CLEAR_WARNING keeps polling in
            // CANCEL_SET until its own timeout.
            if (rspGetStatus.FromXML(xml))
            {
                // Wait just for 'CANCEL COMPLETED'
                if (rspGetStatus.DownloadStatus != "STARTING" && rspGetStatus.DownloadStatus != "RUNNING")
                {
                    this.DownloadedVersion = string.Empty;
                    this.setDeviceState(this.DeviceState, FWUpdateSubstate.CANCEL_CONFIRMED);
                }
            }
        }

        /// <summary>
        /// Lets an errored device recover when it reports a live transfer. RUNNING returns to
        /// DOWNLOADING with its progress, and STARTING only zeroes progress while leaving the error
        /// substate. Other statuses change nothing.
        /// </summary>
        private void GetResponse_DOWNLOAD_ERROR(XmlDocument xml)
        {
            FWUpdateProtocol.GetStatusResponse rspGetStatus = new FWUpdateProtocol.GetStatusResponse();
            if (rspGetStatus.FromXML(xml))
            {
                if (rspGetStatus.DownloadStatus == "STARTING")
                {
                    this.ProgressPercentage = 0;
                }
                else if (rspGetStatus.DownloadStatus == "RUNNING")
                {
                    this.ProgressPercentage = (int)rspGetStatus.DownloadProgress;
                    this.setDeviceState(this.DeviceState, FWUpdateSubstate.DOWNLOADING);
                }
            }
        }

        /// <summary>
        /// Handles the start-update reply in a safe download. On success the TFTP transfer counter
        /// is reset and the device is registered with the manager for TFTP updates, then it waits
        /// in S_DOWNLOADING for OnTftpReadOperation events.
        /// </summary>
        private void GetResponse_S_UPDATE_SETTING(XmlDocument xml)
        {
            FWUpdateProtocol.StartUpdateResponse rspUpdate = new FWUpdateProtocol.StartUpdateResponse();
            if (rspUpdate.FromXML(xml))
            {
                if (rspUpdate.ResultSuccess)
                {
                    // The reset must come before any TFTP event arrives, because
                    // OnTftpReadOperation uses this counter to place progress and to recognise the
                    // final transfer.
                    this.m_TftpDownloadCount = 0;
                    FWUpdateManager.Instance.registerDeviceForTftpUpdate(this, true);
                    this.setDeviceState(DeviceState, FWUpdateSubstate.S_DOWNLOADING);
                }
                else if (rspUpdate.ResultFailed)
                {
                    setDeviceState(DeviceState, FWUpdateSubstate.DEVICE_ERROR, "UPDATE NOT STARTED");
                }
                // Stored whatever the result. A reply with neither flag leaves S_UPDATE_SETTING in
                // place, so SendCommandOnSAFE_DOWNLOAD keeps retrying until RetryCounter reaches
                // MAX_RETRY.
                this.DownloadedVersion = rspUpdate.UpdatingVersion;
            }
        }

        /// <summary>
        /// Handles the start-update reply in a smart update. Success moves to UPDATING.
        /// sendStartUpdate already stamped StartUpdateTime, so elapsed progress and the
        /// UPDATE_TO_ALIVE_TIME limit count from the send, not from this reply.
        /// </summary>
        private void GetResponse_UPDATE_SETTING(XmlDocument xml)
        {
            FWUpdateProtocol.StartUpdateResponse rspUpdate = new FWUpdateProtocol.StartUpdateResponse();
            if (rspUpdate.FromXML(xml))
            {
                if (rspUpdate.ResultSuccess)
                {
                    this.setDeviceState(DeviceState, FWUpdateSubstate.UPDATING);
                }
                else if (rspUpdate.ResultFailed)
                {
                    setDeviceState(DeviceState, FWUpdateSubstate.DEVICE_ERROR, "UPDATE NOT STARTED");
                }
                this.DownloadedVersion = rspUpdate.UpdatingVersion;
            }
        }

        /// <summary>
        /// Decides the outcome from VersionMatch, not from DownloadedVersion. Only MATCH is full
        /// success; OBSOLETE, MISMATCH and UNDEFINED end in TRANSITION_COMPLETED.
        /// UpdateDeviceStatus treats both outcomes as idle-like substates.
        /// </summary>
        private void SetUpdatePartialOrSuccess()
        {
            if(this.VersionMatch == eVersionMatch.MATCH)
            {
                setDeviceState(DeviceState, FWUpdateSubstate.UPDATE_COMPLETED, "SUCCESS");
            }
            else
            {
                setDeviceState(DeviceState, FWUpdateSubstate.TRANSITION_COMPLETED, "PARTIALLY UPDATED");
            }
            this.ProgressPercentage = 0;
        }

        /// <summary>
        /// Checks in order: the explicit success flag, the explicit failure flag, then a version
        /// comparison if a downloaded version is pending. With neither flag set and no pending
        /// version the device stays UPDATING for later polls. Unlike the other handlers, an
        /// unparsable reply here becomes DEVICE_ERROR.
        /// </summary>
        private void GetResponse_UPDATING(XmlDocument xml)
        {
            FWUpdateProtocol.GetStatusResponse rspGetStatus = new FWUpdateProtocol.GetStatusResponse();
            if (rspGetStatus.FromXML(xml))
            {
                if (!string.IsNullOrWhiteSpace(rspGetStatus.InstalledVersion))
                    this.Version = rspGetStatus.InstalledVersion;
                this.BaseVersion = string.IsNullOrWhiteSpace(rspGetStatus.BaseVersion) && this.Model.Equals("1717.31") ? "5.0.0-8_VER_1_33" : rspGetStatus.BaseVersion;
                if (rspGetStatus.UpdateResultSuccess)
                {
                    // Hack: 
                    // Upgrade status may be "SUCCESS" while files are still being upgraded,
                    // so the version set is checked before reporting success
                    SetUpdatePartialOrSuccess();
                    return;
                }
                if (rspGetStatus.UpdateResultFailed)
                {
                    this.setDeviceState(DeviceState, FWUpdateSubstate.DEVICE_ERROR, "UPDATE FAILED");
                    this.ProgressPercentage = 0;
                    return;
                }
                // Example: DownloadedVersion "2.1" with a reported Version "2.1" takes the success
                // path, while a Version still at "2.0" gives DEVICE_ERROR. The pending version is
                // then cleared, so this comparison runs at most once per update.
                if (!string.IsNullOrEmpty(DownloadedVersion))
                {
                    if (this.Version.Equals(this.DownloadedVersion))
                    {
                        SetUpdatePartialOrSuccess();
                    }
                    else
                    {
                        setDeviceState(DeviceState, FWUpdateSubstate.DEVICE_ERROR, "UPDATE FAILED");
                        this.ProgressPercentage = 0;
                    }
                    DownloadedVersion = string.Empty;
                    return;
                }
            }
            else
            {
                setDeviceState(DeviceState, FWUpdateSubstate.DEVICE_ERROR, "BAD RESPONSE");
            }
        }


        /// <summary>
        /// Either result flag ends the operation as FLEXOPTIONS_COMPLETED, so a device-reported
        /// failure is not told apart from success. A reply with neither flag leaves
        /// FLEXOPTIONS_SETTING in place.
        /// </summary>
        private void GetResponse_FLEXOPTIONS_SETTING(XmlDocument xml)
        {
            FWUpdateProtocol.SetFlexConfResponse rspSetFlexConf = new FWUpdateProtocol.SetFlexConfResponse();
            if (rspSetFlexConf.FromXML(xml) && (rspSetFlexConf.ResultSuccess || rspSetFlexConf.ResultFailed))
            {
                setDeviceState(DeviceState, FWUpdateSubstate.FLEXOPTIONS_COMPLETED);
            }
        }

        /// <summary>
        /// values are the '|'-separated fields left after RefreshStatus removes the mode token.
        /// Fields 0 and 2 go to Version and BaseVersion, and field 1 is not read here. Lists with
        /// fewer than three fields are ignored entirely.
        /// </summary>
        private void GetResponse_REFLECTED_IDLE(List<string> values)
        {
            if (values.Count >= 3)
            {
                this.setDeviceState(DeviceState, FWUpdateSubstate.R_IDLE);
                this.Version = values[0];
                this.BaseVersion = values[2];

                this.DownloadedVersion = string.Empty;
                this.ProgressPercentage = 0;
            }
        }
        /// <summary>
        /// Needs at least four fields: 0 is the download status (compared in upper case), 1 the
        /// progress and 2 the downloaded version. COMPLETED sets 100% but keeps the current
        /// substate, so the device stays R_DOWNLOADING until an idle or updating report arrives.
        /// </summary>
        private void GetResponse_REFLECTED_DOWNLOADING(List<string> values)
        {
            if (values.Count >= 4)
            {
                string value = values[0].ToUpper();
                if (value == "STARTING")
                {
                    this.DownloadedVersion = values[2];
                    this.setDeviceState(DeviceState, FWUpdateSubstate.R_DOWNLOADING);
                    this.ProgressPercentage = 0;
                }
                else if (value == "RUNNING")
                {
                    this.DownloadedVersion = values[2];
                    this.setDeviceState(DeviceState, FWUpdateSubstate.R_DOWNLOADING);
                    double progress = 0.0;
                    if (!string.IsNullOrWhiteSpace(values[1]))
                    {
                        // Commas are turned into dots and the text is parsed with en-US rules, so
                        // "45,5" and "45.5" both give 45.5, shown as 45 after the int cast. A
                        // parse failure leaves progress at 0, and a thousands separator or sign
                        // makes the parse fail.
                        var style = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                                        NumberStyles.AllowDecimalPoint;
						
						// Localization Fix: 6/1/2017
						double.TryParse(values[1].Replace(',','.'), style, new CultureInfo("en-US"), out progress);
                    }
                    this.ProgressPercentage = (int)progress;
                }
                else if (value == "COMPLETED")
                {
                    this.DownloadedVersion = values[2];
                    this.ProgressPercentage = 100;
                }
                else if (value == "INTERRUPTED")
                {
                    this.DownloadedVersion = string.Empty;
                    this.setDeviceState(DeviceState, FWUpdateSubstate.R_IDLE);
                    this.ProgressPercentage = 0;
                }
                else
                {
                    this.ProgressPercentage = 33;
                    this.DownloadedVersion = string.Empty;
                    this.setDeviceState(DeviceState, FWUpdateSubstate.R_ERROR, value);
                }
            }
        }

        /// <summary>
        /// Field 0 is the version being installed, field 1 the update status (compared in upper
        /// case) and field 2 an error detail shown on FAILED. Lists with fewer than three fields
        /// are ignored.
        /// </summary>
        private void GetResponse_REFLECTED_UPDATING(List<string> values)
        {
            if (values.Count >= 3)
            {
                string value = values[1].ToUpper();
                if (value == "STARTED")
                {
                    // Pending to get explicit "start" response in the protocol
                    this.StartUpdateTime = DateTime.Now - TimeSpan.FromMinutes(4);  //  To avoid premature update finish detection
                    this.setDeviceState(DeviceState, FWUpdateSubstate.R_UPDATING);
                    this.DownloadedVersion = values[0];
                    // If PercentageElapsedTime reports elapsed time as a share of
                    // UPDATE_TO_ALIVE_TIME, the 4-minute backdate starts the bar at about 4/22,
                    // near 18%, instead of 0.
                    this.ProgressPercentage = Utils.PercentageElapsedTime(this.StartUpdateTime, UPDATE_TO_ALIVE_TIME);
                }
				else if (value == "FAILED_TO_STARTED")
                {
                    this.setDeviceState(DeviceState, FWUpdateSubstate.R_ERROR, "UPDATE NOT STARTED");
                    this.ProgressPercentage = 0;
                    this.DownloadedVersion = string.Empty;
                }
                else if (value == "RUNNING")
                {
                    // Pending to review why UPDATE_START not invoked (Disconnected masters???)
                    if (this.DeviceSubstate != FWUpdateSubstate.R_UPDATING)
                    {
                        // Only the first RUNNING seen outside R_UPDATING stamps the start (6
                        // minutes back) and captures the version. Later RUNNING reports just move
                        // progress forward from that stamp.
                        this.StartUpdateTime = DateTime.Now - TimeSpan.FromMinutes(6);  //  To avoid premature update finish detection
                        this.setDeviceState(DeviceState, FWUpdateSubstate.R_UPDATING);
                        this.DownloadedVersion = values[0];
                    }

                    this.ProgressPercentage = Utils.PercentageElapsedTime(this.StartUpdateTime, UPDATE_TO_ALIVE_TIME);
                }
                else if (value == "INSTALLED")
                {
                    this.setDeviceState(DeviceState, FWUpdateSubstate.R_IDLE, "SUCCESS");
                    this.ProgressPercentage = 0;
                    this.DownloadedVersion = string.Empty;
                }
                else if (value == "FAILED")
                {
                    this.setDeviceState(DeviceState, FWUpdateSubstate.R_ERROR, values[2]);
                    this.ProgressPercentage = 0;
                    this.DownloadedVersion = string.Empty;
                }
                else
                {
                    // Version OK
                    if (!string.IsNullOrEmpty(this.DownloadedVersion))
                    {
                        // Statuses not listed above, a blank one included, fall back to comparing
                        // versions when a downloaded version is pending. With nothing pending this
                        // report changes nothing.
                        if (this.Version == this.DownloadedVersion)
                        {
                            this.setDeviceState(this.DeviceState, FWUpdateSubstate.R_IDLE, "SUCCESS");
                            this.ProgressPercentage = 0;
                        }
                        else
                        {
                            this.setDeviceState(this.DeviceState, FWUpdateSubstate.R_ERROR, "FAILED");
                            this.ProgressPercentage = 0;
                        }
                        this.DownloadedVersion = string.Empty;
                    }
                }
            }
        }
  
        /// <summary>
        /// Every TFTP event is logged, but an event changes state only in S_DOWNLOADING. A safe
        /// download is a series of up to MAX_RETRY (3) transfers, and m_TftpDownloadCount counts
        /// the started ones to place progress and to recognise the final completion.
        /// </summary>
        internal void OnTftpReadOperation(FtpNotification.eTransferState state, string statusInfo, string targetPath, int progressPercentage)
        {
            string message = string.Format("TFTP Read: {0}, Status={1}", targetPath, statusInfo);
            WriteLog(message);

            // Events that arrive after the device has left S_DOWNLOADING, for example after a
            // timeout, are ignored here.
            if (this.DeviceSubstate == FWUpdateSubstate.S_DOWNLOADING)
            {
                switch (state)
                {
                    case FtpNotification.eTransferState.Started:
                        this.m_TftpDownloadCount += 1;
                        // A started transfer whose path contains "cramfs" moves the counter
                        // straight to MAX_RETRY, so its completion is treated as the last one and
                        // the device moves on to UPDATING.
                        if (targetPath.Contains("cramfs"))
                            if (this.m_TftpDownloadCount < MAX_RETRY)
                            {
                                // Temporal Fixup Measure: (Jira Plataform #63184)
                                // Restarted transfers for cramfs files generates
                                // resend os block #2, then file saved to the TFTP SERVER
                                // is larger than the sent one.
                                this.m_TftpDownloadCount = MAX_RETRY;
                            }
                        break;
                    case FtpNotification.eTransferState.Progress:
                        // Each TFTP transfer gets a third of the bar. The base is 1 +
                        // (m_TftpDownloadCount - 1) * 33, and the transfer's own progress divided
                        // by MAX_RETRY is added to it. Example: the second transfer at 60% shows
                        // 34 + 20 = 54, and the third at 90% shows 67 + 30 = 97.
                        int progressBase = (1 + (this.m_TftpDownloadCount * 33)) - 33;
                        this.ProgressPercentage = progressBase + (progressPercentage / MAX_RETRY);
                        break;
                    // A non-final completion sets the base for the next transfer; after the first
                    // it is 1 + 33 = 34. After the final one the device leaves the TFTP registry
                    // and enters UPDATING at 0%. SendCommandOnSAFE_DOWNLOAD then shows time
                    // elapsed since StartUpdateTime.
                    case FtpNotification.eTransferState.Completed:
                        if (this.m_TftpDownloadCount < MAX_RETRY)
                        {
                            this.ProgressPercentage = 1 + (this.m_TftpDownloadCount * 33);
                        }
                        else
                        {
                            FWUpdateManager.Instance.registerDeviceForTftpUpdate(this, false);
                            this.ProgressPercentage = 0;
                            setDeviceState(DeviceState, FWUpdateSubstate.UPDATING);
                        }
                        break;
                    // Cancelled and every other state are handled alike: the device is
                    // unregistered and marked DOWNLOAD_ERROR, which CLEAR_WARNING later cancels
                    // and reboots.
                    case FtpNotification.eTransferState.Cancelled:
                    default:
                        FWUpdateManager.Instance.registerDeviceForTftpUpdate(this, false);
                        setDeviceState(DeviceState, FWUpdateSubstate.DOWNLOAD_ERROR);
                        break;
                }
            }
        }

        /// <summary>  // Pending to confirm.
        /// Informs if the remote device has a job in progress.
        /// This detects pending jobs started by other managers.
        /// </summary>
        internal bool isJobRunning
        {
            // For each manager phase, lists the substates that mean a job is still running on this
            // device. IDLE, WARNING and any other unlisted phase report no job. Error substates
            // count as running only during CLEAR_WARNING, where they are being recovered.
            get
            {
                bool response;

                switch (DeviceState)
                {
                    case FWUpdateState.SAFE_DOWNLOAD:
                        response =
                                (DeviceSubstate == FWUpdateSubstate.S_DOWNLOAD_RETRY
                                || DeviceSubstate == FWUpdateSubstate.S_DOWNLOAD_SET
                                || DeviceSubstate == FWUpdateSubstate.S_DOWNLOAD_READY
                                || DeviceSubstate == FWUpdateSubstate.S_UPDATE_SETTING
                                || DeviceSubstate == FWUpdateSubstate.S_DOWNLOADING
                                || DeviceSubstate == FWUpdateSubstate.DOWNLOAD_SET
                                || DeviceSubstate == FWUpdateSubstate.DOWNLOADING);
                        break;
                    case FWUpdateState.SMART_UPDATE:
                        response =
                                (DeviceSubstate == FWUpdateSubstate.DOWNLOAD_RETRY
                                || DeviceSubstate == FWUpdateSubstate.DOWNLOAD_SET
                                || DeviceSubstate == FWUpdateSubstate.DOWNLOADING
                                || DeviceSubstate == FWUpdateSubstate.DOWNLOAD_COMPLETED
                                || DeviceSubstate == FWUpdateSubstate.UPDATE_SETTING
                                || DeviceSubstate == FWUpdateSubstate.UPDATING);
                        break;
                    case FWUpdateState.APPLY_FLEX_OPT:
                        response =
                                (DeviceSubstate == FWUpdateSubstate.FLEXOPTIONS_SETTING);
                        break;
                    case FWUpdateState.CLEAR_WARNING:
                        response =
                                (DeviceSubstate == FWUpdateSubstate.DOWNLOAD_ERROR
                                || DeviceSubstate == FWUpdateSubstate.COMMAND_ERROR
                                || DeviceSubstate == FWUpdateSubstate.DEVICE_ERROR
                                || DeviceSubstate == FWUpdateSubstate.R_ERROR
                                || DeviceSubstate == FWUpdateSubstate.CANCEL_RETRY
                                || DeviceSubstate == FWUpdateSubstate.CANCEL_SET
                                || DeviceSubstate == FWUpdateSubstate.CANCEL_CONFIRMED
                                || DeviceSubstate == FWUpdateSubstate.REBOOT_SET);
                        break;
                    case FWUpdateState.SRV_MONITOR:
                        response =
                                (DeviceSubstate == FWUpdateSubstate.R_DOWNLOADING
                                || DeviceSubstate == FWUpdateSubstate.R_UPDATING);
                        break;
                    // WARNING falls through to this default as well, so error substates shown
                    // under WARNING never count as running jobs.
                    case FWUpdateState.IDLE:
                    default:
                        response = false;
                        break;
                }

                return response;
            }
        }

		/// <summary>
		/// True while the device is inactive and fewer than three attempts have failed.
		/// RetryCounter grows only through failed sends, and a successful send ends inactivity, so
		/// an inactive device leaves UNKNOWN after its third consecutive failed send.
		/// </summary>
		bool isStatusUNKNOWN()
		{
            return this.IsInactive && RetryCounter < MAX_RETRY; // unknown after reboot for a while
		}

        /// <summary>
        /// Example: three failed sends in a row bring m_txErrorCounter to 3 and DEAD. A successful
        /// send or any parsed reply in between resets it to 0.
        /// </summary>
        bool isStatusDEAD()
		{
			// Error conditions are checked on an independent counter
            return m_txErrorCounter >= MAX_RETRY || m_rxErrorCounter >= MAX_RETRY; // device not responding anymore
		}

		/// <summary>
		///  Pending to check ... with (possible) new states, simplifies a lot FWxxx.cs code
		/// </summary>
		internal void
        UpdateDeviceStatus()
		{
			// Checks in priority order: UNKNOWN, then DEAD, then the substate's own status. For
			// idle-like substates a pending reply keeps the previous Status, so a device does not
			// flip to ALIVE between request and answer.
			lock(m_thisLock)
			{
                switch (DeviceSubstate)
				{
                    // Inactive device
                    case FWUpdateSubstate.DEVICE_ERROR:
                    case FWUpdateSubstate.COMMAND_ERROR:
                    case FWUpdateSubstate.DOWNLOAD_ERROR:
                    case FWUpdateSubstate.R_ERROR:
						Status = eDeviceStatus.ERROR;
						break;
					
                    // Waiting - UNKNOWN/ERROR else
					case FWUpdateSubstate.IDLE:
					case FWUpdateSubstate.DOWNLOAD_DELAYED:
                    case FWUpdateSubstate.UPDATE_COMPLETED:
                    case FWUpdateSubstate.TRANSITION_COMPLETED:
                    case FWUpdateSubstate.FLEXOPTIONS_COMPLETED:
                        // Idle-like substates also include the completed outcomes, so a finished
                        // update shows ALIVE and not WORKING.
                        if (isStatusUNKNOWN())
                            Status = eDeviceStatus.UNKNOWN;
                        else if (isStatusDEAD())
                            Status = eDeviceStatus.DEAD;
                        else if (this.IsWaitingForResponse == false)
                            Status = eDeviceStatus.ALIVE;
                        // While waiting for a response the current status is kept

						break;

                    // DOWNLOAD_COMPLETED ... request update
					case FWUpdateSubstate.DOWNLOAD_COMPLETED:
						// A completed download counts as WORKING while the device is in any phase
						// other than IDLE. In IDLE it is ALIVE once no reply is pending.
						if (isStatusUNKNOWN())
							Status = eDeviceStatus.UNKNOWN;
						else if (isStatusDEAD())
							Status = eDeviceStatus.DEAD;
                        else if (this.DeviceState != FWUpdateState.IDLE)
							Status = eDeviceStatus.WORKING;
						else if (this.IsWaitingForResponse == false)
							Status = eDeviceStatus.ALIVE;

						break;
						
					// working states orders, confirm commands, etc
					case FWUpdateSubstate.S_DOWNLOAD_RETRY:
					case FWUpdateSubstate.S_DOWNLOAD_SET:
					case FWUpdateSubstate.S_DOWNLOAD_READY:
					case FWUpdateSubstate.S_UPDATE_SETTING:
					case FWUpdateSubstate.DOWNLOAD_RETRY:
					case FWUpdateSubstate.DOWNLOAD_SET:
					case FWUpdateSubstate.DOWNLOADING:
                    case FWUpdateSubstate.CANCEL_RETRY:
                    case FWUpdateSubstate.CANCEL_SET:
                    case FWUpdateSubstate.CANCEL_CONFIRMED:
                    case FWUpdateSubstate.REBOOT_SET:
					case FWUpdateSubstate.UPDATE_SETTING:
                    case FWUpdateSubstate.FLEXOPTIONS_SETTING:
						if (isStatusUNKNOWN())
							Status = eDeviceStatus.UNKNOWN;
						else if (isStatusDEAD())
							Status = eDeviceStatus.DEAD;
						else
							Status = eDeviceStatus.WORKING;
						break;

					// those are not used in this class
					case FWUpdateSubstate.R_IDLE:
						// The reflected substates map straight to ALIVE or DEAD without the
						// counter checks, because their values come from pings and reflected
						// status rather than from protocol sends.
						Status = eDeviceStatus.ALIVE;
						break;
					case FWUpdateSubstate.R_DEAD:
						Status = eDeviceStatus.DEAD;
						break;

                    // Local Download continue ... Xxxx updating. Pending to split TRANSFORMING = LOCAL, UPDATING = REFLECTIVE
                    case FWUpdateSubstate.S_DOWNLOADING:
                    case FWUpdateSubstate.UPDATING:
                    case FWUpdateSubstate.R_DOWNLOADING:
                    case FWUpdateSubstate.R_UPDATING:
                        Status = eDeviceStatus.WORKING;
                        break;

                    // Any substate not listed falls back to UNKNOWN.
                    default:
                        Status = eDeviceStatus.UNKNOWN;
                        break;
                }
			}
		}

        /// <summary>
        /// Check for the responses coming from the device
        /// </summary>
        /// <param name="message"></param>
        internal void GetResponseHandling(string message)
        {
            // The raw text is logged before parsing. LoadXml runs outside the try block, so a
            // malformed message throws to the caller, and no counter is reset and no Status is
            // recomputed.
            WriteLog("Rx " + message, Log.eVerbosity.NORMAL);

            XmlDocument xml = new XmlDocument();
            // Parsing happens before the lock is taken, so the device is held only while the reply
            // is interpreted.
            xml.LoadXml(message);

            lock (m_thisLock)
            {
                try
                {
                    // The substate at arrival decides how a reply is read. The same get-status
                    // text therefore means different things: COMPLETED leads to S_DOWNLOAD_READY
                    // in S_DOWNLOAD_SET but to DOWNLOAD_COMPLETED in DOWNLOAD_SET.
                    switch (DeviceSubstate)
                    {
                        case FWUpdateSubstate.IDLE:
                            this.GetResponse_IDLE(xml);
                            break;
                        case FWUpdateSubstate.S_DOWNLOAD_SET:
                            GetResponse_S_DOWNLOAD_SET(xml);
                            break;
                        case FWUpdateSubstate.DOWNLOAD_SET:
                            GetResponse_DOWNLOAD_SET(xml);
                            break;
                        case FWUpdateSubstate.DOWNLOADING:
                            GetResponse_DOWNLOADING(xml);
                            break;
                        case FWUpdateSubstate.CANCEL_SET:
                            GetResponse_CANCEL_SET(xml);
                            break;
                        case FWUpdateSubstate.DOWNLOAD_ERROR:
                            GetResponse_DOWNLOAD_ERROR(xml);
                            break;
                        case FWUpdateSubstate.S_UPDATE_SETTING:
                            GetResponse_S_UPDATE_SETTING(xml);
                            break;
                        case FWUpdateSubstate.UPDATE_SETTING:
                            GetResponse_UPDATE_SETTING(xml);
                            break;
						case FWUpdateSubstate.UPDATING:
							this.GetResponse_UPDATING(xml);
							break;
						case FWUpdateSubstate.FLEXOPTIONS_SETTING:
							this.GetResponse_FLEXOPTIONS_SETTING(xml);
							break;
						case FWUpdateSubstate.S_DOWNLOAD_READY:   // No response expected
							break;
						case FWUpdateSubstate.S_DOWNLOADING:
							break;
						case FWUpdateSubstate.DOWNLOAD_RETRY: // No response expected
							break;
						case FWUpdateSubstate.DOWNLOAD_COMPLETED: // No response expected
							break;
						case FWUpdateSubstate.CANCEL_RETRY: // No response expected
							break;
						case FWUpdateSubstate.CANCEL_CONFIRMED: // No response expected
							break;
						case FWUpdateSubstate.REBOOT_SET: // No response expected
							break;
						default:
                            break;
                    }

                    // Any parsed reply, even one for a substate that expects none, counts as proof
                    // of contact: the retry and error counters reset and waiting ends. If a
                    // handler throws, these resets are skipped, but the finally block still
                    // recomputes Status.
                    this.RetryCounter = 0;
                    m_txErrorCounter = 0;
                    m_rxErrorCounter = 0;
					m_waitingForResponse = false;
                }
                catch (Exception e)
                {
					Utils.LogException(e);
				}
                finally
                {
                    this.UpdateDeviceStatus();
                }
			}
        }
     
        // Reflective devices only
        internal void RefreshStatus()
        {
            // Reads the manager's reflected status for this MAC. A blank result returns at once
            // and leaves counters and LastRefreshTime as they were. Example:
            // "D|RUNNING|45.5|2.1|x" selects the downloading handler with values RUNNING, 45.5,
            // 2.1 and x.
            string status = FWUpdateManager.Instance.GetReflectedStatus(this.MacAddr);
            if (!string.IsNullOrWhiteSpace(status))
            {
                WriteLog("SR " + status, Log.eVerbosity.NORMAL);
                // The list is built from the split so RemoveAt can drop the mode token. Each
                // handler then reads its fields from index 0.
                List<string> values = new List<string>(status.Split('|'));
                if (values.Count > 0)
                {
                    string mode = values[0].ToUpper().Trim();
                    values.RemoveAt(0);

                    try
                    {
						// SR1 			= IDLE 					(SRV MONITOR)
						// SR2|...|...	= DOWNLOADING|...|...	(SRV MONITOR)
						// SR3|...		= UPD START				(SRV MONITOR)
						// SR3|...|...	= UPDATING|...|...		(SRV MONITOR)
                        if (mode.StartsWith("I"))
                        {
                            this.GetResponse_REFLECTED_IDLE(values);
                        }
                        else if (mode.StartsWith("D"))
                        {	// DOWNLOADING
                            this.GetResponse_REFLECTED_DOWNLOADING(values);
                        }
                        else if (mode.StartsWith("U"))
                        { //UPDATING/UPDATED/STARTED
                            this.GetResponse_REFLECTED_UPDATING(values);
                        }
                    }
                    catch
                    {
                        //NU
                    }
                    finally
                    {
                        // An unknown first letter or a handler exception still counts as contact:
                        // LastRefreshTime is stamped and the counters are cleared. The stamp also
                        // postpones the next ping check in OFF mode.
                        this.LastRefreshTime = DateTime.Now;
                        RetryCounter = 0;
                        m_txErrorCounter = 0;
                        m_rxErrorCounter = 0;
                        m_waitingForResponse = false;
                        this.UpdateDeviceStatus();
                    }
                }
            }
        }

        /// <summary>
        /// DevType is cast to the wrapper's multicast device type without a check. A nonzero result
        /// from PingDevice counts as reachable, and the raw result is logged.
        /// </summary>
        public bool Ping(string localMac, int timeoutMsec)
        {
            UPTK_Extension.UPTK_Extension_Wrapper.McastDevType mDevType = (UPTK_Extension.UPTK_Extension_Wrapper.McastDevType)this.DevType;
            // An empty string is passed for the third argument, and the wait is bounded by
            // timeoutMsec, 1000 ms in the callers here.
            int result = UPTK_Extension.UPTK_Extension_Wrapper.PingDevice(localMac, this.MacAddr, string.Empty, mDevType, timeoutMsec);
            WriteLog("Ping = " + result.ToString());
            return (result != 0);
        }

        /// <summary>
        /// Changes device state at step-1
        /// And causes TX of device message at step-2
        /// Checks device response status
        /// </summary>
        /// <param name="ManagerState"></param>
        /// <returns>
        /// True if a command was issued or a response is awaited.
        /// </returns>
        internal bool SendCommandHandling(string localMac, FWUpdateState ManagerState)
        {
            // The order of the branches matters. Rebooting, a missing MAC, OFF and PROTECTED
            // polling all return before any checked or inactive logic, so in those cases no
            // protocol command is sent and the result stays false.
            bool requestStatus = false;

            lock (m_thisLock)
            {
				// Turns clearer if polling is performed with conditional code (not pure if/elseif)
                try
				{
                    // While the reboot window lasts, the device is left untouched: no sends, no
                    // counter changes and no Status update.
                    if (this.Rebooting == true)
                    {
                        WriteLog("Polling skipped (Rebooting)", Log.eVerbosity.NORMAL);
                        return requestStatus;
                    }
                    
                    // At this point device is not rebooting - if its MacAddress is missing we're done here
                    else if (string.IsNullOrWhiteSpace(this.MacAddr))
                    {
						WriteLog("Polling skipped (MAC Missing)", Log.eVerbosity.NORMAL);
                        this.SetInactive(FWUpdateState.IDLE, FWUpdateSubstate.IDLE);
                        return requestStatus;
                    }
                    // Polling OFF, so device status is handled internally
                    // From "IDLE" we can check for R_FUP operation
                    else if (Polling == ePollingMode.OFF)
                    {
                        // In OFF mode each poll reads the reflected status first. RefreshStatus
                        // stamps LastRefreshTime whenever the manager has a status, so the ping
                        // below runs only while no reflected status is available.
                        RefreshStatus();
                        if (this.DeviceSubstate == FWUpdateSubstate.IDLE 
                        || this.DeviceSubstate == FWUpdateSubstate.R_IDLE
                        || this.DeviceSubstate == FWUpdateSubstate.R_DEAD)
                        {
                            // Example: with no reflected status for 5 s, a successful ping gives
                            // R_IDLE and a failed one R_DEAD. Both go through SetInactive, which
                            // also clears the counters.
                            if (Utils.TimeElapsed(this.LastRefreshTime, CHECK_ALIVE_RETRY_TIME))
                            {
                                WriteLog("Polling mode = OFF: Checking device activity", Log.eVerbosity.NORMAL);
                                if (Ping(localMac, 1000))
                                {
                                    this.SetInactive(FWUpdateState.IDLE, FWUpdateSubstate.R_IDLE);
                                }
                                else
                                {
                                    this.SetInactive(FWUpdateState.IDLE, FWUpdateSubstate.R_DEAD);

                                }
                                this.LastRefreshTime = DateTime.Now; 
                            }
                        }
                        else if (this.DeviceSubstate == FWUpdateSubstate.R_UPDATING)
                        {
                            WriteLog("Polling mode = OFF: Checking update result", Log.eVerbosity.NORMAL);
                            // Version here comes from reflected data. Once it equals the announced
                            // version, the update is treated as finished.
                            if (this.Version == this.DownloadedVersion)
                            {
                                this.ProgressPercentage = 0;
                                setDeviceState(this.DeviceState, FWUpdateSubstate.R_IDLE, "SUCCESS");
                            }
                            else
                            {
                                this.ProgressPercentage = Utils.PercentageElapsedTime(this.StartUpdateTime, UPDATE_TO_ALIVE_TIME);
                            }
                        }

                        return requestStatus;
                    }

                    // Polling PROTECTED, device status is checked internally
                    // From "IDLE" we can check for R_FUP or trigger upgrade process
                    else if (Polling == ePollingMode.PROTECTED)
                    {
                        // Checked devices are only pinged, never sent commands. Unchecked devices
                        // are reset to IDLE on every poll.
                        if (Checked)
                        {
							if ( (this.DeviceSubstate == FWUpdateSubstate.IDLE || this.DeviceSubstate == FWUpdateSubstate.R_IDLE || this.DeviceSubstate == FWUpdateSubstate.R_DEAD) 
							          && Utils.TimeElapsed(this.LastRefreshTime, CHECK_ALIVE_RETRY_TIME) )
							{
								WriteLog("Polling mode = PROTECTED: Checking device activity", Log.eVerbosity.NORMAL);
								if (Ping(localMac, 1000))
								{
									this.SetInactive(FWUpdateState.IDLE, FWUpdateSubstate.R_IDLE);
								}
								else
								{
									this.SetInactive(FWUpdateState.IDLE, FWUpdateSubstate.R_DEAD);

								}
								this.LastRefreshTime = DateTime.Now; 
							}
						}
						else
						{
							// SetInactive clears LastTxTime, so an unchecked device remains
							// inactive until a later poll in FULL mode sends successfully.
							this.SetInactive(FWUpdateState.IDLE, FWUpdateSubstate.IDLE);
						}
                        return requestStatus;
					}
                    else if (!Checked)
                    {
                        // Reached only in the remaining polling modes. An unchecked device drops
                        // out of any phase and returns false without sending.
                        this.SetInactive(FWUpdateState.IDLE, FWUpdateSubstate.IDLE);
                        return requestStatus;
                    }
                    else if (this.IsInactive)  // tries reestablishing communications
                    {
                        WriteLog("Polling mode = FULL: SendCommand skipped (Inactive device)", Log.eVerbosity.NORMAL);
                        // The phase switch happens first. Because requestStatus is still false,
                        // the get-status probe below then runs, and a successful send stamps
                        // LastTxTime and ends inactivity.
                        doSafeSwitch(ManagerState);
                    }
                    else if ( !this.IsWaitingForResponse )
                    {
                        // A new step runs only when no reply is pending. Each SendCommandOn method
                        // advances its phase and returns whether it sent something or is waiting,
                        // and false lets the activity probe below run.
                        switch (ManagerState)
                        {
                            case FWUpdateState.IDLE:
                                WriteLog("Polling mode = FULL: SendCommand(IDLE)", Log.eVerbosity.NORMAL);
                                requestStatus = this.SendCommandOnIDLE(localMac);
                                break;
                            case FWUpdateState.WARNING:
                                WriteLog("Polling mode = FULL: SendCommand(WARNING)", Log.eVerbosity.NORMAL);
                                requestStatus = this.SendCommandOnWARNING(localMac);
                                break;
                            case FWUpdateState.SAFE_DOWNLOAD:
                                WriteLog("Polling mode = FULL: SendCommand(SAFE_DOWNLOAD)", Log.eVerbosity.NORMAL);
                                requestStatus = this.SendCommandOnSAFE_DOWNLOAD(localMac);
                                break;
                            case FWUpdateState.SMART_UPDATE:
                                WriteLog("Polling mode = FULL: SendCommand(SMART_UPDATE)", Log.eVerbosity.NORMAL);
                                requestStatus = this.SendCommandOnSMART_UPDATE(localMac);
                                break;
                            case FWUpdateState.CLEAR_WARNING:
                                WriteLog("Polling mode = FULL: SendCommand(CLEAR_WARNING)", Log.eVerbosity.NORMAL);
                                requestStatus = this.SendCommandOnCLEAR_WARNING(localMac);
                                break;
                            case FWUpdateState.APPLY_FLEX_OPT:
                                WriteLog("Polling mode = FULL: SendCommand(APPLY_FLEX_OPT)", Log.eVerbosity.NORMAL);
                                requestStatus = this.SendCommandOnSETTING_FLEX_CONF(localMac);
                                break;
                            default:
                                WriteLog("Polling mode = FULL: SendCommand(INVALID_STATE)", Log.eVerbosity.NORMAL);
                                break;
                        }
                    }
					else
					{
						// waiting for response ... if it doesn't come we will assume device is dead
						if(Utils.TimeElapsed(this.LastTxTime, DEAD_TIME))
						{
						    // Example: a get-status sent at t = 0 with no reply by t = 5 s
						    // increments this counter, and after three such polls isStatusDEAD
						    // reports DEAD. The phase is then switched, and the probe below sends
						    // again once its throttle allows.
						    this.m_rxErrorCounter++;
                            WriteLog("Missing response error " + this.m_rxErrorCounter.ToString(), Log.eVerbosity.NORMAL);
                            doSafeSwitch(ManagerState);
					    }
						else	// Waits device response
						{
							// Check if this is the correct place ....
							WriteLog("Polling mode = FULL: Waiting for response", Log.eVerbosity.NORMAL);
							requestStatus = true;
						}
					}
					
					// At this point if wasn't an active FUP step, will check for device ALIVE / DEAD condition
					if(requestStatus == false)
					{
					    WriteLog("Polling mode = FULL: Checking device activity", Log.eVerbosity.NORMAL);
						// The probe is throttled by CHECK_ALIVE_RETRY_TIME since LastRetryTime,
						// and true is reported whether or not a message was actually sent during
						// this call.
						this.retryGetStatus(localMac, CHECK_ALIVE_RETRY_TIME, true );
						requestStatus = true;
					}

                    this.UpdateDeviceStatus();
				}
				catch(Exception e)
				{
					// Exceptions are logged and swallowed. requestStatus keeps the value it had
					// when the exception was thrown, and the Status recomputation at the end of
					// the try is skipped.
					WriteLog("Polling exception", Log.eVerbosity.NORMAL);
					Utils.LogException(e);
				}
			}

            return requestStatus;
        }

		/// <summary>
		/// Moves the device into the manager's phase without touching the substate. The one
		/// exception is a device in ERROR entering CLEAR_WARNING, which is reset to IDLE. Devices
		/// whose Status is UNKNOWN are left alone until their status resolves.
		/// </summary>
		internal void doSafeSwitch(FWUpdateState ManagerState)
		{
			// May apply to both ERROR status in FullFUP mode
			if(Status == eDeviceStatus.ERROR && ManagerState == FWUpdateState.CLEAR_WARNING)
			{
				// The reset depends on Status, which may lag behind the substate until
				// UpdateDeviceStatus runs again.
				setDeviceState(ManagerState, FWUpdateSubstate.IDLE, "ERROR CLEARED");
			}
			// May apply to all substatus in FullFUP mode
			else if(this.Status != eDeviceStatus.UNKNOWN)
			{
                // Switch mode keeping the current substate
                setDeviceState(ManagerState, this.DeviceSubstate, "PHASE SWITCH");
			}
		}

		/// <summary>
		/// Changes device state and substate, logging the transition
		/// </summary>
		internal void setDeviceState(FWUpdateState state, FWUpdateSubstate substate, string detail = "")
		{
			// Assigns both values and logs at RELEVANT verbosity only when one of them differs, so
			// a call with the same pair and a new detail is silent. Status is not recomputed here;
			// the callers rely on a later UpdateDeviceStatus.
			lock (m_thisLock)
			{
                // This check also means that re-entering the current state does not raise property
                // notifications again.
                if (state != DeviceState || substate != DeviceSubstate)
                {
                    this.DeviceState = state;
                    this.DeviceSubstate = substate;
                    string strState;

                    if(string.IsNullOrWhiteSpace(detail))
                        strState = string.Format("{0} - {1}", DeviceState.ToString(), DeviceSubstate.ToString());
                    else 
                        strState = string.Format("{0} - {1} ({2})", DeviceState.ToString(), DeviceSubstate.ToString(), detail);
                    WriteLog(strState, Log.eVerbosity.RELEVANT);
                }
            }
		}

        #region SendCommandHandling for State IDLE
        /// <summary>
        /// Keeps the download substates and CANCEL_SET so their replies still reach the matching
        /// handler, and resets everything else to IDLE. A get-status expecting a reply is sent in
        /// every case, so the result is true.
        /// </summary>
        private bool SendCommandOnIDLE(string localMac)
        {
            bool result = false;
            //  Device states != FSM_IDLE not in idle manager mode ... triggers error
            switch (this.DeviceSubstate)
            {
                case FWUpdateSubstate.IDLE:
                case FWUpdateSubstate.DOWNLOAD_SET:
                case FWUpdateSubstate.DOWNLOADING:
                case FWUpdateSubstate.DOWNLOAD_COMPLETED:
                case FWUpdateSubstate.CANCEL_SET:
                    // Only the phase changes here. setDeviceState logs when the phase was not
                    // already IDLE.
                    setDeviceState(FWUpdateState.IDLE, this.DeviceSubstate);
                    this.sendGetStatus(localMac, true, 1);
                    result = true;
                    break;

                default:
                    setDeviceState(FWUpdateState.IDLE, FWUpdateSubstate.IDLE);
                    this.sendGetStatus(localMac, true, 1);
                    result = true;
                    break;
            }
            return result;
        }
        #endregion

        #region SendCommandHandling for State WARNING
        /// <summary>
        /// Like the IDLE phase, except that error substates are kept and get no command. The error
        /// stays visible for CLEAR_WARNING, and the false result lets the activity probe in
        /// SendCommandHandling run.
        /// </summary>
        private bool SendCommandOnWARNING(string localMac)
        {
            bool result = false;
            switch (this.DeviceSubstate)
            {
                case FWUpdateSubstate.IDLE:
                    setDeviceState(FWUpdateState.WARNING, this.DeviceSubstate);
                    this.sendGetStatus(localMac, true, 1);
                    result = true;
                    break;
                case FWUpdateSubstate.DOWNLOAD_SET:
                case FWUpdateSubstate.DOWNLOADING:
                case FWUpdateSubstate.DOWNLOAD_COMPLETED:
                case FWUpdateSubstate.CANCEL_SET:
                    setDeviceState(FWUpdateState.WARNING, this.DeviceSubstate);
                    this.sendGetStatus(localMac, true, 1);
                    result = true;
                    break;
                case FWUpdateSubstate.DEVICE_ERROR:
                case FWUpdateSubstate.COMMAND_ERROR:
                case FWUpdateSubstate.DOWNLOAD_ERROR:
                    // No get-status is sent, so an error substate is never overwritten by a reply
                    // during WARNING.
                    setDeviceState(FWUpdateState.WARNING, this.DeviceSubstate);
                    break;
                default:
                    // Initiates
                    setDeviceState(FWUpdateState.WARNING, FWUpdateSubstate.IDLE);
                    this.sendGetStatus(localMac, true, 1);
                    result = true;
                    break;
            }
            return result;
        }
        #endregion
        #region SendCommandHandling for State SAFE_DOWNLOAD
        private bool SendCommandOnSAFE_DOWNLOAD(string localMac)
        {
            // The first call, made while the phase differs, chooses the path, and later calls
            // drive the substate. Every branch of the first call returns true except a missing
            // FUP.
            if (this.DeviceState != FWUpdateState.SAFE_DOWNLOAD)   // Initial step
            {
                this.ProgressPercentage = 0;
                // TFTP clients are driven by this manager. Devices with any other protocol are
                // parked or left to finish a download already under way.
                if (this.IsTftpClient)
                {
                    string fupVersion = GetLocalFupInfo().FileVersion;
                    if (string.IsNullOrWhiteSpace(fupVersion))	// fup 
                    {
                        setDeviceState(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.COMMAND_ERROR, "FUP NOT AVAILABLE");
                        return false;
                    }
                    else if (fupVersion.Equals(this.Version))
                    {
                        // Example: local FUP "2.1" with Version "2.1" ends at once with no
                        // download.
                        setDeviceState(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.UPDATE_COMPLETED, "NO ACTION NEEDED");
                    }
                    else if (this.sendStartDownload(localMac, 1) == true)
                    {
                        setDeviceState(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.S_DOWNLOAD_SET);
                    }
                    else
                    {
                        setDeviceState(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.S_DOWNLOAD_RETRY);
                    }
                }
                else
                {
                    // Colletive Update - Pending to refine what happens here ...
                    // The device may:
                    //  1 - be getting an other FUP operation (SAFE) ... DOWNLOADING in progress or COMPLETED
                    //      ... or not
                    //  2 - be idle but still not processed by the manager (free the device)
                    //  3 - Join him once the upgrade is completed ... OR
                    //  4 - receive upgrade command from this manager
                    //  5 - Other CASES IN PIPELINE
                    if (this.DeviceSubstate == FWUpdateSubstate.DOWNLOADING 
                        || this.DeviceSubstate == FWUpdateSubstate.DOWNLOAD_COMPLETED)
                    {
                        // A device already downloading or holding a finished download keeps that
                        // substate under the new phase, so its replies keep reaching the right
                        // handler.
                        setDeviceState(FWUpdateState.SAFE_DOWNLOAD, this.DeviceSubstate, "PHASE SWITCH");
                    }
                    else
                    {
                        // DOWNLOAD_DELAYED is one of the two entry substates accepted by
                        // SendCommandOnSMART_UPDATE.
                        setDeviceState(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.DOWNLOAD_DELAYED);
                    }
                }
                return true;
            }
            else
            {
                switch (this.DeviceSubstate)
                {
                    // A failed first send lands here. retryStartDownload tries again every
                    // COMMAND_RETRY_TIME (5 s) with RetryCounter set to 2 and then 3 on failures,
                    // so COMMAND_ERROR follows after three failed attempts in all.
                    case FWUpdateSubstate.S_DOWNLOAD_RETRY:
                        if (this.retryStartDownload(localMac, COMMAND_RETRY_TIME) == true)
                        {
                            setDeviceState(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.S_DOWNLOAD_SET);
                        }
                        else if (this.RetryCounter >= MAX_RETRY)
                        {
                            setDeviceState(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.COMMAND_ERROR, "UNABLE TO UPDATE");
                        }
                        break;
                    case FWUpdateSubstate.S_DOWNLOAD_SET:
                        this.sendGetStatus(localMac, true, 1);
                        break;
                    // This step runs once GetResponse_S_DOWNLOAD_SET has seen COMPLETED. The
                    // substate changes before the send, so the reply reaches
                    // GetResponse_S_UPDATE_SETTING.
                    case FWUpdateSubstate.S_DOWNLOAD_READY:
                        this.ProgressPercentage = 1;    //  Shows 1% since 0% is leaved for downloading info
                        setDeviceState(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.S_UPDATE_SETTING);
                        this.sendStartUpdate(localMac, 1);
                        break;
                    // sendStartUpdate expects a reply, and SendCommandHandling does not call this
                    // method while it waits. This branch runs after a missing reply or a failed
                    // send, and retries every 5 s until RetryCounter reaches 3.
                    case FWUpdateSubstate.S_UPDATE_SETTING:
                        if (this.RetryCounter >= MAX_RETRY)
                        {
                            setDeviceState(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.COMMAND_ERROR, "UNABLE TO UPDATE");
                        }
                        // Waiting for response only for limited interval ...
                        else
                        {
                            this.retryStartUpdate(localMac, COMMAND_RETRY_TIME);
                        }
                        break;
                    // The limit counts from StartUpdateTime, which was stamped when the
                    // start-update command was sent, and MAXSAFE_DOWNLOAD_TIME (5 min) covers all
                    // TFTP transfers together. On expiry the device is unregistered from TFTP
                    // updates.
                    case FWUpdateSubstate.S_DOWNLOADING:
                        if (Utils.TimeElapsed(this.StartUpdateTime, MAXSAFE_DOWNLOAD_TIME))
                        {
                            this.ProgressPercentage = 0;
                            setDeviceState(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.COMMAND_ERROR, "DOWNLOAD TIME OUT");
                            FWUpdateManager.Instance.registerDeviceForTftpUpdate(this, false);
                        }
                        break;
                    case FWUpdateSubstate.DOWNLOADING:
                        this.sendGetStatus(localMac, true, 1);
                        break;
                    case FWUpdateSubstate.UPDATING:
                        this.ProgressPercentage = Utils.PercentageElapsedTime(this.StartUpdateTime, UPDATE_TO_ALIVE_TIME);
                        break;
                    // Finished, parked and error substates need no command, but returning true
                    // stops SendCommandHandling from adding its activity probe.
                    case FWUpdateSubstate.DEVICE_ERROR:
                    case FWUpdateSubstate.COMMAND_ERROR:
                    case FWUpdateSubstate.DOWNLOAD_DELAYED:
                    case FWUpdateSubstate.DOWNLOAD_COMPLETED:
                    case FWUpdateSubstate.DOWNLOAD_ERROR:
                    case FWUpdateSubstate.UPDATE_COMPLETED:
                    case FWUpdateSubstate.TRANSITION_COMPLETED:
                        break;
                    // A substate not listed returns false, so SendCommandHandling probes with
                    // get-status instead.
                    default:
                    return false;
                }
                return true;
            }   // else
        }
        #endregion

        #region SendCommandHandling for State SMART_UPDATE
        private bool SendCommandOnSMART_UPDATE(string localMac)
        {
            // The first call continues only from DOWNLOAD_DELAYED or DOWNLOAD_COMPLETED; any other
            // substate is just relabelled with the new phase. The checks run in order: a FUP
            // exists, the base versions are equal, the version is already installed, the file is
            // already downloaded, and otherwise a new download starts.
            if (this.DeviceState != FWUpdateState.SMART_UPDATE)   // Initial step
            {
                // A TFTP client in a SAFE_DOWNLOAD outcome such as UPDATE_COMPLETED is therefore
                // only relabelled here, not updated again.
                if (this.DeviceSubstate == FWUpdateSubstate.DOWNLOAD_DELAYED
                    || this.DeviceSubstate == FWUpdateSubstate.DOWNLOAD_COMPLETED)
                {
                    string fupVersion = GetLocalFupInfo().FileVersion;
					string fupVersionBase = GetLocalFupInfo().BuildVersionBase;
                    if (string.IsNullOrWhiteSpace(fupVersion))	// fup 
                    {
                        setDeviceState(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.COMMAND_ERROR, "FUP NOT AVAILABLE");
						return false;
                    }
                    else if (!fupVersionBase.Equals(this.BaseVersion))
                    {
                        // Exact string comparison, so a device whose BaseVersion is blank never
                        // matches a non-blank FUP base. Both values are logged to help diagnose
                        // the mismatch.
                        setDeviceState(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.COMMAND_ERROR, "FUP NOT COMPATIBLE");
                        Utils.LogV("FUP BASE VERSION:    <" + fupVersionBase + ">");
                        Utils.LogV("DEVICE BASE VERSION: <" + this.BaseVersion + ">");
						return false;
                    }
                    else if (fupVersion.Equals(this.Version))
                    {
                        setDeviceState(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.UPDATE_COMPLETED, "NO ACTION NEEDED");
                        return true;
                    }
                    // Does the device have a valid FUP file ready to send "update now" request?
                    else if (fupVersion.Equals(this.DownloadedVersion))
                    { 
                        // The substate is set before sending, so a quick reply is read by
                        // GetResponse_UPDATE_SETTING.
                        setDeviceState(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.UPDATE_SETTING);
                        this.ProgressPercentage = 0;
                        this.sendStartUpdate(localMac, 1);
					}
                    // Device requires a new transfer to update
                    else
                    {
						// A failed send goes to DOWNLOAD_RETRY and follows the same three-attempt
						// pattern as the safe download retry.
						this.ProgressPercentage = 0;
                        if (this.sendStartDownload(localMac, 1) == true)
                        {
							setDeviceState(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.DOWNLOAD_SET);
						}
                        else
                        {
                            setDeviceState(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.DOWNLOAD_RETRY);
                        }
                    }
                }
                else
                {
                    // Workaround for waiting to be released via PFU. Pending to refine.
                    setDeviceState(FWUpdateState.SMART_UPDATE, this.DeviceSubstate);
                }
                return true;
            }
            else
            {
                // Later calls drive the download and update substates. Terminal substates return
                // true with no action, and unlisted ones return false so the activity probe runs.
                switch (this.DeviceSubstate)
                {
                    case FWUpdateSubstate.DOWNLOAD_RETRY:
                        if (this.retryStartDownload(localMac, COMMAND_RETRY_TIME) == true)
                        {
                            setDeviceState(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.DOWNLOAD_SET);
                        }
                        else if (this.RetryCounter >= MAX_RETRY)
                        {
                            setDeviceState(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.COMMAND_ERROR, "UNABLE TO UPDATE");
                        }
                        break;
                    case FWUpdateSubstate.DOWNLOAD_SET:
                        this.sendGetStatus(localMac, true, 1);
                        break;
                    case FWUpdateSubstate.DOWNLOADING:
                        this.sendGetStatus(localMac, true, 1);
                        break;
                    // Reached after GetResponse_DOWNLOAD_SET or GetResponse_DOWNLOADING reports a
                    // finished download. The start-update command is sent right away.
                    case FWUpdateSubstate.DOWNLOAD_COMPLETED:
                        setDeviceState(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.UPDATE_SETTING);
                        this.ProgressPercentage = 0;
                        this.sendStartUpdate(localMac, 1);
                        break;
                    case FWUpdateSubstate.UPDATE_SETTING:
                        if (this.RetryCounter >= MAX_RETRY)
                        {
                            setDeviceState(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.COMMAND_ERROR, "UNABLE TO UPDATE");
                        }
                        // Waiting for response only for limited interval ...
                        else
                        {
                            this.retryStartUpdate(localMac, COMMAND_RETRY_TIME);
                        }
                        break;
                    case FWUpdateSubstate.UPDATING:
                        // Before UPDATE_TO_ALIVE_TIME (22 min) has passed, progress follows
                        // elapsed time and success is detected by version. After that, get-status
                        // is retried every CHECK_END_UPGRADE_RETRY_TIME (60 s). Only failed sends
                        // raise RetryCounter, so UPDATE TIME OUT follows the fourth consecutive
                        // failed send, when the counter passes MAX_RETRY.
                        if (Utils.TimeElapsed(this.StartUpdateTime, UPDATE_TO_ALIVE_TIME))
                        {
                            // Will retry getStatus time to time if no expected response arrives 
                            if (this.RetryCounter <= MAX_RETRY)
                            {
                                this.ProgressPercentage = 100;
                                this.retryGetStatus(localMac, CHECK_END_UPGRADE_RETRY_TIME, false);
                            }
                            //  Only after this wait times (no device answer) will declare the update has failed
                            else
                            {
                                this.ProgressPercentage = 0;
                                setDeviceState(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.COMMAND_ERROR, "UPDATE TIME OUT");
                            }
                        }
                        else
                        {
                            if (this.Version.Equals(this.DownloadedVersion))
                            {
                                this.SetUpdatePartialOrSuccess();
                            }
                            else
                            {
                                this.ProgressPercentage = Utils.PercentageElapsedTime(this.StartUpdateTime, UPDATE_TO_ALIVE_TIME);
                            }
                        }
                        break;
                    case FWUpdateSubstate.DEVICE_ERROR:
                    case FWUpdateSubstate.COMMAND_ERROR:
                    case FWUpdateSubstate.DOWNLOAD_ERROR:
                    case FWUpdateSubstate.UPDATE_COMPLETED:
                    case FWUpdateSubstate.TRANSITION_COMPLETED:
                        break;
                    default:
                        return false;
                }
                return true;
            }   // else
        }
        #endregion

        #region SendCommandHandling for State CLEAR_WARNING
        /// <summary>
        /// The first call picks a recovery for each error: DEVICE_ERROR reboots silently,
        /// COMMAND_ERROR is simply cleared, and DOWNLOAD_ERROR cancels the download first. Anything
        /// else goes to IDLE. m_pollingCounter is zeroed for the cancel wait.
        /// </summary>
        private bool SendCommandOnCLEAR_WARNING(string localMac)
        {
            if (this.DeviceState != FWUpdateState.CLEAR_WARNING)   // Initial step
            {
                m_pollingCounter = 0;
                switch (this.DeviceSubstate)
                {
                    case FWUpdateSubstate.DEVICE_ERROR:
                        // The substate is set before sending. REBOOT_SET then keeps later calls
                        // retrying the reboot until the device becomes inactive or gives up.
                        setDeviceState(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.REBOOT_SET);
                        this.sendReboot(localMac, DeviceDescriptor.eRebootMode.NORRERIA_REBOOT_SILENT, 1);
                        return true;
                    case FWUpdateSubstate.COMMAND_ERROR:
                        setDeviceState(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.IDLE, "ERROR CLEARED");
                        return false;
                    case FWUpdateSubstate.DOWNLOAD_ERROR:
                        {
                            // CANCEL_SET when the send worked and CANCEL_RETRY when it did not.
                            // The retry branch below then tries every 5 s for up to three
                            // attempts.
                            bool sent = this.sendCancelDownload(localMac, 1);
                            setDeviceState(FWUpdateState.CLEAR_WARNING, sent ? FWUpdateSubstate.CANCEL_SET : FWUpdateSubstate.CANCEL_RETRY);
                            return true;
                        }
                    default:
                        setDeviceState(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.IDLE);
                        return false;
                }
            }
            else
            {
                switch (this.DeviceSubstate)
                {
                    case FWUpdateSubstate.CANCEL_RETRY:
                        if (this.retryCancelDownload(localMac, COMMAND_RETRY_TIME) == true)
                        {
                            setDeviceState(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.CANCEL_SET);
                        }
                        else if (this.RetryCounter >= MAX_RETRY)
                        {
                            setDeviceState(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.COMMAND_ERROR, "UNABLE TO CANCEL");
                        }
                        break;
                    case FWUpdateSubstate.CANCEL_SET:
                        // Device status may evolve by his own
                        if (m_pollingCounter == 0)	// Explicit check after cancel response (then will retry)
                        {
                            // The first poll after the cancel sends get-status at once. Later
                            // polls retry every COMMAND_RETRY_TIME and count up to 6, so about 30
                            // s pass before CANCEL TIME OUT. Replies reach GetResponse_CANCEL_SET,
                            // which moves on to CANCEL_CONFIRMED.
                            this.sendGetStatus(localMac, false, 1);
                            m_pollingCounter++;
                        }
                        else if (this.retryGetStatus(localMac, COMMAND_RETRY_TIME, false))
                        {
                            // Example: counts 1 to 6 cover the first send plus five 5-second
                            // retries. The next successful retry at count 6 gives up.
                            if (m_pollingCounter < 6) m_pollingCounter++;   // Max 30 seconds canceling
                            else setDeviceState(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.COMMAND_ERROR, "CANCEL TIME OUT");
                        }
                        else if (this.RetryCounter >= MAX_RETRY)
                        {
                            // If the get-status sends keep failing, the device falls back to IDLE
                            // rather than to an error substate.
                            setDeviceState(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.IDLE);
                        }
                        break;
                    case FWUpdateSubstate.DEVICE_ERROR:
                    case FWUpdateSubstate.CANCEL_CONFIRMED:
                        setDeviceState(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.REBOOT_SET);
                        this.sendReboot(localMac, DeviceDescriptor.eRebootMode.NORRERIA_REBOOT_SILENT, 1);
                        break;
                    case FWUpdateSubstate.REBOOT_SET:
                        // Retries send UPGRADE_REBOOT, the direct protocol reboot, not the silent
                        // mode of the first attempt. A successful UPGRADE_REBOOT calls SetInactive
                        // with IDLE, which leaves REBOOT_SET, while three failures give
                        // COMMAND_ERROR.
                        if (this.RetryCounter < MAX_RETRY)
                        {
                            this.retryReboot(localMac, DeviceDescriptor.eRebootMode.UPGRADE_REBOOT, COMMAND_RETRY_TIME);
                        }
                        else
                        {
                            setDeviceState(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.COMMAND_ERROR, "UNABLE TO REBOOT");
                        }
                        break;
                    case FWUpdateSubstate.COMMAND_ERROR:
                        setDeviceState(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.IDLE, "ERROR CLEARED");
                        return false;
                    default:
                        setDeviceState(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.IDLE);
                        return false;
                }
                return true;
            }
        }
        #endregion
        #region SendCommandHandling for State SETTING_FLEX_CONF
        /// <summary>
        /// Only the first call sends anything. Once the phase is APPLY_FLEX_OPT this method returns
        /// false, and completion is left to GetResponse_FLEXOPTIONS_SETTING.
        /// </summary>
        private bool SendCommandOnSETTING_FLEX_CONF(string localMac)
        {
            if (this.DeviceState != FWUpdateState.APPLY_FLEX_OPT)   // Initial step
            {
                bool proceed = this.IsFlexable;
                if (proceed)
                {
                    setDeviceState(FWUpdateState.APPLY_FLEX_OPT, FWUpdateSubstate.FLEXOPTIONS_SETTING);
                    proceed = this.sendSetFlexOptions(localMac, 1);
                }

                // Unable to initiate FLEXOPTIONS
                if (!proceed)
                {
                    // Non-flexable models and failed sends both end here. A failed send has
                    // already set FLEXOPTIONS_SETTING, and this line overrides it.
                    setDeviceState(FWUpdateState.APPLY_FLEX_OPT, FWUpdateSubstate.COMMAND_ERROR, "UNABLE TO PROCEED");
                }
                
                return proceed;
            }
            return false;
        }
        #endregion

        #region Specific implementation methods
        /// <summary>
        /// Check model is flexable
        /// </summary>
        public bool IsFlexable
        {
            // Exact match of Model against FupInfo.Models_Flexable, so the combined key stored by
            // the Model setter is the value compared.
            get { return FupInfo.Models_Flexable.Any(x => x.Equals(this.Model)); }
        }

        /// <summary>
        /// Consults the FWUpdateManager the FUP information for the local repository
        /// </summary>
        /// <returns></returns>
        public FtpInformation GetLocalFupInfo()
        {
            // Asks the manager on every call, keyed by Model and Version. A null answer becomes a
            // new FtpInformation so callers can read its fields without a null check, and callers
            // treat a blank FileVersion as no FUP available.
            FtpInformation fupInfo = FWUpdateManager.Instance.GetLocalFupInfo(this.Model, this.Version);
			
			// Workaraound for returning an "empty" object once we already made sure 
			// device firmware is properly updated
			if(fupInfo == null)
				return new FtpInformation();
			
            return fupInfo;
        }

        /// <summary>
        /// Refreshed each time device FUP info is checked
        /// </summary>
        public bool IsTftpClient
        {
            // Evaluated on every read through GetLocalFupInfo, so it follows the current Model and
            // Version and queries the manager each time.
            get { return (this.GetLocalFupInfo().Protocol == FtpInformation.ProtocolType.tftp); }
        }

        public bool IsWaitingForResponse
        {
            // Both the flag and a recorded send are required. Once SetInactive has zeroed
            // LastTxTime the device never counts as waiting, whatever the flag holds.
            get { return (m_waitingForResponse && (LastTxTime > DateTime.MinValue)); }
        }

        public bool IsInactive
        {
            // LastTxTime is MinValue after construction and after SetInactive. Any successful send
            // sets it again, which marks the device active.
            get { return (LastTxTime == DateTime.MinValue); }
        }

        #region Phase handlers
        #region Internal Reboot
        /// <summary>
        /// Time instant of last reboot issued to this device
        /// </summary>
        public DateTime LastRebootTime
        {
            get { return m_LastRebootTime;  }
            // Notifies Rebooting as well, because Rebooting is computed from this timestamp and
            // bindings would not otherwise refresh it.
            set { 
                m_LastRebootTime = value;
                NotifyPropertyChanged("LastRebootTime");
				NotifyPropertyChanged("Rebooting");
            }
        }

        public bool Rebooting
        {
            get
            {
                // Computed from the clock on every read. Example: a reboot stamped at 10:00:00
                // keeps Rebooting true until about 10:02:30, BOOT_TIME being 150 s. With MinValue
                // it is false, and a read that flips the value raises PropertyChanged from inside
                // the getter.
                bool bRebooting = !Utils.TimeElapsed(LastRebootTime, BOOT_TIME);
                if(m_rebooting != bRebooting)
                {
                    m_rebooting = bRebooting;
                    NotifyPropertyChanged("Rebooting");
                }
                return m_rebooting;
            }
        }

        /// <summary>
        /// Tells whether the device has been polled since its last reboot
        /// </summary>
        public bool PolledAfterReboot
        {
            get 
            {
                // True once any command attempt, successful or not, has been made after the reboot
                // window. Both timestamps are cleared by SetInactive on the reboot paths.
                if (this.Rebooting == true) return false;
                else return (LastRetryTime > DateTime.MinValue || LastTxTime > DateTime.MinValue);
            }
        }
		#endregion

		public bool retryReboot(string localMac, DeviceDescriptor.eRebootMode mode, TimeSpan retryTime)
		{
			// && short-circuits, so nothing is sent until retryTime has passed since
			// LastRetryTime. The attempt number passed on is RetryCounter + 1, and it becomes
			// RetryCounter if the send fails.
			return (Utils.TimeElapsed(LastRetryTime, retryTime) && sendReboot(localMac, mode, this.RetryCounter + 1));
		}

        #region I/O with device
        /// <summary>
        /// Issues a reboot command to the remote device
        /// </summary>
        /// <returns>
        /// True if the command was sent.
        /// </returns>
		internal bool sendReboot(string localMac, DeviceDescriptor.eRebootMode mode, int count = 1)
		{
            // OFF polling refuses reboots and returns false without touching any counter or
            // timestamp.
            if (this.Polling == ePollingMode.OFF)
            {
                WriteLog("(" + this.IpAddr + "): Reboot command skipped");
                return false;
            }

            bool messageSent = false;
            if (mode == eRebootMode.UPGRADE_REBOOT)
            {
                // Standard reboot for multicast-able telegams
                string msg = FWUpdateProtocol.FormatCmd_Reboot();

                WriteLog("Tx " + msg);
                // Stamped before sending, so the retry interval counts from this attempt whether
                // or not the send succeeds.
                LastRetryTime = DateTime.Now;
                if (FWUpdateProtocol.CmdSender.Send(msg, localMac, this.IpAddr, this.MacAddr, "&&UPDATE%%") == 0)
                {
                    messageSent = true;
                    // SetInactive clears LastRebootTime, so the reboot stamp has to follow it.
                    // Swapping these two lines would leave Rebooting false right after the reboot.
                    SetInactive(DeviceState, FWUpdateSubstate.IDLE);
                    LastRebootTime = DateTime.Now;
                    WriteLog("(" + this.IpAddr + "): REBOOTING");
                }
            }
            else	// TRAM REBOOT .. normal or silent
            {
                // NORRERIA modes go through StandardInterface, and the device is not marked as
                // rebooting here. That happens when OnRebootCmdResult(true) arrives.
                LastRetryTime = DateTime.Now;
                // The result says only whether StandardInterface accepted the command. The actual
                // outcome arrives later through OnRebootCmdResult.
                messageSent = StandardInterface.Send_CMD_IPV_TRAME_REBOOT(this.IpAddr, localMac);
				// Example: NORRERIA_REBOOT handed over successfully sets the flag, so a later
				// OnRebootCmdResult(false) marks COMMAND_ERROR. The silent mode, or a command that
				// was not handed over, clears it.
				m_rebootSetError = ((mode != eRebootMode.NORRERIA_REBOOT_SILENT) && messageSent);
            }

			
            if (messageSent)
            {
                this.RetryCounter = 0;
                // For the NORRERIA modes LastRetryTime is still the send time here, so the device
                // stays active. After an UPGRADE_REBOOT it is MinValue (see SetInactive above).
                this.LastTxTime = this.LastRetryTime;
				m_waitingForResponse = false;	// device doesn't respond this one
                m_txErrorCounter = 0;
                return true;
            }
            else
            {
                // On failure the attempt number becomes RetryCounter, which callers compare with
                // MAX_RETRY to decide when to give up.
                this.RetryCounter = count;
				m_waitingForResponse = false;
                m_txErrorCounter++;
                WriteLog("Tx Error = Reboot failed, count = " + m_txErrorCounter.ToString());
                return false;
            }
        }

		/// <summary>
		/// Completion callback for NORRERIA reboots. On success the device becomes inactive and
		/// LastRebootTime is stamped, so Rebooting stays true for BOOT_TIME (150 s) and
		/// SendCommandHandling skips the device. The address is read inside the lock and logged
		/// outside it.
		/// </summary>
		public void OnRebootCmdResult(bool success)
		{
		    string ipAddr = string.Empty;

            // Success repeats what sendReboot does itself for UPGRADE_REBOOT: the device becomes
            // inactive and IDLE, and the reboot window starts.
            if (success)
            {
			    lock(m_thisLock)
			    {
				    ipAddr = this.IpAddr;
				    SetInactive(DeviceState, FWUpdateSubstate.IDLE);
				    LastRebootTime = DateTime.Now;
				}
                WriteLog("(" + ipAddr + "): REBOOTING");
			}
			else
			{
			    lock(m_thisLock)
			    {
				    // A failure report changes nothing unless the preceding send was a successful
				    // non-silent reboot.
				    if(m_rebootSetError) 
						setDeviceState(DeviceState, FWUpdateSubstate.COMMAND_ERROR, "REBOOT FAILED");
				}
            }
		}

		public bool retryGetStatus(string localMac, TimeSpan retryTime, bool expectResponse = true)
		{
			// Same throttle as the other retry methods. expectResponse decides whether
			// SendCommandHandling will then hold back new steps while it waits for a reply.
			return (Utils.TimeElapsed(LastRetryTime, retryTime) && sendGetStatus(localMac, expectResponse, this.RetryCounter + 1));
		}

        /// <summary>
        /// On success RetryCounter resets and LastTxTime copies LastRetryTime, which ends
        /// inactivity. On failure RetryCounter takes the attempt number given by count, and the tx
        /// error counter grows.
        /// </summary>
        public bool sendGetStatus(string localMac, bool expectResponse = true, int count = 1)
        {
            string msg = FWUpdateProtocol.FormatCmd_GetStatus();
            WriteLog("Tx " + msg);

            LastRetryTime = DateTime.Now;

            int result = FWUpdateProtocol.CmdSender.Send(msg, localMac, IpAddr, this.MacAddr, "&&UPDATE%%");
            if (result == 0)
            {
                RetryCounter = 0;
                LastTxTime = LastRetryTime;
				// With expectResponse false, the next poll may run a new step at once instead of
				// waiting up to DEAD_TIME for a reply.
				m_waitingForResponse = expectResponse;
                this.m_txErrorCounter = 0;
                return true;
            }
            else
            {
                RetryCounter = count;
				m_waitingForResponse = false;
                m_txErrorCounter++;
                WriteLog("Tx Error = " + result.ToString() + ", count = " + m_txErrorCounter.ToString());
                return false;
            }
        }

		public bool retryStartDownload(string localMac, TimeSpan retryTime)
		{
			return (Utils.TimeElapsed(LastRetryTime, retryTime) && sendStartDownload(localMac, this.RetryCounter + 1));
		}

		public bool sendStartDownload(string localMac, int count = 1)
        {
			bool canExpectResponse = false;
			
            // The command embeds the local FUP information for the current Model and Version.
            string msg = FWUpdateProtocol.FormatCmd_StartDownload(GetLocalFupInfo());
            WriteLog("Tx " + msg);

            LastRetryTime = DateTime.Now;
            
            int result = FWUpdateProtocol.CmdSender.Send(msg, localMac, IpAddr, this.MacAddr, "&&UPDATE%%");
            if (result == 0)
            {
                RetryCounter = 0;
                // StartDownloadTime takes the send time for the stuck-download check in
                // GetResponse_DOWNLOAD_SET.
                this.StartDownloadTime = LastTxTime = LastRetryTime;
				// No reply is awaited. Progress is learned from later get-status polls in
				// DOWNLOAD_SET or S_DOWNLOAD_SET.
				m_waitingForResponse = canExpectResponse;
                this.m_txErrorCounter = 0;
                return true;
            }
            else
            {
                RetryCounter = count;
				m_waitingForResponse = false;
                m_txErrorCounter++;
                WriteLog("Tx Error = " + result.ToString() + ", count = " + m_txErrorCounter.ToString());
                return false;
            }
        }

		public bool retryCancelDownload(string localMac, TimeSpan retryTime)
		{
			return (Utils.TimeElapsed(LastRetryTime, retryTime) && sendCancelDownload(localMac, this.RetryCounter + 1));
		}

		public bool sendCancelDownload(string localMac, int count = 1)
        {
            bool canExpectResponse = false;
			
            // No reply is awaited here either. The cancel's effect shows up in later get-status
            // polls handled in CANCEL_SET.
            string msg = FWUpdateProtocol.FormatCmd_CancelDownload();
            WriteLog("Tx " + msg);

            LastRetryTime = DateTime.Now;

            int result = FWUpdateProtocol.CmdSender.Send(msg, localMac, IpAddr, this.MacAddr, "&&UPDATE%%");
            if (result == 0)
            {
                this.RetryCounter = 0;
                this.LastTxTime = LastRetryTime;
				m_waitingForResponse = canExpectResponse;
                this.m_txErrorCounter = 0;
                return true;
            }
            else
            {
                this.RetryCounter = count;
				m_waitingForResponse = false;
                m_txErrorCounter++;
                WriteLog("Tx Error = " + result.ToString() + ", count = " + m_txErrorCounter.ToString());
                return false;
            }
        }

		public bool retryStartUpdate(string localMac, TimeSpan retryTime)
		{
			return (Utils.TimeElapsed(LastRetryTime, retryTime) && sendStartUpdate(localMac, this.RetryCounter + 1));
		}

		/// <summary>
		/// A reply is awaited. If none arrives within DEAD_TIME, SendCommandHandling counts a
		/// missing reply and probes with get-status.
		/// </summary>
		public bool sendStartUpdate(string localMac, int count = 1)
        {
            bool canExpectResponse = true;	// response may be missing if update is too fast
            string msg = FWUpdateProtocol.FormatCmd_StartUpdate(GetLocalFupInfo());
            WriteLog("Tx " + msg);

            LastRetryTime = DateTime.Now;

            int result = FWUpdateProtocol.CmdSender.Send(msg, localMac, IpAddr, this.MacAddr, "&&UPDATE%%");
            if (result == 0)
            {
                RetryCounter = 0;
                // StartUpdateTime takes the send time. It feeds the elapsed-time progress as well
                // as the UPDATE_TO_ALIVE_TIME and MAXSAFE_DOWNLOAD_TIME limits.
                this.StartUpdateTime = LastTxTime = LastRetryTime;
                m_waitingForResponse = canExpectResponse;
                this.m_txErrorCounter = 0;
                return true;
            }
            else
            {
                RetryCounter = count;
				m_waitingForResponse = false;
                m_txErrorCounter++;
                WriteLog("Tx Error = " + result.ToString() + ", count = " + m_txErrorCounter.ToString());
                return false;
            }
        }


		public bool retrySetFlexOptions(string localMac, TimeSpan retryTime)
		{
			return (Utils.TimeElapsed(LastRetryTime, retryTime) && sendSetFlexOptions(localMac, this.RetryCounter + 1));
		}

		/// <summary>
		/// Awaits a reply, which GetResponse_FLEXOPTIONS_SETTING reads as the flex configuration
		/// result while the substate is FLEXOPTIONS_SETTING.
		/// </summary>
		public bool sendSetFlexOptions(string localMac, int count = 1)
        {
            bool canExpectResponse = true;	// response may be missing if update is too fast
            string msg = FWUpdateProtocol.FormatCmd_SetFlexOptions();
            WriteLog("Tx " + msg);

            LastRetryTime = DateTime.Now;

            int result = FWUpdateProtocol.CmdSender.Send(msg, localMac, IpAddr, this.MacAddr, "&&UPDATE%%");
            if (result == 0)
            {
                RetryCounter = 0;
                LastTxTime = LastRetryTime;
                m_waitingForResponse = canExpectResponse;
                this.m_txErrorCounter = 0;
                return true;
            }
            else
            {
                RetryCounter = count;
				m_waitingForResponse = false;
                m_txErrorCounter++;
                WriteLog("Tx Error = " + result.ToString() + ", count = " + m_txErrorCounter.ToString());
                return false;
            }
        }
        #endregion
        #endregion
        #endregion
    }
}
