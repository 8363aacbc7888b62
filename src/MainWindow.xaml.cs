/*
 * Builds the program's main window: it owns the device configuration, the project manager and a
 * background receive worker, and joins them to the firmware update and check managers and to the
 * library's notifications. Selecting a network writes the project's LocalNetworkIP; the project's
 * change event then runs ApplyNetwork, which starts discovery. OnEndOfDiscovery turns the reported
 * system flags into a GUI mode, and that mode decides device polling and whether firmware import
 * is allowed. While the update manager runs a command, the device list, mode and polling are kept
 * as they are. Message boxes raised from notification handlers are posted through the Dispatcher
 * instead of being shown inside the handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Win32;
using DorroVan.Fup;
using DorroVan.Projects;
using UClassLibrary;
using UPTK_Extension;

namespace DorroVan
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: creates the program's parts and joins them.
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// UNDEFINED_MODE is the value before any discovery has ended; OnEndOfDiscovery only ever
        /// picks one of the other four.
        /// </summary>
        public enum eGuiMode
        {
            UNDEFINED_MODE,
            DISABLED_MODE,
            PASSIVE_MODE,
            ACTIVE_MODE,
            FULL_MODE
        }

        /// <summary>
        /// DISCOVERY_TIME_MS is handed to StartDiscovery; ADD_DEVICE_TIME_MS is the wait handed to
        /// every AddDeviceByIp call, from the dialog and from provisioning alike.
        /// </summary>
        private const int DISCOVERY_TIME_MS = 5000;
        private const int ADD_DEVICE_TIME_MS = 3000;
        private const string PROJECT_FILTER = "DorroVan project (*.dvp)|*.dvp";

        private Configuration m_configuration = new Configuration();
        private ProjectsManager m_projects = new ProjectsManager();
        private RxWorker m_rxWorker = new RxWorker();
        private StandardInterface m_stdInterface;
        private CmdInfoWindow m_cmdInfoWindow;
        private DispatcherTimer m_provisioningTimer;
        /// <summary>
        /// Because this starts undefined, the first finished discovery always counts as a mode
        /// change and shows its mode message, unless a command is running.
        /// </summary>
        private eGuiMode m_guiMode = eGuiMode.UNDEFINED_MODE;
        /// <summary>
        /// The state before the latest one; OnManagerStateChanged uses it to choose which warning
        /// box explains a new WARNING.
        /// </summary>
        private FWUpdateState m_lastManagerState = FWUpdateState.IDLE;
        /// <summary>
        /// -1 means no subnet result has been shown for this network yet, so the first check always
        /// reports a result of 1 or 2.
        /// </summary>
        private int m_subnetResult = -1;
        /// <summary>
        /// Set when polling was turned off while a command still ran; the mode's polling comes back
        /// once the manager no longer reports a running command.
        /// </summary>
        private bool m_restorePolling;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The window is its own DataContext, so raising a property name here makes its bindings
        /// read that property again.
        /// </summary>
        private void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public FWUpdateManager FupDistributor
        {
            get { return FWUpdateManager.Instance; }
        }
        public FWCheckManager FupChecker
        {
            get { return FWCheckManager.Instance; }
        }
        public ProjectsManager Projects
        {
            get { return m_projects; }
        }
        public List<Utils.NetworkInterfaceData> Networks { get; private set; }
        /// <summary>
        /// Each read asks the configuration for the devices passing the current model filter;
        /// NotifyPropertyChanged("Devices") is what refreshes the list.
        /// </summary>
        public List<DeviceDescriptor> Devices
        {
            get { return m_configuration.GetFilteredDevices(); }
        }
        public List<string> Models
        {
            get { return m_configuration.GetModelList(); }
        }
        /// <summary>
        /// Import permission depends on the mode, so every mode change recomputes it.
        /// </summary>
        public eGuiMode GuiMode
        {
            get { return m_guiMode; }
            private set
            {
                m_guiMode = value;
                NotifyPropertyChanged("GuiMode");
                UpdateImportAllowed();
            }
        }

        /// <summary>
        /// Networks and the DataContext are set before InitializeComponent, so the network list is
        /// already there when the XAML's bindings are first read.
        /// </summary>
        public MainWindow()
        {
            Networks = Utils.GetActiveNetworkInterfaces();
            this.DataContext = this;
            InitializeComponent();

            // Each Subscribe ties one library notification, named by component, command and
            // optional sub-command, to its handler below.
            m_stdInterface = StandardInterface.getInstance();
            m_stdInterface.Subscribe(OnDevicesMapChanged, true, StandardInterface.CMP_MCAST, StandardInterface.CMD_MCAST_NOTIFY, StandardInterface.SUB_MCAST_DEVMAP_CHANGED);
            m_stdInterface.Subscribe(OnEndOfDiscovery, true, StandardInterface.CMP_WORKING_MODE_DETECTOR, StandardInterface.CMD_WMD_DISCOVERY_RESULT);
            m_stdInterface.Subscribe(OnServerDevStatus, true, StandardInterface.CMP_UPGRADE, StandardInterface.CMD_UPGRADE_NOTIFICATION, StandardInterface.SUB_UPGRADE_DEV_STATUS);
            m_stdInterface.Subscribe(OnServerMupInfo, true, StandardInterface.CMP_UPGRADE, StandardInterface.CMD_UPGRADE_NOTIFICATION, StandardInterface.SUB_UPGRADE_MUP_INFO);
            m_stdInterface.Subscribe(OnServerDirectorInfo, true, StandardInterface.CMP_UPGRADE, StandardInterface.CMD_UPGRADE_NOTIFICATION, StandardInterface.SUB_UPGRADE_DIRECTOR_INFO);
            m_stdInterface.Subscribe(OnRebootResult, true, StandardInterface.CMP_IPV_ADAPTER, StandardInterface.CMD_IPV_TRAME_REBOOT);

            // Device replies are ASCII XML, like the commands sent to them.
            m_rxWorker.RxUpdateDataEvent += (ip, mac, data) => FupDistributor.OnDeviceMessage(ip, mac, Encoding.ASCII.GetString(data));
            // Server service data is a '|' separated list and goes to the update manager with the
            // sender's MAC kept apart.
            m_rxWorker.RxFupServiceDataEvent += (ip, mac, data) => FupDistributor.OnServerMessage(mac, Encoding.ASCII.GetString(data).Split('|').ToList());
            m_rxWorker.RxResponseDataEvent += OnProvisioningResponse;
            // The worker's loop runs on its own background thread until OnWindowClosing sets
            // ExitLoop.
            new Thread(m_rxWorker.Loop) { Name = "RxWorker.Loop", IsBackground = true }.Start();

            // Started by AskProvisioningServer and stopped by the first reply or by its own first
            // tick.
            m_provisioningTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            m_provisioningTimer.Tick += OnProvisioningTimeout;

            FupDistributor.PropertyChanged += OnManagerPropertyChanged;
            FupChecker.ImportResultEvent += OnImportResult;
            // Any change to device data marks the project dirty, which is what makes closing ask
            // whether to save.
            m_configuration.DeviceDataChanged += (s, e) => m_projects.Data.Dirty = true;
            m_projects.Data.PropertyChanged += OnProjectDataChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        }

        /// <summary>
        /// The polling delay is taken from the project data on load; later changes arrive through
        /// OnProjectDataChanged.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            FupDistributor.DevicePollingDelay = m_projects.Data.DevicePollingDelay;
            new StyledMessageBox(this).ShowNoNetworkSelected();
        }

        #region Network and discovery
        /// <summary>
        /// Only the project data is written here; its LocalNetworkIP change event then runs
        /// ApplyNetwork.
        /// </summary>
        private void OnNetworkSelected(object sender, SelectionChangedEventArgs e)
        {
            Utils.NetworkInterfaceData nic = cmbNetwork.SelectedItem as Utils.NetworkInterfaceData;
            if (nic != null)
                m_projects.Data.LocalNetworkIP = nic.IpAddress.ToString();
        }

        /// <summary>
        /// Matched by the IP text stored in the project, so it is null when that address is not on
        /// any active interface.
        /// </summary>
        private Utils.NetworkInterfaceData SelectedNetwork
        {
            get { return Networks.FirstOrDefault(n => n.IpAddress.ToString() == m_projects.Data.LocalNetworkIP); }
        }

        /// <summary>
        /// Setting SelectedItem raises OnNetworkSelected, which writes back the same address.
        /// </summary>
        private void ApplyNetwork()
        {
            cmbNetwork.SelectedItem = SelectedNetwork;
            if (SelectedNetwork == null)
            {
                // A project's network that is not active here; a new project has none yet.
                if (!string.IsNullOrEmpty(m_projects.Data.LocalNetworkIP))
                    new StyledMessageBox(this).ShowNoNetworkSelected();
                return;
            }
            // The checker and the distributor get the network before the map is shown and
            // discovery starts, so the messages that follow are bound to it.
            FupChecker.LocalNetworkIp = m_projects.Data.LocalNetworkIP;
            FupDistributor.LocalNetworkMac = m_projects.Data.LocalNetworkMAC;
            // Reset so that the new network's first subnet check reports its result even if it
            // matches the previous network's.
            m_subnetResult = -1;
            // The list shows this network's map, a project's saved one included, until discovery
            // changes it.
            OnDevicesMapChanged(null);
            // The discovery result arrives later in OnEndOfDiscovery.
            UPTK_Extension_Wrapper.StartDiscovery(m_projects.Data.LocalNetworkMAC, DISCOVERY_TIME_MS);
            AskProvisioningServer();
        }

        /// <summary>
        /// NetworkChange raises this off the window's thread, so all the work is posted to the
        /// Dispatcher.
        /// </summary>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Read from the old list, so the warning is shown only when the chosen network was
                // present and has now gone; the project keeps its address, so the selection comes
                // back if the network returns.
                bool wasSelected = SelectedNetwork != null;
                Networks = Utils.GetActiveNetworkInterfaces();
                NotifyPropertyChanged("Networks");
                cmbNetwork.SelectedItem = SelectedNetwork;
                if (wasSelected && SelectedNetwork == null)
                    new StyledMessageBox(this).ShowWorkingNetworkDisconnected();
            }));
        }

        /// <summary>
        /// The parameter is a '|' separated list of flags; each is trimmed, prefixed with
        /// "SYSINFO_" and parsed by name, and names that are not in the enum are skipped. For
        /// example "IPV_SERVER|PROTECTED_IPC_VERSION" sets both flags and leads to ACTIVE_MODE.
        /// </summary>
        private void OnEndOfDiscovery(UPTK_Extension_Wrapper.IPSStandardMessage msg)
        {
            m_configuration.SetSystemInfo(Configuration.SystemInfo.SYSINFO_RESET);
            foreach (string flag in msg.parameter.Split('|'))
            {
                Configuration.SystemInfo info;
                if (Enum.TryParse("SYSINFO_" + flag.Trim(), out info))
                    m_configuration.SetSystemInfo(info);
            }

            // OLD_DORROVAN wins over everything and gives DISABLED_MODE; otherwise an IPV server
            // gives ACTIVE_MODE with PROTECTED_IPC_VERSION and PASSIVE_MODE without it; no server
            // at all gives FULL_MODE.
            eGuiMode mode = eGuiMode.FULL_MODE;
            if (m_configuration.IsSystemInfoSet(Configuration.SystemInfo.SYSINFO_OLD_DORROVAN))
                mode = eGuiMode.DISABLED_MODE;
            else if (m_configuration.IsSystemInfoSet(Configuration.SystemInfo.SYSINFO_IPV_SERVER))
                mode = m_configuration.IsSystemInfoSet(Configuration.SystemInfo.SYSINFO_PROTECTED_IPC_VERSION) ? eGuiMode.ACTIVE_MODE : eGuiMode.PASSIVE_MODE;

            // Boxes are shown after this handler returns, which frees the library's receive thread.
            StyledMessageBox msgBox = new StyledMessageBox(this);
            // Read before the command check so the failure box can name both the mode that was
            // found and the mode that stays.
            eGuiMode current = GuiMode;
            if (FupDistributor.CommandRunning)
            {
                // The running command keeps the current mode and polling.
                if (mode != current)
                    Dispatcher.BeginInvoke(new Action(() => msgBox.ShowGuiModeSwitchFailed(mode, current)));
                return;
            }
            if (mode != current)
            {
                GuiMode = mode;
                Dispatcher.BeginInvoke(new Action(() => msgBox.ShowGuiModeMessage(mode)));
            }
            // Applied even when the mode did not change, so devices found since the last discovery
            // get the mode's polling too.
            m_configuration.SetPollingMode(PollingMode);

            // With a server present, its firmware list and its director state are asked for; the
            // answers come back in OnServerMupInfo and OnServerDirectorInfo.
            if (m_configuration.IsSystemInfoSet(Configuration.SystemInfo.SYSINFO_IPV_SERVER))
            {
                StandardInterface.Send_CMD_UPGRADE_GET_MUP_INFO();
                StandardInterface.Send_CMD_UPGRADE_GET_DIRECTOR_INFO();
            }
        }

        /// <summary>
        /// FULL_MODE polls fully and ACTIVE_MODE in protected form; PASSIVE, DISABLED and UNDEFINED
        /// modes poll nothing.
        /// </summary>
        private ePollingMode PollingMode
        {
            get
            {
                if (GuiMode == eGuiMode.FULL_MODE)
                    return ePollingMode.FULL;
                if (GuiMode == eGuiMode.ACTIVE_MODE)
                    return ePollingMode.PROTECTED;
                return ePollingMode.OFF;
            }
        }
        #endregion

        #region Device list
        /// <summary>
        /// Called with a null message from ApplyNetwork, which is why msg is never read; the whole
        /// map of the chosen network is read each time.
        /// </summary>
        private void OnDevicesMapChanged(UPTK_Extension_Wrapper.IPSStandardMessage msg)
        {
            List<DeviceDescriptor> devices = UPTK_Extension_Wrapper.ReadDevicesMap(m_projects.Data.LocalNetworkMAC).Select(ToDevice).ToList();
            if (FupDistributor.CommandRunning)
            {
                // The list stays as it is while a command runs; only the shown data follows.
                foreach (DeviceDescriptor dev in devices)
                    m_configuration.UpdateDevice(dev);
                return;
            }

            // Devices are added one by one and the saved project options applied to each, then
            // SetDevices runs once for the whole set, before the subnet check and the distributor
            // see the new list.
            foreach (DeviceDescriptor dev in devices)
            {
                m_configuration.AddDevice(dev);
                // A selection saved in the project wins over the one carried by MAC.
                m_projects.GetSavedDeviceOptions(dev);
            }
            m_configuration.SetDevices();
            CheckSubnets();
            FupDistributor.DeviceList = m_configuration.GetAllDevices();
            m_configuration.SetPollingMode(PollingMode);
            RefreshDeviceList();
        }

        /// <summary>
        /// Copies one map entry into a DeviceDescriptor; only server devices get a preset group
        /// selection.
        /// </summary>
        private static DeviceDescriptor ToDevice(UPTK_Extension_Wrapper.McastDescriptor d)
        {
            DeviceDescriptor dev = new DeviceDescriptor();
            dev.MacAddr = d.Mac;
            dev.IpAddr = d.Ip;
            dev.DevType = (int)d.Type;
            dev.Model = d.Model;
            dev.Name = d.Name;
            dev.Description = d.Description;
            dev.Version = d.Version;
            dev.BaseVersion = d.BaseVersion;
            dev.TopologicCode = d.TopologicCode;
            dev.setMode(d.Mode, d.ModeOptions);
            if (d.Type == UPTK_Extension_Wrapper.McastDevType.SERVER)
                dev.GroupSelection = DeviceDescriptor.eGroupSelection.IPC_SERVER;
            return dev;
        }

        /// <summary>
        /// Nothing is checked with no network chosen or no devices, so an empty map never triggers
        /// a warning.
        /// </summary>
        private void CheckSubnets()
        {
            Utils.NetworkInterfaceData nic = SelectedNetwork;
            List<DeviceDescriptor> devices = m_configuration.GetAllDevices();
            if (nic == null || devices.Count == 0)
                return;

            string network = Utils.GetNetworkAddress(nic.IpAddress, nic.SubnetMask).ToString();
            int outside = devices.Count(d => !d.CheckSubnetIP(network, nic.SubnetMask));
            // 0: all inside, 1: some outside, 2: all outside. Told once per change.
            int result = (outside == 0) ? 0 : (outside < devices.Count ? 1 : 2);
            // A result of 0 is stored silently, so a later return to 1 or 2 is told again.
            if (result != m_subnetResult)
            {
                m_subnetResult = result;
                // Shown after the map-changed handler returns, as in OnEndOfDiscovery.
                if (result == 1)
                    Dispatcher.BeginInvoke(new Action(() => new StyledMessageBox(this).ShowNetworkCheckWarning()));
                else if (result == 2)
                    Dispatcher.BeginInvoke(new Action(() => new StyledMessageBox(this).ShowNetworkCheckError()));
            }
        }

        /// <summary>
        /// The chosen model is read before Models is refreshed and put back afterwards, so
        /// re-reading the model list keeps the filter the user picked.
        /// </summary>
        private void RefreshDeviceList()
        {
            string model = cmbModelFilter.SelectedItem as string;
            NotifyPropertyChanged("Models");
            cmbModelFilter.SelectedItem = model;
            NotifyPropertyChanged("Devices");
            ApplyOrdering();
        }

        /// <summary>
        /// A null selection, as can happen while the model list is refreshed, leaves the filter
        /// unchanged.
        /// </summary>
        private void OnModelFilterChanged(object sender, SelectionChangedEventArgs e)
        {
            string model = cmbModelFilter.SelectedItem as string;
            if (model == null)
                return;
            m_configuration.SetFilter(model);
            NotifyPropertyChanged("Devices");
            ApplyOrdering();
        }

        /// <summary>
        /// These four buttons act through the configuration on the devices the list shows.
        /// </summary>
        private void OnButtonSelectAll(object sender, RoutedEventArgs e)
        {
            m_configuration.CheckVisible(true);
        }
        private void OnButtonInvert(object sender, RoutedEventArgs e)
        {
            m_configuration.ToggleCheckVisible();
        }
        private void OnButtonUncheckUpdated(object sender, RoutedEventArgs e)
        {
            m_configuration.UncheckVisibleUpdated();
        }
        private void OnButtonUncheckNotAlive(object sender, RoutedEventArgs e)
        {
            m_configuration.UncheckVisibleNotAlive();
        }

        /// <summary>
        /// Only columns bound with a plain Binding can be sorted, and the binding's path is the
        /// sort property. Clicking "Name" once sorts ascending, again descending, a third time
        /// ascending; clicking another column always starts ascending.
        /// </summary>
        private void OnColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader header = e.OriginalSource as GridViewColumnHeader;
            Binding binding = (header != null && header.Column != null) ? header.Column.DisplayMemberBinding as Binding : null;
            if (binding == null)
                return;
            string column = binding.Path.Path;
            // A second click on the same column reverses the order.
            m_projects.Data.OrderingDirection = (m_projects.Data.OrderingColumn == column && m_projects.Data.OrderingDirection == ListSortDirection.Ascending)
                ? ListSortDirection.Descending : ListSortDirection.Ascending;
            // Column and direction live in the project data, so a saved project keeps its
            // ordering.
            m_projects.Data.OrderingColumn = column;
            ApplyOrdering();
        }

        /// <summary>
        /// Sort descriptions belong to the view of the current ItemsSource, which is why every
        /// refresh of Devices is followed by this call.
        /// </summary>
        private void ApplyOrdering()
        {
            ICollectionView view = CollectionViewSource.GetDefaultView(lvDevices.ItemsSource);
            if (view == null)
                return;
            view.SortDescriptions.Clear();
            if (!string.IsNullOrWhiteSpace(m_projects.Data.OrderingColumn))
                view.SortDescriptions.Add(new SortDescription(m_projects.Data.OrderingColumn, m_projects.Data.OrderingDirection));
        }
        #endregion

        #region Add / remove devices
        /// <summary>
        /// UNKNOWN_DEV_TYPE is left out of the choices; provisioning uses it for devices whose type
        /// is not known.
        /// </summary>
        private void OnButtonAddDevice(object sender, RoutedEventArgs e)
        {
            AddDeviceWnd wnd = new AddDeviceWnd();
            wnd.Owner = this;
            wnd.TypeList = Enum.GetValues(typeof(UPTK_Extension_Wrapper.McastDevType)).Cast<UPTK_Extension_Wrapper.McastDevType>()
                .Where(t => t != UPTK_Extension_Wrapper.McastDevType.UNKNOWN_DEV_TYPE).ToList();
            if (wnd.ShowDialog() != true)
                return;

            // The library's notifications need this thread while it waits for the device.
            string localMac = m_projects.Data.LocalNetworkMAC, ip = wnd.IpAddress, model = wnd.Model;
            UPTK_Extension_Wrapper.McastDevType type = wnd.DevType;
            new Thread(() =>
            {
                int result = UPTK_Extension_Wrapper.AddDeviceByIp(localMac, ip, type, model, ADD_DEVICE_TIME_MS);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A result of 1 means the remote MAC was not found; any other nonzero result
                    // is a general failure, and 0 shows nothing.
                    if (result == 1)
                        new StyledMessageBox(this).ShowRemoteMacNotFound();
                    else if (result != 0)
                        new StyledMessageBox(this).ShowAddDeviceError();
                }));
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Erases the device maps of the chosen network only after the operator says yes.
        /// </summary>
        private void OnButtonRemoveDevices(object sender, RoutedEventArgs e)
        {
            if (new StyledMessageBox(this).ShowAskRemoveDevices() == MessageBoxResult.Yes)
                UPTK_Extension_Wrapper.EraseDevicesMaps(m_projects.Data.LocalNetworkMAC);
        }
        #endregion

        #region Commands
        /// <summary>
        /// One commands window is reused while open; its reference is cleared when it closes, so
        /// the next click builds a new one.
        /// </summary>
        private void OnButtonCommands(object sender, RoutedEventArgs e)
        {
            if (m_cmdInfoWindow == null)
            {
                m_cmdInfoWindow = new CmdInfoWindow();
                m_cmdInfoWindow.Owner = this;
                m_cmdInfoWindow.Closed += (s, a) => m_cmdInfoWindow = null;
            }
            m_cmdInfoWindow.Show();
        }

        /// <summary>
        /// Checks every device and then asks the whole-plant confirmation, which lists no per-model
        /// counts.
        /// </summary>
        public void StartPlantUpdate()
        {
            m_configuration.CheckAll(true);
            StartUpdateCommand(true);
        }

        /// <summary>
        /// Updates the selected devices; wholePlant only changes the confirmation asked.
        /// </summary>
        public void StartUpdateCommand(bool wholePlant)
        {
            // The checks run in order: firmware loaded, no warning pending, then at least one
            // selected device that needs an update.
            StyledMessageBox msgBox = new StyledMessageBox(this);
            if (!FupDistributor.MupReady)
            {
                // The argument tells the alert whether any device reports a firmware version.
                msgBox.ShowMissingFupAlert(m_configuration.GetAllDevices().Any(d => !string.IsNullOrWhiteSpace(d.Version)));
                return;
            }
            if (FupDistributor.ManagerState == FWUpdateState.WARNING)
            {
                msgBox.ShowClearWarningAlert();
                return;
            }
            // This list only decides the count shown and the "already updated" case; StartUpdate
            // works from the manager's own selection.
            List<DeviceDescriptor> toUpdate = FupDistributor.SelectedDevices.Where(d => d.VersionMatch == DeviceDescriptor.eVersionMatch.MISMATCH
                                                                                   || d.VersionMatch == DeviceDescriptor.eVersionMatch.OBSOLETE).ToList();
            if (toUpdate.Count == 0)
            {
                msgBox.ShowPlantAlreadyUpdated();
                return;
            }
            if (msgBox.ShowUpgradeConfirmation(wholePlant ? null : CountByModel(toUpdate)) == MessageBoxResult.Yes)
                FupDistributor.StartUpdate();
        }

        public void ClearErrorsCommand()
        {
            FupDistributor.ClearErrors();
        }

        public void SetFlexCommand()
        {
            // Only flexable devices among the selected ones are counted for the confirmation; the
            // count is not tested for zero.
            List<DeviceDescriptor> flexable = FupDistributor.SelectedDevices.Where(d => d.IsFlexable).ToList();
            if (new StyledMessageBox(this).ShowFlexConfigConfirmation(CountByModel(flexable)) == MessageBoxResult.Yes)
                FupDistributor.SetFlexConf();
        }

        /// <summary>
        /// Turns polling off, which ends the running command; once none runs, the devices get back
        /// the mode's polling. Returns false when the operator declines.
        /// </summary>
        public bool StopAutomation(bool askConfirmation)
        {
            StyledMessageBox msgBox = new StyledMessageBox(this);
            if (askConfirmation && msgBox.ShowConfirmStopAutomation() != MessageBoxResult.Yes)
                return false;

            // Read before polling is turned off, so the warning reflects downloads that were
            // running when the stop was asked.
            bool downloading = m_configuration.GetAllDevices().Any(d => d.DeviceSubstate == FWUpdateSubstate.DOWNLOADING
                                                                     || d.DeviceSubstate == FWUpdateSubstate.S_DOWNLOADING);
            // Polling always goes OFF first; if no command is running the mode's polling is set
            // straight back, otherwise OnManagerStateChanged restores it later.
            m_configuration.SetPollingMode(ePollingMode.OFF);
            m_restorePolling = FupDistributor.CommandRunning;
            if (!m_restorePolling)
                m_configuration.SetPollingMode(PollingMode);
            if (downloading)
                msgBox.ShowAbortedDownloadWarning();
            return true;
        }

        /// <summary>
        /// Groups by model name, e.g. models A, A, B give {A: 2, B: 1}.
        /// </summary>
        private static Dictionary<string, int> CountByModel(List<DeviceDescriptor> devices)
        {
            return devices.GroupBy(d => d.Model).ToDictionary(g => g.Key, g => g.Count());
        }

        /// <summary>
        /// Only ManagerState changes matter; other property names are ignored.
        /// </summary>
        private void OnManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "ManagerState")
                return;
            // Raised on the manager's thread: the state is read here, the window works on its own.
            FWUpdateState state = FupDistributor.ManagerState;
            Dispatcher.BeginInvoke(new Action(() => OnManagerStateChanged(state)));
        }

        /// <summary>
        /// Runs on the window's thread with the state captured when the event was raised;
        /// CommandRunning is read again here.
        /// </summary>
        private void OnManagerStateChanged(FWUpdateState state)
        {
            // Devices are locked while a command runs and unlocked when it ends.
            m_configuration.LockAll(FupDistributor.CommandRunning);
            UpdateImportAllowed();
            if (m_restorePolling && !FupDistributor.CommandRunning)
            {
                m_restorePolling = false;
                m_configuration.SetPollingMode(PollingMode);
            }
            // Entering server monitoring asks the server for the devices' status at once.
            if (state == FWUpdateState.SRV_MONITOR)
                StandardInterface.Send_CMD_UPGRADE_ASK_DEV_STATUS();
            // The warning box is chosen by the state the manager was in just before the warning;
            // other earlier states show nothing.
            if (state == FWUpdateState.WARNING)
            {
                StyledMessageBox msgBox = new StyledMessageBox(this);
                if (m_lastManagerState == FWUpdateState.IDLE)
                    msgBox.ShowAlertFromIdle();
                else if (m_lastManagerState == FWUpdateState.SAFE_DOWNLOAD || m_lastManagerState == FWUpdateState.SMART_UPDATE)
                    msgBox.ShowAlertFromUpdate();
                else if (m_lastManagerState == FWUpdateState.APPLY_FLEX_OPT)
                    msgBox.ShowAlertFromSetFlex();
                else if (m_lastManagerState == FWUpdateState.CLEAR_WARNING)
                    msgBox.ShowAlertFromClearAbort();
            }
            // Stored last, so the WARNING branch above still sees the previous state.
            m_lastManagerState = state;
        }
        #endregion

        #region Firmware
        /// <summary>
        /// Import needs no running command and ACTIVE or FULL mode; in PASSIVE mode or during a
        /// command it is refused.
        /// </summary>
        private void UpdateImportAllowed()
        {
            FupChecker.ImportAllowed = !FupDistributor.CommandRunning && (GuiMode == eGuiMode.ACTIVE_MODE || GuiMode == eGuiMode.FULL_MODE);
        }

        private void OnButtonImport(object sender, RoutedEventArgs e)
        {
            if (!FupChecker.ImportAllowed)
            {
                new StyledMessageBox(this).ShowImportNotAllowed();
                return;
            }
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "Upgrade files (*.up;*.mup)|*.up;*.mup";
            if (dlg.ShowDialog(this) == true)
                ImportFile(dlg.FileName);
        }

        /// <summary>
        /// The path goes into the project before importing, so a project opened later offers the
        /// same file again; the outcome arrives in OnImportResult.
        /// </summary>
        private void ImportFile(string pathname)
        {
            m_projects.Data.FupPathname = pathname;
            FupChecker.ImportLocalFup(pathname);
            FupChecker.ShowFupInfo(this);
        }

        /// <summary>
        /// A failed import clears the local firmware details by passing null.
        /// </summary>
        private void OnImportResult(bool success, string error)
        {
            FupDistributor.SetLocalMupInfo(success ? FupChecker.FupDetails : null);
            // The Update column (VersionMatch) follows the imported versions.
            RefreshDeviceList();
        }
        #endregion

        #region Projects
        /// <summary>
        /// The new project's file is chosen up front; the project manager creates it there.
        /// </summary>
        private void OnButtonNewProject(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = PROJECT_FILTER;
            if (dlg.ShowDialog(this) == true)
                m_projects.NewProject(dlg.FileName);
        }

        private void OnButtonOpenProject(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = PROJECT_FILTER;
            // A cancelled dialog or a project that fails to load leaves everything unchanged.
            if (dlg.ShowDialog(this) != true || !m_projects.LoadProject(dlg.FileName))
                return;

            // The project sets the logger's verbosity, which the check box does not hear of.
            BindingOperations.GetBindingExpressionBase(chkVerboseLog, CheckBox.IsCheckedProperty).UpdateTarget();
            // File.Exists returns false for a null or empty path, so a project without a saved
            // firmware file asks nothing.
            string fup = m_projects.Data.FupPathname;
            if (File.Exists(fup) && new StyledMessageBox(this).ShowAskForFileImport(fup) == MessageBoxResult.Yes)
            {
                if (FupChecker.ImportAllowed)
                    ImportFile(fup);
                else
                    new StyledMessageBox(this).ShowImportNotAllowed();
            }
        }

        private void OnButtonSaveProject(object sender, RoutedEventArgs e)
        {
            m_projects.SaveProject(m_configuration.GetAllDevices());
        }

        /// <summary>
        /// Changes to project data are routed to the part that uses them; other property names do
        /// nothing here.
        /// </summary>
        private void OnProjectDataChanged(object sender, PropertyChangedEventArgs e)
        {
            ProjectData data = m_projects.Data;
            switch (e.PropertyName)
            {
                case "LocalNetworkIP":
                    // Also runs when a loaded project brings its own network.
                    ApplyNetwork();
                    break;
                case "IpervoiceProvisioning":
                case "ProvisioningServer":
                    AskProvisioningServer();
                    break;
                case "UptkLogEnable":
                    // The library trace is started or stopped in the UPTK folder, with 1 meaning
                    // on and 0 off.
                    StandardInterface.Send_SUB_IPSTRACE_INIT(data.UptkLogEnable ? 1 : 0, 0, Path.Combine(App.UptkFolder, "uptk.log"));
                    StandardInterface.Send_SUB_IPSTRACE_ENABLE(0, "*", data.UptkLogEnable ? 1 : 0);
                    break;
                case "DevicePollingDelay":
                    FupDistributor.DevicePollingDelay = data.DevicePollingDelay;
                    break;
            }
        }
        #endregion

        #region Server monitor, provisioning and reboot results
        /// <summary>
        /// The first field is the device MAC and the rest go on as the device's values, e.g.
        /// "mac|mode|field" gives mac and ["mode", "field"].
        /// </summary>
        private void OnServerDevStatus(UPTK_Extension_Wrapper.IPSStandardMessage msg)
        {
            // "mac|mode|field|..."
            List<string> values = msg.parameter.Split('|').ToList();
            FupDistributor.OnServerMessage(values[0], values.Skip(1).ToList());
        }

        /// <summary>
        /// RemoveEmptyEntries makes an empty parameter an empty list instead of a list with one
        /// empty name.
        /// </summary>
        private void OnServerMupInfo(UPTK_Extension_Wrapper.IPSStandardMessage msg)
        {
            // "model:version|model:version|...", empty when the server has none
            FupDistributor.SetRemoteMupInfo(msg.parameter.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList());
        }

        /// <summary>
        /// The text is compared after trimming and upper-casing, so " running " also starts the
        /// monitor; any other answer only lets the monitor stop.
        /// </summary>
        private void OnServerDirectorInfo(UPTK_Extension_Wrapper.IPSStandardMessage msg)
        {
            // The director tells whether it is running an update on the plant.
            if (msg.parameter.Trim().ToUpper() == "RUNNING")
                FupDistributor.StartServerMonitor();
            else
                FupDistributor.CanStopMonitor = true;
        }

        /// <summary>
        /// The first field of the parameter is the target IP, and only the response "OK" counts as
        /// success.
        /// </summary>
        private void OnRebootResult(UPTK_Extension_Wrapper.IPSStandardMessage msg)
        {
            // Only the response to the command counts: "targetIP|localMac" and its result.
            if (msg.messageType == 1)
                FupDistributor.OnRebootCmdResult(msg.parameter.Split('|')[0], msg.response == "OK");
        }

        /// <summary>
        /// Asks only with a network chosen here and provisioning on and valid.
        /// </summary>
        private void AskProvisioningServer()
        {
            // Nothing is sent, and no timer starts, unless all three conditions hold.
            if (SelectedNetwork == null || !m_projects.Data.IpervoiceProvisioning || !m_projects.Data.IsProvisioningSetupValid)
                return;
            // The query is sent with four empty arguments to the project's provisioning server
            // from the chosen network; the reply arrives through RxResponseDataEvent.
            string cmd = FWUpdateProtocol.FormatCmd_IpervoiceGetDevices(string.Empty, string.Empty, string.Empty, string.Empty);
            FWUpdateProtocol.CmdSender.SendAsync(cmd, m_projects.Data.LocalNetworkMAC, m_projects.Data.ProvisioningServer, string.Empty, FWUpdateProtocol.QUERY_TAG);
            m_provisioningTimer.Start();
        }

        /// <summary>
        /// The timer is stopped on the first tick, so each ask shows the timeout box at most once.
        /// </summary>
        private void OnProvisioningTimeout(object sender, EventArgs e)
        {
            m_provisioningTimer.Stop();
            new StyledMessageBox(this).ShowIpervoiceResponseTimeout();
        }

        /// <summary>
        /// The provisioning server lists its devices as XML elements with an "ip" attribute. Each
        /// one is asked for its descriptor, so the answers fill the device map.
        /// </summary>
        private void OnProvisioningResponse(string senderIp, string senderMac, byte[] data)
        {
            // The timer belongs to the window's thread, so it is stopped through the Dispatcher;
            // this happens before parsing, so a reply that cannot be read still ends the timeout.
            Dispatcher.BeginInvoke(new Action(() => m_provisioningTimer.Stop()));
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(Encoding.ASCII.GetString(data));
                // The XPath picks elements at any depth that carry an ip attribute, so the
                // attribute read below is always present.
                foreach (XmlNode node in xml.SelectNodes("//*[@ip]"))
                {
                    // Each device is added in turn on this handler's thread, each waiting up to
                    // ADD_DEVICE_TIME_MS; the answers then reach the device map.
                    UPTK_Extension_Wrapper.AddDeviceByIp(m_projects.Data.LocalNetworkMAC, node.Attributes["ip"].Value,
                                                         UPTK_Extension_Wrapper.McastDevType.UNKNOWN_DEV_TYPE, string.Empty, ADD_DEVICE_TIME_MS);
                }
            }
            catch (Exception ex)
            {
                // Invalid XML is logged and nothing is added, since the whole text is parsed
                // before any device is asked.
                Utils.LogException(ex);
            }
        }
        #endregion

        #region Help, version and closing
        private void OnButtonHelp(object sender, RoutedEventArgs e)
        {
            // The help shown depends on the current GUI mode.
            new StyledMessageBox(this).ShowHelpDialog(GuiMode);
        }

        private void OnButtonVersion(object sender, RoutedEventArgs e)
        {
            // Shows this assembly's version next to the library's.
            new StyledMessageBox(this).ShowVersionInfo(Assembly.GetExecutingAssembly().GetName().Version.ToString(), UPTK_Extension_Wrapper.GetLibraryVersion());
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // Closing with a running command first asks to stop it; declining cancels the close
            // and nothing else happens.
            if (FupDistributor.CommandRunning && !StopAutomation(true))
            {
                e.Cancel = true;
                return;
            }
            // Saving is offered only for an initialized project with unsaved device or project
            // changes.
            if (m_projects.Data.Dirty && m_projects.Data.IsInitialized && new StyledMessageBox(this).ShowAskSaveOnExit() == MessageBoxResult.Yes)
                m_projects.SaveProject(m_configuration.GetAllDevices());

            if (m_cmdInfoWindow != null)
            {
                // A hidden window is not kept open by a running command.
                m_cmdInfoWindow.Hide();
                m_cmdInfoWindow.Close();
            }
            // The firmware information window is closed along with the main window.
            FupChecker.CloseFupInfo();

            // The receive loop is asked to stop by flag; its thread is a background one and does
            // not keep the process alive.
            m_rxWorker.ExitLoop = true;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            FupDistributor.Dispose();
            // The distributor and the library interface are disposed last, after every handler
            // that uses them has been unhooked or closed.
            m_stdInterface.Dispose();
        }
        #endregion
    }
}
