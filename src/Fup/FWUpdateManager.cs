/*
 * Coordinates firmware update commands over a list of devices, with one manager object run as a
 * state machine. The private constructor starts a background supervisor thread that owns its own
 * dispatcher. On that thread a one-second timer refreshes the GUI counters, advances ManagerState
 * and recomputes which commands are allowed, and a five-second timer handles selected devices that
 * are dead or in error. A separate polling thread walks DeviceList and sends each device a command
 * for the current state whenever its trigger event is set and refresh is on. GUI calls such as
 * StartUpdate only change ManagerState; the supervisor tick then waits for every selected device
 * to reach that state, moves on, and reports progress through CommandProgressEvent. Device, server
 * and TFTP notifications are routed to the matching DeviceDescriptor by MAC or IP, and local and
 * remote package tables decide which version each model should receive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using System.Threading;
using System.IO;
using UClassLibrary;
using DorroVan.FileTransfer;

namespace DorroVan.Fup
{
    /// <summary>
    /// Members are read and written from the supervisor thread, the polling thread and the GUI
    /// thread; only the dictionaries and LocalNetworkMac take locks.
    /// </summary>
    public class FWUpdateManager : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Progress is a percentage in the 0–100 range, as computed in switchManagerState.
        /// </summary>
        public delegate void CommandProgressEventHandler(double progress);

        #region PROPERTIES
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event on the calling thread, which for most setters here is the supervisor or
        /// polling thread rather than the GUI thread.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        private const int MAX_RETRY = 3;
        /// <summary>
        /// Volatile so the polling thread sees a stop request from FreeThread or Dispose without
        /// taking a lock.
        /// </summary>
        private volatile bool m_exit;
        /// <summary>
        /// Auto-reset, so each Set releases one wait; a Set that arrives while a pass is running
        /// stays signaled, and the next WaitOne returns at once.
        /// </summary>
        private AutoResetEvent m_PollingTrigger;
        private Thread m_PollingThread;

        public bool ExitLoop
        {
            get
            {
                return m_exit;
            }
            set
            {
                m_exit = value;
            }
        }
        /// <summary>
        /// Lazy query that is re-evaluated on every enumeration, so two calls in one tick can see
        /// different device states. Only checked devices in FULL polling mode are included; with no
        /// DeviceList the result is empty.
        /// </summary>
        public IEnumerable<DeviceDescriptor> SelectedDevices
        {
            get
            {
                if (DeviceList != null)
                {
                    return DeviceList.Where(x => x.Checked && (x.Polling == ePollingMode.FULL));
                }
                else
                {
                    return new List<DeviceDescriptor>();
                }
            }
        }
        /// <summary>
        /// Ignores Checked and polling mode; it is used only for the server-monitor progress, which
        /// spans all devices.
        /// </summary>
        private IEnumerable<DeviceDescriptor> WorkingDevices
        {
            get
            {
                if (DeviceList != null)
                {
                    return DeviceList.Where(x => x.Status == DeviceDescriptor.eDeviceStatus.WORKING);
                }
                else
                {
                    return new List<DeviceDescriptor>();
                }
            }
        }
        /// <summary>
        /// The exit flag is set before the event so that a loop blocked in WaitOne wakes, sees the
        /// flag and leaves; the thread is then aborted and both references dropped.
        /// </summary>
        private void FreeThread()
        {
            if (m_PollingThread != null)
            {
                ExitLoop = true;
                m_PollingTrigger.Set();
                m_PollingThread.Abort();
                m_PollingThread = null;
                m_PollingTrigger = null;
            }
        }
        /// <summary>
        /// Any previous loop is released first so only one polling thread runs. The event must
        /// exist before Start because PollingLoop waits on it immediately. As a background thread
        /// it does not keep the process alive.
        /// </summary>
        private void StartPollingThread()
        {
            FreeThread();
            m_PollingTrigger = new AutoResetEvent(false);
            m_PollingThread = new Thread(() => PollingLoop());
            m_PollingThread.Name = "FWUpdateManager.PollingLoop";
            m_PollingThread.IsBackground = true;
            m_PollingThread.Start();
        }

        #region Gui Bindable Properties
        /// <summary>
        /// Written by the polling loop once per device from the PollingInfo resource format, and
        /// set to the PollingStopped text after each pass.
        /// </summary>
        public string PollingInfo
        {
            get
            {
                return m_pollingInfo;
            }
            set
            {
                m_pollingInfo = value;
                NotifyPropertyChanged("PollingInfo");
            }
        }
        public string UpdateInfo
        {
            get
            {
                return m_updateInfo;
            }
            set
            {
                m_updateInfo = value;
                NotifyPropertyChanged("UpdateInfo");
            }
        }
        public string SelectionInfo
        {
            get
            {
                return m_SelectionInfo;
            }
            set
            {
                m_SelectionInfo = value;
                NotifyPropertyChanged("SelectionInfo");
            }
        }
        /// <summary>
        /// These counters are rewritten by updateGuiDeviceInfo on each refresh; unlike the Can*
        /// properties, they notify even when the value is unchanged.
        /// </summary>
        public int TotalDevDead
        {
            get
            {
                return m_TotalDevDead;
            }
            set
            {
                m_TotalDevDead = value;
                NotifyPropertyChanged("TotalDevDead");
            }
        }
        public int TotalDevAlive
        {
            get
            {
                return m_TotalDevAlive;
            }
            set
            {
                m_TotalDevAlive = value;
                NotifyPropertyChanged("TotalDevAlive");
            }
        }
        public int TotalDevUnknown
        {
            get
            {
                return m_TotalDevUnknown;
            }
            set
            {
                m_TotalDevUnknown = value;
                NotifyPropertyChanged("TotalDevUnknown");
            }
        }
        public int TotalDevError
        {
            get
            {
                return m_TotalDevError;
            }
            set
            {
                m_TotalDevError = value;
                NotifyPropertyChanged("TotalDevError");
            }
        }
        public int TotalDevUpdated
        {
            get
            {
                return m_TotalDevUpdated;
            }
            set
            {
                m_TotalDevUpdated = value;
                NotifyPropertyChanged("TotalDevUpdated");
            }
        }
        public int TotalDevWorking
        {
            get
            {
                return m_TotalDevWorking;
            }
            set
            {
                m_TotalDevWorking = value;
                NotifyPropertyChanged("TotalDevWorking");
            }
        }
        public event CommandProgressEventHandler CommandProgressEvent;
        /// <summary>
        /// BeginInvoke queues the handlers on the application dispatcher, so they run later on the
        /// GUI thread and not on the supervisor thread. Any exception, for example when
        /// Application.Current is null, is swallowed.
        /// </summary>
        private void notifyCommandProgress(double progress)
        {
            try
            {
                if (CommandProgressEvent != null)
                {
                    Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, CommandProgressEvent, progress);
                }
            }
            catch
            {

            }
        }
        private string m_pollingInfo = string.Empty;
        private string m_updateInfo = string.Empty;
        private string m_SelectionInfo = string.Empty;
        /// <summary>
        /// Defaults to true, so the supervisor tick turns refresh on and wakes the polling thread
        /// every second from startup.
        /// </summary>
        private bool m_AutomaticRefresh = true;
        /// <summary>
        /// Enabling only turns refresh on; the next supervisor tick sets the trigger. Disabling
        /// turns refresh off, so a running pass stops at its next device and no further ticks
        /// restart it.
        /// </summary>
        public bool AutomaticRefresh
        {
            get
            {
                return m_AutomaticRefresh;
            }
            set
            {
                if (value)
                {
                    m_AutomaticRefresh = true;
                    SetRefresh(true);
                }
                else
                {
                    SetRefresh(false);
                    m_AutomaticRefresh = false;
                }
                NotifyPropertyChanged("AutomaticRefresh");
            }

        }

        private int m_devPollingDelay = 100;
        /// <summary>
        /// Values are clamped to the 100–5000 ms range: 50 becomes 100 and 8000 becomes 5000. The
        /// polling loop sleeps this long only after a device poll actually ran.
        /// </summary>
        public int DevicePollingDelay
        {
            get
            {
                return m_devPollingDelay;
            }
            set
            {
                if (value < 100)
                    m_devPollingDelay = 100;
                else if (value > 5000)
                    m_devPollingDelay = 5000;
                else
                    m_devPollingDelay = value;
                NotifyPropertyChanged("DevicePollingDelay");
            }
        }
        #endregion
        #endregion

        #region Async Tftp methods
        /// <summary>
        /// Maps a device IP to its descriptor. The lock on this dictionary also guards subscribing
        /// to and unsubscribing from Agent.TftpTransferUpdate.
        /// </summary>
        private Dictionary<string, DeviceDescriptor> m_tftpDownloads = new Dictionary<string, DeviceDescriptor>();
        /// <summary>
        /// Runs on whichever thread Agent raises the event, under the same lock as registration, so
        /// the map cannot change during dispatch. Only read operations are forwarded to the device.
        /// An IP that is not registered throws KeyNotFoundException, which is logged and dropped.
        /// </summary>
        private void OnTftpTransferUpdate(FtpNotification transferData)
        {
            lock (m_tftpDownloads)
            {
                try
                {
                    DeviceDescriptor dev = m_tftpDownloads[transferData.ClientIP];
                    if (transferData.Operation == FtpNotification.eOperation.RD)
                    {
                        dev.OnTftpReadOperation(transferData.State, transferData.StatusInfo, 
                                                transferData.TargetPath, transferData.progressPercentage);
                    }

                }
                catch (KeyNotFoundException ex)
                {
                    Utils.LogException(ex);
                }
            }
        }
        /// <summary>
        /// Subscribes when the first device is added and unsubscribes when the last is removed, so
        /// the handler is attached once. For example, registering A and B gives one subscription;
        /// removing A keeps it; removing B drops it. Registering the same IP again replaces the
        /// descriptor.
        /// </summary>
        public void registerDeviceForTftpUpdate(DeviceDescriptor device, bool on)
        {
            if (device == null)
                return;

            lock (m_tftpDownloads)
            {
                if (on)
                {
                    if (m_tftpDownloads.Count == 0)
                        Agent.TftpTransferUpdate += OnTftpTransferUpdate;
                    m_tftpDownloads[device.IpAddr] = device;
                }
                else
                {
                    m_tftpDownloads.Remove(device.IpAddr);
                    if (m_tftpDownloads.Count == 0)
                        Agent.TftpTransferUpdate -= OnTftpTransferUpdate;
                }
            }
        }

        #endregion

        #region SUPERVISOR METHODS
        // Supervised threads for Gui update and state scheduler
        public Dispatcher Supervisor;
        /// <summary>
        /// Both timers are bound to the Supervisor dispatcher, so their ticks run on the supervisor
        /// thread and not on the GUI thread.
        /// </summary>
        private DispatcherTimer GuiUpdateTimer;
        private DispatcherTimer DeviceCheckTimer;

        /// <summary>
        /// Runs once, from the static _instance initializer. The new thread obtains a dispatcher
        /// for itself, creates the two timers on it, starts polling and then pumps that dispatcher
        /// in Run until Dispose shuts it down.
        /// </summary>
        private FWUpdateManager()
        {
            // Supervisor and the timers are assigned on this new thread, so they are set some time
            // after the constructor returns.
            new Thread(() => { // this is a thread over a thread so don't do something heavy here.
                Supervisor = Dispatcher.CurrentDispatcher;
                // GUI update and manager state switch
                GuiUpdateTimer = new DispatcherTimer(new TimeSpan(0, 0, 1), DispatcherPriority.Normal, onGuiUpdateTimer, Supervisor);
                // Device farm checks
                DeviceCheckTimer = new DispatcherTimer(new TimeSpan(0, 0, 5), DispatcherPriority.Normal, onDeviceCheckTimer, Supervisor);
                // The polling thread starts here but stays blocked until the first trigger, which
                // the first tick sends when automatic refresh is on.
                StartPollingThread();

                // The call to Run() is a blocking call
                Dispatcher.Run();

                GuiUpdateTimer.Start();
                DeviceCheckTimer.Start();
            })
            { Name = "FWUpdateManager.Supervisor", IsBackground = true }.Start();
        }

        /// <summary>
        /// The order matters. Polling is signaled first. The counters are refreshed next, because
        /// the SRV_MONITOR branch of switchManagerState reads TotalDevWorking and TotalDevUpdated.
        /// The Can* flags are computed last, from the resulting state. Any exception skips the rest
        /// of the tick.
        /// </summary>
        private void onGuiUpdateTimer(object sender, EventArgs e)
        {
            try
            {
                if (AutomaticRefresh)
                {
                    SetRefresh(true);
                    m_PollingTrigger.Set();
                }

                updateGuiDeviceInfo();
                switchManagerState();
                SetCanExeCommands();
            }
            catch
            {
            }
        }
        /// <summary>
        /// While a command runs (except CLEAR_WARNING), selected DEAD devices already polled after
        /// reboot are set inactive with COMMAND_ERROR. During SMART_UPDATE, selected ERROR devices
        /// polled after reboot are stamped again with the current state, keeping their substate.
        /// </summary>
        private void onDeviceCheckTimer(object sender, EventArgs e)
        {
            try
            {
                if (CommandRunning && (ManagerState != FWUpdateState.CLEAR_WARNING))
                {
                    foreach (DeviceDescriptor dev in SelectedDevices.Where(x => x.Status == DeviceDescriptor.eDeviceStatus.DEAD && x.PolledAfterReboot))
                    {
                        if (dev.Polling == ePollingMode.FULL)
                        {
                            dev.SetInactive(ManagerState, FWUpdateSubstate.COMMAND_ERROR, "DEAD DEVICE");
                        }
                    }
                }
                if (ManagerState == FWUpdateState.SMART_UPDATE)
                {
                    foreach (DeviceDescriptor dev in SelectedDevices.Where(x => (x.Status == DeviceDescriptor.eDeviceStatus.ERROR) && (x.PolledAfterReboot)))
                    {
                        if (dev.Polling == ePollingMode.FULL)
                        {
                            dev.setDeviceState(ManagerState, dev.DeviceSubstate, "PHASE SWITCH");
                        }
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Stopping the timers and shutting down the supervisor dispatcher lets its Run call
        /// return. Refresh is then turned off and the polling thread is released.
        /// </summary>
        public void Dispose()
        {
            ExitLoop = true;
            DeviceCheckTimer.Stop();
            GuiUpdateTimer.Stop();
            Supervisor.InvokeShutdown();
            SetRefresh(false);
            FreeThread();
            GC.SuppressFinalize(this);
        }
        #endregion

        #region SUPERVISOR METHODS
        /// <summary>
        /// Called by GUI to start FW UPDATE 
        /// </summary>
        public void StartUpdate()
        {
            // Acts only if the last tick allowed an update. The devices do the actual work when
            // the polling thread passes them the new state through SendCommandHandling.
            if (CanUpdate)
                ManagerState = FWUpdateState.SAFE_DOWNLOAD;
        }

        /// <summary>
        /// Called by GUI to CLEAR WARNINGS
        /// </summary>
        public void ClearErrors()
        {
            if (CanClearWarning)
                ManagerState = FWUpdateState.CLEAR_WARNING;
        }

        /// <summary>
        /// Accepted only from IDLE. CanStopMonitor is cleared so that switchManagerState stays in
        /// SRV_MONITOR until something sets it true again and no device is working.
        /// </summary>
        public void StartServerMonitor()
        {
            if (ManagerState == FWUpdateState.IDLE)
            {
                CanStopMonitor = false;
                ManagerState = FWUpdateState.SRV_MONITOR;
            }
        }

        /// <summary>
        /// Has effect only in manual mode. Each call flips refresh; turning it on wakes the polling
        /// thread for a pass, and turning it off stops the current pass at its next device.
        /// </summary>
        public void StartStopRefresh()
        {
            if (AutomaticRefresh)
                return;
            SetRefresh(!m_RefreshOn);
            if (m_RefreshOn && m_PollingTrigger != null)
            {
                m_PollingTrigger.Set();
            }
        }

        public void SetFlexConf()
        {
            if (CanSetFlexConf)
                ManagerState = FWUpdateState.APPLY_FLEX_OPT;
        }
        #region Supervised Properties
        private bool m_RefreshOn;
        private bool m_canUpdate;
        private bool m_canClearWarning;
        private bool m_canSetFlexConf;
        private bool m_canStopMonitor;
        /// <summary>
        /// Volatile because the polling thread reads it while the supervisor thread writes it.
        /// </summary>
        private volatile FWUpdateState m_state;
        #endregion
        //---------------------------------------------------    
        private static FWUpdateManager _instance = new FWUpdateManager();
        public static FWUpdateManager Instance
        {
            get
            {
                return _instance;
            }
        }
        /// <summary>
        /// The polling thread enumerates this list with foreach and the other methods search it
        /// directly. It may be null, and only some readers check for that.
        /// </summary>
        public List<DeviceDescriptor> DeviceList;
        private int m_TotalDevDead;
        private int m_TotalDevAlive;
        private int m_TotalDevUnknown;
        private int m_TotalDevError;
        private int m_TotalDevUpdated;
        private int m_TotalDevWorking;

        /// <summary>
        /// Each timeout is this base plus 5 s per selected device. For example, 10 devices in
        /// CLEAR_WARNING give 3 min + 50 s = 230 s, and 2 devices in APPLY_FLEX_OPT give 10 + 10 =
        /// 20 s.
        /// </summary>
        private static TimeSpan m_timeout_CLEAR_WARNING = TimeSpan.FromMinutes(3);
        private static TimeSpan m_timeout_SET_FLEX_CONFIG = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Each branch waits until every selected device reports a DeviceState equal to the manager
        /// state, usually with no job running, before it moves on; until then it reports progress.
        /// With no selected devices that test is true at once, so SAFE_DOWNLOAD passes straight to
        /// SMART_UPDATE and then to IDLE.
        /// </summary>
        private void switchManagerState()
        {
            try
            {
                if (ManagerState == FWUpdateState.IDLE)
                {
                    // IDLE becomes WARNING only once every selected device is in IDLE state and at
                    // least one has ERROR status.
                    bool warning = SelectedDevices.Any(d => d.Status == DeviceDescriptor.eDeviceStatus.ERROR);
                    if (!SelectedDevices.Any(d => d.DeviceState != ManagerState) && warning)
                    {
                        ManagerState = FWUpdateState.WARNING;
                    }
                    notifyCommandProgress(0);
                }//idle
                else if (ManagerState == FWUpdateState.WARNING)
                {
                    // WARNING returns to IDLE only once every selected device is in WARNING state
                    // and none has ERROR status.
                    bool warning = SelectedDevices.Any(d => d.Status == DeviceDescriptor.eDeviceStatus.ERROR);
                    if (!SelectedDevices.Any(d => d.DeviceState != ManagerState) && !warning)
                    {
                        ManagerState = FWUpdateState.IDLE;
                    }
                    notifyCommandProgress(0);
                }//warning
                else if (ManagerState == FWUpdateState.SAFE_DOWNLOAD)
                {
                    int totalDevSelctd = SelectedDevices.Count();
                    int totalJobsRunning = SelectedDevices.Count(d => d.isJobRunning == true);
                    bool anyDevUnknown = SelectedDevices.Any(d => d.Status == DeviceDescriptor.eDeviceStatus.UNKNOWN);
                    // Besides all devices catching up with no jobs running, no selected device may
                    // have UNKNOWN status.
                    if (!SelectedDevices.Any(d => d.DeviceState != ManagerState) && totalJobsRunning == 0 && !anyDevUnknown)
                    {
                        ManagerState = FWUpdateState.SMART_UPDATE;
                    }
                    else
                    {
                        // Each device is worth 100/N. A device counts in the first half while its
                        // job runs or its download is delayed, and in the second half after that.
                        // Example with 2 devices: A is WORKING at 40% with a job, giving 20/2 =
                        // 10; B is idle, giving (50+50)/2 = 50; the total is 60. Devices not yet
                        // in this state add nothing.
                        double pg = 0;
                        foreach (DeviceDescriptor dev in SelectedDevices)
                        {
                            if (dev.DeviceState == ManagerState)
                            {
                                double unitary = dev.Status == DeviceDescriptor.eDeviceStatus.WORKING ? 0.5 * dev.ProgressPercentage : 50;
                                if (dev.isJobRunning || (dev.DeviceSubstate == FWUpdateSubstate.DOWNLOAD_DELAYED))
                                    pg += unitary / totalDevSelctd;
                                else
                                    pg += (50 + unitary) / totalDevSelctd;
                            }
                        }
                        notifyCommandProgress(pg);
                    }
                }//download
                else if (ManagerState == FWUpdateState.SMART_UPDATE)
                {
                    int totalDevSelctd = SelectedDevices.Count();
                    int totalJobsRunning = SelectedDevices.Count(d => d.isJobRunning == true);
                    // When finished, any ERROR status or TRANSITION_COMPLETED substate sends the
                    // manager to WARNING instead of IDLE.
                    if (!SelectedDevices.Any(d => d.DeviceState != ManagerState) && totalJobsRunning == 0)
                    {
                        notifyCommandProgress(100);
                        bool warning = SelectedDevices.Any
                                       (d => d.Status == DeviceDescriptor.eDeviceStatus.ERROR ||
                                             d.DeviceSubstate == FWUpdateSubstate.TRANSITION_COMPLETED);
                        if (warning)
                        {
                            ManagerState = FWUpdateState.WARNING;
                        }
                        else
                        {
                            ManagerState = FWUpdateState.IDLE;
                        }
                    }
                    else
                    {
                        // Download substates fill the first half of a device's share and all other
                        // substates fill the second half, using the same half-percentage rule as
                        // SAFE_DOWNLOAD.
                        double pg = 0;
                        foreach (DeviceDescriptor dev in SelectedDevices)
                        {
                            if (dev.DeviceState == ManagerState)
                            {
                                double unitary = dev.Status == DeviceDescriptor.eDeviceStatus.WORKING ? 0.5 * dev.ProgressPercentage : 50;
                                if ((dev.DeviceSubstate == FWUpdateSubstate.DOWNLOAD_SET) || (dev.DeviceSubstate == FWUpdateSubstate.DOWNLOAD_RETRY) ||
                                    (dev.DeviceSubstate == FWUpdateSubstate.DOWNLOADING) || (dev.DeviceSubstate == FWUpdateSubstate.DOWNLOAD_COMPLETED))
                                    pg += unitary / totalDevSelctd;
                                else
                                    pg += (50 + unitary) / totalDevSelctd;
                            }
                        }
                        notifyCommandProgress(pg);
                    }
                }//update
                else if (ManagerState == FWUpdateState.CLEAR_WARNING)
                {
                    int totalDevSelctd = SelectedDevices.Count();
                    int totalJobsRunning = SelectedDevices.Count(d => d.isJobRunning == true);
                    if (!SelectedDevices.Any(d => d.DeviceState != ManagerState) && totalJobsRunning == 0)
                    {
                        notifyCommandProgress(100);
                        ManagerState = FWUpdateState.IDLE;
                    }
                    else
                    {
                        // Finished devices give their full share; the others share a time-based
                        // fraction. Example: 4 devices gives a timeout of 180 + 20 = 200 s. At 50
                        // s the fraction is 25; with one device done, the total is 25 + 3 × 6.25 =
                        // 43.75.
                        double pg = 0;
                        TimeSpan elapsed = DateTime.Now - m_stateStartTime;
                        TimeSpan timeOut = m_timeout_CLEAR_WARNING + TimeSpan.FromSeconds(5 * totalDevSelctd);
                        double unitary = (elapsed < timeOut) ? (100 * elapsed.TotalSeconds / timeOut.TotalSeconds) : 100;
                        foreach (DeviceDescriptor dev in SelectedDevices)
                        {
                            if ((dev.DeviceState == ManagerState) && !dev.isJobRunning)
                                pg += 100.0 / totalDevSelctd;
                            else
                                pg += unitary / totalDevSelctd;
                        }
                        notifyCommandProgress(pg);
                        // If Utils.TimeElapsed reports the timeout since the state started, the
                        // manager falls back to WARNING without waiting for the remaining devices.
                        if (Utils.TimeElapsed(m_stateStartTime, timeOut))
                            ManagerState = FWUpdateState.WARNING;
                    }
                }//CLEAR WARNING
                else if (ManagerState == FWUpdateState.APPLY_FLEX_OPT)
                {
                    int totalDevSelctd = SelectedDevices.Count();
                    int totalJobsRunning = SelectedDevices.Count(d => d.isJobRunning == true);
                    bool anyDevUnknown = SelectedDevices.Any(d => d.Status == DeviceDescriptor.eDeviceStatus.UNKNOWN);
                    // This branch also waits for no UNKNOWN status. When done, any ERROR sends the
                    // manager to WARNING, otherwise to IDLE. Progress and timeout follow
                    // CLEAR_WARNING with the 10 s base.
                    if (!SelectedDevices.Any(d => d.DeviceState != ManagerState) && totalJobsRunning == 0 && !anyDevUnknown)
                    {
                        notifyCommandProgress(100);
                        bool warning = SelectedDevices.Any(d => d.Status == DeviceDescriptor.eDeviceStatus.ERROR);
                        if (warning)
                        {
                            ManagerState = FWUpdateState.WARNING;
                        }
                        else
                        {
                            ManagerState = FWUpdateState.IDLE;
                        }
                    }
                    else
                    {
                        double pg = 0;
                        TimeSpan elapsed = DateTime.Now - m_stateStartTime;
                        TimeSpan timeOut = m_timeout_SET_FLEX_CONFIG + TimeSpan.FromSeconds(5 * totalDevSelctd);
                        double unitary = (elapsed < timeOut) ? (100 * elapsed.TotalSeconds / timeOut.TotalSeconds) : 100;
                        foreach (DeviceDescriptor dev in SelectedDevices)
                        {
                            if ((dev.DeviceState == ManagerState) && !dev.isJobRunning)
                                pg += 100.0 / totalDevSelctd;
                            else
                                pg += unitary / totalDevSelctd;
                        }
                        notifyCommandProgress(pg);
                        if (Utils.TimeElapsed(m_stateStartTime, timeOut))
                            ManagerState = FWUpdateState.WARNING;
                    }
                }//RF - UR
                else if (ManagerState == FWUpdateState.SRV_MONITOR)
                {
                    // Spans the whole DeviceList, not only the selection. Updated devices give a
                    // full share, R_DOWNLOADING devices give half their percentage, and R_UPDATING
                    // devices give 50 plus half. Example with 10 devices: 3 updated and one
                    // updating at 60% give 30 + 80/10 = 38.
                    if (CanStopMonitor && TotalDevWorking == 0)
                    {
                        notifyCommandProgress(100);
                        ManagerState = FWUpdateState.IDLE;
                    }
                    else
                    {
                        int totalDevs = DeviceList.Count();
                        double pg = 100.0 * TotalDevUpdated / totalDevs;
                        foreach (DeviceDescriptor dev in WorkingDevices)
                        {
                            double unitary = 0;
                            if (dev.DeviceSubstate == FWUpdateSubstate.R_DOWNLOADING)
                            {
                                unitary = 0.5 * dev.ProgressPercentage;
                            }
                            else if (dev.DeviceSubstate == FWUpdateSubstate.R_UPDATING)
                            {
                                unitary += 50 + 0.5 * dev.ProgressPercentage;
                            }
                            pg += unitary / totalDevs;
                        }
                        notifyCommandProgress(pg);
                    }
                }//server monitor
            }
            catch
            { }
        }
        #endregion

        #region Device and Srv Message Handling

        // Device Sign Posts
        internal void OnDeviceMessage(string senderIp, string deviceMac, string message)
        {
            // Blank input is dropped before the lookup, which needs DeviceList to be set.
            if (string.IsNullOrWhiteSpace(message) || string.IsNullOrWhiteSpace(deviceMac))
                return;
            // Only fully polled devices take device messages, while reboot results below accept
            // any mode except OFF. The MAC lookup is an exact string match.
            DeviceDescriptor dev = DeviceList.Find(item => item.MacAddr.Equals(deviceMac));
            if (dev != null && dev.Polling == ePollingMode.FULL)
                dev.GetResponseHandling(message);
        }

        // Device Sign Posts
        internal void OnServerMessage(string deviceMac, List<string> values)
        {
            // The values are joined with '|'; for example ["a","b"] is stored as "a|b". A newer
            // message for the same MAC overwrites one not yet read.
            if (string.IsNullOrWhiteSpace(deviceMac))
                return;
            lock (m_ReflectedDeviceStatus)
            {
                m_ReflectedDeviceStatus[deviceMac] = string.Join("|", values);
            }
        }

        /// <summary>
        /// Read-once: the stored status is removed as it is returned. Calling again, or asking for
        /// an unknown MAC, gives an empty string.
        /// </summary>
        internal string GetReflectedStatus(string deviceMac)
        {
            string ret = "";
            lock (m_ReflectedDeviceStatus)
            {
                if (m_ReflectedDeviceStatus.ContainsKey(deviceMac))
                {
                    ret = m_ReflectedDeviceStatus[deviceMac];
                    m_ReflectedDeviceStatus.Remove(deviceMac);
                }
            }
            return ret;
        }

        /// <summary>
        /// Guarded by locking the dictionary itself. SetRemoteMupInfo also clears it when the
        /// remote list arrives empty.
        /// </summary>
        internal Dictionary<string, string> m_ReflectedDeviceStatus = new Dictionary<string, string>();

        /// <summary>
        /// Looks up the device by IP instead of MAC. It accepts any polling mode except OFF.
        /// </summary>
        internal void OnRebootCmdResult(string deviceIp, bool success)
        {
            if (string.IsNullOrWhiteSpace(deviceIp))
                return;
            DeviceDescriptor dev = DeviceList.Find(item => item.IpAddr.Equals(deviceIp));
            if (dev != null && dev.Polling != ePollingMode.OFF)
                dev.OnRebootCmdResult(success);
        }

        #endregion

        #region Instance Constructor and private Members
        private string m_localNetworkMac = string.Empty;
        /// <summary>
        /// Passed to each device's SendCommandHandling on every poll.
        /// </summary>
        public string LocalNetworkMac
        {
            get
            {
                lock (m_localNetworkMac)
                {
                    return m_localNetworkMac;
                }
            }
            set
            {
                lock (m_localNetworkMac)
                {
                    m_localNetworkMac = value;
                }
            }
        }
        #endregion

        #region Device Polling Thread
        /// <summary>
        /// Blocks until the first trigger. Each pass polls the devices in list order and stops
        /// early if refresh goes off or exit is requested, then waits for the next trigger. Any
        /// exception is logged and ends the thread; only StartPollingThread creates a new one.
        /// </summary>
        private void PollingLoop()
        {
            try
            {
                // Wait till refresh is ON
                m_PollingTrigger.WaitOne();
                while (!ExitLoop)
                {
                    if (DeviceList != null)
                    {
                        foreach (DeviceDescriptor device in DeviceList)
                        {
                            if (!m_RefreshOn || ExitLoop)
                                break;

                            string msg = Application.Current.Resources["PollingInfo"].ToString();
                            PollingInfo = string.Format(msg, device.Id, DeviceList.Count);

                            // During server monitoring, devices are polled as if the manager were
                            // IDLE.
                            FWUpdateState state = (ManagerState == FWUpdateState.SRV_MONITOR) ? FWUpdateState.IDLE : ManagerState;
                            bool pollExecuted = device.SendCommandHandling(LocalNetworkMac, state);

                            // Throttled to one recount per 250 ms, so calling it once per device
                            // is cheap.
                            updateGuiDeviceInfo();      // update GUI 

                            // Devices whose poll did not run add no delay.
                            if (pollExecuted)
                                Thread.Sleep(DevicePollingDelay);
                        }

                    }

                    PollingInfo = Application.Current.Resources["PollingStopped"].ToString();

                    // In manual mode refresh turns off after each pass, so one StartStopRefresh
                    // gives exactly one pass.
                    if (!AutomaticRefresh)
                        SetRefresh(false);
                    m_PollingTrigger.WaitOne();
                }
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
            }
        }

        #endregion Device Polling Thread

        #region UPDATE METHODS (DowmLoad or Upgrade)

        #region Mup Flex Information
        /// <summary>
        /// Maps a model to its package entries, kept sorted with CompareFtpInfoByFloorVersion.
        /// </summary>
        private Dictionary<string, List<FtpInformation>> m_LocalMupInfo = new Dictionary<string, List<FtpInformation>>();
        /// <summary>
        /// Maps a model, or the combined key, to the version string the server reported.
        /// </summary>
        private Dictionary<string, string> m_RemoteMupInfo = new Dictionary<string, string>();

        public bool MupReady
        {
            get
            {
                lock (m_LocalMupInfo)
                {
                    return (m_LocalMupInfo.Count > 0);
                }
            }
        }

        /// <summary>
        /// Null sorts first, then packages with a floor ascending by FloorVersion, then regular
        /// packages last, which compare equal to each other. Example: [regular, floor 2.0, floor
        /// 1.0] sorts to [1.0, 2.0, regular].
        /// </summary>
        private static int CompareFtpInfoByFloorVersion(FtpInformation x, FtpInformation y)
        {
            if (x == null)
            {
                if (y == null)
                    return 0;
                else
                    return -1;
            }
            else
            {
                if (y == null)
                {
                    return 1;
                }
                else
                {
                    if (x.IsRegularFUP())
                    {
                        if (y.IsRegularFUP())
                            return 0;
                        else
                            return 1;
                    }
                    else
                    {
                        if (y.IsRegularFUP())
                            return -1;
                        else
                            return x.FloorVersion.CompareTo(y.FloorVersion);
                    }
                }
            }
        }

        /// <summary>
        /// Clears the table and rebuilds it grouped by DestinationModel, sorting a model's list
        /// each time an entry joins it. A null list leaves the table empty. It logs the content and
        /// notifies MupReady after releasing the lock.
        /// </summary>
        public void SetLocalMupInfo(List<FtpInformation> mupInfo)
        {
            lock (m_LocalMupInfo)
            {
                m_LocalMupInfo.Clear();
                if (mupInfo != null)
                {
                    foreach (FtpInformation ftpInfo in mupInfo)
                    {
                        List<FtpInformation> localFlexList;
                        if (m_LocalMupInfo.ContainsKey(ftpInfo.DestinationModel))
                        {
                            localFlexList = m_LocalMupInfo[ftpInfo.DestinationModel];
                            localFlexList.Add(ftpInfo);
                            localFlexList.Sort(CompareFtpInfoByFloorVersion);
                        }
                        else
                        {
                            localFlexList = new List<FtpInformation>();
                            localFlexList.Add(ftpInfo);
                            m_LocalMupInfo.Add(ftpInfo.DestinationModel, localFlexList);
                        }
                    }
                    IEnumerable<string> modelList = m_LocalMupInfo.Keys;
                    if (modelList.Count() > 0)
                    {
                        int i = 1;
                        Utils.LogN("Upgrade File content: ");
                        foreach (string model in modelList)
                        {
                            List<FtpInformation> localFlexList = m_LocalMupInfo[model];
                            string msg = i.ToString() + ") Model <" + model + ">: ";
                            // Continuation lines for the same model are indented by the width of
                            // the numbered prefix.
                            string blanked = new string(' ', msg.Length);
                            foreach (FtpInformation mup in localFlexList)
                            {
                                if (mup.IsRegularFUP())
                                    msg += "Nominal TargetVersion <" + mup.FileVersion;
                                else
                                {
                                    msg += "FloorVersion <" + mup.FloorVersion.ToString();
                                    msg += "> - TargetVersion <" + mup.FileVersion;
                                }
                                msg += "> decoded as <" + Utils.ParseBelbedexVersion(mup.FileVersion).ToString() + ">";
                                Utils.LogN(msg);
                                msg = blanked;
                            }
                            i++;
                        }
                    }
                    else
                        Utils.LogN("Upgrade File content: EMPTY");
                }
            }
            NotifyPropertyChanged("MupReady");
        }

        /// <summary>
        /// Each entry must read "model:version". For example, "1160.3 : 2.1" is stored under the
        /// combined key with version "2.1". A null or empty list clears this table and also the
        /// reflected statuses, taking that lock inside this one.
        /// </summary>
        public void SetRemoteMupInfo(List<string> values)
        {
            lock (m_RemoteMupInfo)
            {
                m_RemoteMupInfo.Clear();
                string msg = "RemoteMupInfo: ";
                string blanked = new String(' ', msg.Length);
                if (values != null && values.Count > 0)
                {
                    foreach (string pair in values)
                    {
                        // An entry with no colon or with more than one, such as "A:1:2", does not
                        // give two parts and is logged as ignored.
                        string[] record = pair.Split(new char[] { ':' });
                        if (record.Length == 2)
                        {
                            string model = record[0].Trim();
                            // Both model names are stored under one combined key, so a device
                            // reporting either name has to be looked up with that combined key.
                            // A repeated key keeps the last version listed.
                            if ((model.Equals("1139.3") ||
                                 model.Equals("1160.3")))
                                model = "1160.3-1139.3";
                            string version = record[1].Trim();
                            Utils.LogV(blanked + model + " -> Ver. " + version);
                            m_RemoteMupInfo[model] = version;
                        }
                        else
                        {
                            Utils.LogV(msg + pair + " ignored");
                        }
                    }
                }
                else
                {
                    Utils.LogV(msg + "Cleared");
                    lock (m_ReflectedDeviceStatus)
                        m_ReflectedDeviceStatus.Clear();
                }
            }
        }
        #endregion
        //---------------------------------------------------------------------------------------------
        public FtpInformation GetLocalFupInfo(string deviceModel, string deviceVersion)
        {
            // The list is ascending, so the scan picks the first regular package, or the first
            // floor package whose FloorVersion is above the device version. Example with floors
            // 1.0 and 2.0 plus a regular package: device 1.5 gets floor 2.0, and device 2.5 gets
            // the regular package. Without a regular package, device 2.5 gets null.
            FtpInformation targetFlexUpInfo = null;

            lock (m_LocalMupInfo)
            {
                if (!string.IsNullOrWhiteSpace(deviceModel) && m_LocalMupInfo.ContainsKey(deviceModel))
                {
                    List<FtpInformation> modelFlexUpList = m_LocalMupInfo[deviceModel];
                    if (modelFlexUpList != null && modelFlexUpList.Count > 0)
                    {
                        /*Regular Flex Up always are saved alone into our collection*/
                        if (modelFlexUpList[0].IsRegularFUP())
                        {
                            targetFlexUpInfo = modelFlexUpList[0];
                        }
                        else
                        {
                            /*Flex Up Requires Floors!!*/
                            /*Local Model: List of Target/Flor Versions ordered by FloorVersion*/
                            Version ver = Utils.ParseBelbedexVersion(deviceVersion);
                            foreach (FtpInformation info in modelFlexUpList)
                            {
                                if (info.IsRegularFUP() || (ver < info.FloorVersion))
                                {
                                    targetFlexUpInfo = info;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return targetFlexUpInfo;
        }

        /*TftpServerA can unintentionally replace a Regular Flex Up to a Flex Up with Floors,
          to avoid this, this method tries to keep the Server Selected MUP when possible*/
        public string GetExpectedVersion(string deviceModel, string deviceVersion, out bool tFUP)
        {
            // A remote version takes priority and leaves tFUP false. Otherwise the local package
            // decides: tFUP is set when that package has a floor. A blank model or no local match
            // gives an empty string.
            tFUP = false;
            if (string.IsNullOrWhiteSpace(deviceModel))
                return string.Empty;

            lock (m_RemoteMupInfo)
            {
                if (m_RemoteMupInfo.ContainsKey(deviceModel))
                    return m_RemoteMupInfo[deviceModel].Trim();
            }

            FtpInformation localFupInfo = GetLocalFupInfo(deviceModel, deviceVersion);
            if (localFupInfo == null)
                return "";

            tFUP = !localFupInfo.IsRegularFUP();
            return localFupInfo.FileVersion;
        }
        #endregion

        #region Can Exe Methods & properties
        /// <summary>
        /// The Can* setters notify only on a real change. Only CanStopMonitor can be set from
        /// outside the class.
        /// </summary>
        public bool CanUpdate
        {
            get
            {
                return m_canUpdate;
            }
            private set
            {
                if (m_canUpdate != value)
                {
                    m_canUpdate = value;
                    NotifyPropertyChanged("CanUpdate");
                }
            }
        }

        public bool CanClearWarning
        {
            get
            {
                return m_canClearWarning;
            }
            private set
            {
                if (m_canClearWarning != value)
                {
                    m_canClearWarning = value;
                    NotifyPropertyChanged("CanClearWarning");
                }
            }
        }

        public bool CanSetFlexConf
        {
            get
            {
                return m_canSetFlexConf;
            }
            private set
            {
                if (m_canSetFlexConf != value)
                {
                    m_canSetFlexConf = value;
                    NotifyPropertyChanged("CanSetFlexConf");
                }
            }
        }
        public bool CanStopMonitor
        {
            get
            {
                return m_canStopMonitor;
            }
            set
            {
                if (m_canStopMonitor != value)
                {
                    m_canStopMonitor = value;
                    NotifyPropertyChanged("CanStopMonitor");
                }
            }
        }

        /// <summary>
        /// Update needs IDLE, a loaded local package table and a selected device whose version is a
        /// mismatch or obsolete. Flex configuration needs IDLE, a loaded table and a flexable
        /// selected device. Clearing warnings is allowed only in WARNING.
        /// </summary>
        internal void SetCanExeCommands()
        {
            try
            {
                bool IsIdle = (ManagerState == FWUpdateState.IDLE);
                bool TargtMissmatch = SelectedDevices.Any(x => x.VersionMatch == DeviceDescriptor.eVersionMatch.MISMATCH);
                bool TargtObsolete = SelectedDevices.Any(x => x.VersionMatch == DeviceDescriptor.eVersionMatch.OBSOLETE);

                CanUpdate = (IsIdle && MupReady) && (TargtMissmatch || TargtObsolete);

                bool deviceFlxCapable = SelectedDevices.Any(x => x.IsFlexable);
                CanSetFlexConf = (IsIdle && MupReady) && (deviceFlxCapable);

                CanClearWarning = (ManagerState == FWUpdateState.WARNING);
            }
            catch
            { }
        }
        #endregion Can Exe Methods

        #region Managed State access
        private DateTime m_stateStartTime = DateTime.Now;
        /// <summary>
        /// Every change resets m_stateStartTime, which the CLEAR_WARNING and APPLY_FLEX_OPT
        /// timeouts measure from. CommandRunning is notified too because it is derived from this
        /// state.
        /// </summary>
        public FWUpdateState ManagerState
        {
            get
            {
                return m_state;
            }
            private set
            {
                if (value != m_state)
                {
                    try
                    {
                        m_state = value;
                        m_stateStartTime = DateTime.Now;
                        NotifyPropertyChanged("ManagerState");
                        NotifyPropertyChanged("CommandRunning");
                    }
                    catch
                    {
                    }
                }
            }
        }
        /// <summary>
        /// True in every state other than IDLE and WARNING, SRV_MONITOR included.
        /// </summary>
        public bool CommandRunning
        {
            get
            {
                return m_state != FWUpdateState.IDLE &&
                       m_state != FWUpdateState.WARNING;
            }
        }
        #endregion

        #region Update GUI Methods and properties
        private DateTime m_lastGuiUpdateTime = DateTime.Now;
        /// <summary>
        /// Shared by the supervisor and polling threads and skipped if it ran within the last 250
        /// ms. It counts over all devices, not only the selected ones. Each device falls into at
        /// most one status counter; the checked and up-to-date counts are independent of status.
        /// </summary>
        private void updateGuiDeviceInfo()
        {
            if (!Utils.TimeElapsed(m_lastGuiUpdateTime, TimeSpan.FromMilliseconds(250)))
                return;
            m_lastGuiUpdateTime = DateTime.Now;

            int totalDevCheck = 0;
            int totalDevUpToDate = 0;
            int totalDevDead = 0;
            int totalDevAlive = 0;
            int totalDevUnknown = 0;
            int totalDevError = 0;
            int totalDevWorking = 0;
            int totalDevices = 0;

            if (DeviceList != null)
            {
                totalDevices = DeviceList.Count;
                for (int i = 0; i < totalDevices; ++i)
                {
                    if (DeviceList[i].Checked)
                        ++totalDevCheck;

                    if (DeviceList[i].VersionMatch == DeviceDescriptor.eVersionMatch.MATCH)
                        ++totalDevUpToDate;

                    if (DeviceList[i].Status == DeviceDescriptor.eDeviceStatus.DEAD)
                        ++totalDevDead;
                    else if (DeviceList[i].Status == DeviceDescriptor.eDeviceStatus.ALIVE)
                        ++totalDevAlive;
                    else if (DeviceList[i].Status == DeviceDescriptor.eDeviceStatus.UNKNOWN)
                        ++totalDevUnknown;
                    else if (DeviceList[i].Status == DeviceDescriptor.eDeviceStatus.ERROR)
                        ++totalDevError;
                    else if (DeviceList[i].Status == DeviceDescriptor.eDeviceStatus.WORKING)
                        ++totalDevWorking;
                }

            }
            string msg = Application.Current.Resources["SelectionReport"].ToString();
            SelectionInfo = string.Format(msg, totalDevCheck, totalDevices);

            msg = Application.Current.Resources["UpdateReport"].ToString();
            UpdateInfo = string.Format(msg, totalDevUpToDate, totalDevices);

            TotalDevDead = totalDevDead;
            TotalDevAlive = totalDevAlive;
            TotalDevUnknown = totalDevUnknown;
            TotalDevError = totalDevError;
            TotalDevWorking = totalDevWorking;
            TotalDevUpdated = totalDevUpToDate;
        }

        /// <summary>
        /// A plain write; the polling loop reads it before each device.
        /// </summary>
        private void SetRefresh(bool on)
        {
            m_RefreshOn = on;
        }
        #endregion Update GUI methods
    }
}
