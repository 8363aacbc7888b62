/*
 * Sets up and tears down a WPF desktop app that hosts local FTP and TFTP servers and an extension
 * library it calls UPTK. OnApplicationStartup runs a fixed sequence: start the logger, claim a
 * named mutex, create data folders, rewrite firewall rules, close conflicting processes, check
 * ports, check for updates and start the servers; any exception ends startup with an error dialog.
 * The static CleanupOnExit flag is set only after the mutex is held, and OnApplicationExit,
 * StopServers and the Clear*Store methods consult it before touching shared servers or folders.
 * The AutoUpdater callbacks may shut the app down once an update is accepted or a mandatory one is
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows;
using AutoUpdaterDotNET;
using UClassLibrary;
using UPTK_Extension;
using WindowsFirewallHelper;

namespace DorroVan
{
    [System.Security.SecurityCritical]
    public partial class App : Application
    {
        /// <summary>
        /// Windows away-mode flag, OR-ed with the continuous and system-required flags at the end
        /// of startup so the machine stays awake while the app runs.
        /// </summary>
        private const uint ES_AWAYMODE_REQUIRED = 0x00000040;

        /// <summary>
        /// Held for the whole process lifetime so a second instance fails to acquire it; released
        /// in OnApplicationExit.
        /// </summary>
        private Mutex appSingleton;

        public static string DataFolder
        {
            get { return Utils.ApplicationDataPath; }
        }
        public static string LogFolder
        {
            get { return Path.Combine(DataFolder, "Log"); }
        }
        public static string TempFolder
        {
            get { return Path.Combine(DataFolder, "Tmp"); }
        }
        public static string UptkFolder
        {
            get { return Path.Combine(DataFolder, "UPTK"); }
        }

        public static string SettingRegistryKey
        {
            get { return @"SOFTWARE\Belbedex\DorroVan"; }
        }
        /// <summary>
        /// Builds the setup key from the entry assembly's GuidAttribute, e.g. GUID abc gives a path
        /// ending in "\{abc}".
        /// </summary>
        public static string SetupRegistryKey
        {
            get
            {
                string tmp = @"SOFTWARE\Belbedex\{";

                try
                {
                    GuidAttribute guid = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(GuidAttribute)).First() as GuidAttribute;
                    tmp += guid.Value + "}";
                }
                catch
                {
                    tmp += "unknownGUID}";
                }

                return tmp;
            }
        }

        /// <summary>
        /// Returns true only if every rule named with the prefix could be removed and exactly two
        /// new ones exist afterwards; failures show an alert but never throw, so startup continues.
        /// </summary>
        private bool SetFirewallRules()
        {
            string ruleRootName = "Belbedex DorroVan ";
            ICollection<IFirewallRule> usedRules = FirewallManager.Instance.Rules;

            bool oldRulesRemoved = false;

            try
            {
                // Remove old rules
                foreach (var r in usedRules.Where(x => x.Name.StartsWith(ruleRootName)).ToArray())
                {
                    FirewallManager.Instance.Rules.Remove(r);
                }

                // Check if there are other rules starting with the rule root name
                oldRulesRemoved = !usedRules.Any(x => x.Name.StartsWith(ruleRootName));
            }
            catch
            {
                Utils.LogV("Failed to remove old firewall rules: The app could not run properly.");
                StyledMessageBox msgBox = new StyledMessageBox();
                msgBox.ShowFirewallAlert();
            }

            bool hasSetRules = false;
            // New rules are added only when no prefixed rule survived removal, otherwise old and
            // new could coexist and the count of two could not be trusted.
            if (oldRulesRemoved)
            {
                try
                {
                    // Add/Insert new rules in firewall for this app
                    FirewallProfiles profile = FirewallProfiles.Domain | FirewallProfiles.Private | FirewallProfiles.Public;
                    string path = Assembly.GetExecutingAssembly().Location;

                    // Outbound Rule
                    IFirewallRule outboundRule = FirewallManager.Instance.CreateApplicationRule(profile, ruleRootName + "Rule (Outbound)", FirewallAction.Allow, path);
                    outboundRule.Direction = FirewallDirection.Outbound;
                    FirewallManager.Instance.Rules.Add(outboundRule);

                    // Inbound Rule
                    IFirewallRule inboundRule = FirewallManager.Instance.CreateApplicationRule(profile, ruleRootName + "Rule (Inbound)", FirewallAction.Allow, path);
                    inboundRule.Direction = FirewallDirection.Inbound;
                    FirewallManager.Instance.Rules.Add(inboundRule);
                }
                catch
                {
                    Utils.LogV("Failed to set firewall rules: The app could not run properly.");
                    StyledMessageBox msgBox = new StyledMessageBox();
                    msgBox.ShowFirewallAlert();
                }

                // Check if there are only the rules added by this application (we expect 2)
                hasSetRules = usedRules.Count(x => x.Name.StartsWith(ruleRootName)) == 2;
            }

            return oldRulesRemoved && hasSetRules;
        }

        private void CheckDuplicatedInstance()
        {
            appSingleton = new Mutex(false, "FwUpgradeFrontend_UniqueAppId");
            if (!appSingleton.WaitOne(0, false))
            {
                throw new Exception(Application.Current.Resources["DuplicatedInstance"].ToString());
            }
        }
        
        /// <summary>
        /// Returns the index into processNames of a name contained in the first running process
        /// that matches any entry (case-insensitive substring), or -1 when none match. The inner
        /// loop does not stop at a hit, so if one process name contains several entries the highest
        /// index wins.
        /// </summary>
        public int IsProcessOpen(List<string> processNames)
        {
            int match = -1;

            foreach (Process process in Process.GetProcesses())
            {
                string inName = process.ProcessName.ToLower();

                for (int i = 0; i < processNames.Count; i++)
                {
                    if (inName.Contains(processNames[i].ToLower()))
                    {
                        match = i;
                    }
                }

                // Stop scanning processes at the first one that matched anything.
                if (match >= 0) break;
            }

            return match;

        }
        [System.Security.SecurityCritical]
        public bool CloseProcess(string processName)
        {
            bool res = true; // OK

            // return the first match.
            Process proc = Process.GetProcesses().FirstOrDefault(x => x.ProcessName.ToLower().Contains(processName.ToLower()));

            if (proc != null)
            {
                try
                {
                    proc.CloseMainWindow();
                    // wait 500ms for the process to shutdown
                    if (!proc.WaitForExit(500))
                    {
                        proc.Kill();
                        Thread.Sleep(500);
                    }
                    res = true;
                }
                catch (Exception exc)
                {
                    res = false;
                    Console.Out.Write("Kill Process exception: '{0}'\n", exc.Message);
                }
                finally
                {
                    if (res)
                        Console.Out.Write("Process '{0}' closed\n", processName);
                    else
                        Console.Out.Write("ERROR: Process '{0}' not closed\n", processName);
                }
            }

            return res;

        }
       
        /// <summary>
        /// Loops until none of the listed processes is running, asking the user each time; Cancel
        /// shuts the app down and returns, any other answer closes the process and rescans. A
        /// failed close throws, which aborts startup.
        /// </summary>
        private void CheckRunningUptkProcesses()
        {
            List<string> pNames = new[] { "MaxForPC", "SwitchBoard", "UPTKConnection", "IPERCOMTools", "UPTKTools", "IITLauncher", "IPERCOM Installer Tools", "QuanoRenComServiceTools" }.ToList();

            int matchProcessIndex = IsProcessOpen(pNames);

            while (matchProcessIndex >= 0)
            {
                StyledMessageBox msgBox = new StyledMessageBox();
                if (msgBox.ShowApplicationRunning(pNames[matchProcessIndex]) == MessageBoxResult.Cancel)
                {
                    Application.Current.Shutdown();
                    return;
                }
                else
                {
                    // Special Rule for QuanorenCom Service for performance reason (GD-350 RFI)
                    if (matchProcessIndex < 2)
                    {
                        if (!CloseProcess(pNames[matchProcessIndex])) throw new Exception("CloseProcess Failed");

                        Thread.Sleep(4000);

                        matchProcessIndex = 2;
                    }

                    if (!CloseProcess(pNames[matchProcessIndex])) throw new Exception("CloseProcess Failed");
                }

                // Rescanning catches processes that were running alongside the one just closed.
                matchProcessIndex = IsProcessOpen(pNames);
            }
        }
        /// <summary>
        /// Checks the TFTP port plus eleven fixed ports (13451 through 13461) and collects every
        /// one in use, so a single error lists all conflicts.
        /// </summary>
        private void CheckBusyPorts()
        {
            List<int> checking = new List<int>();
            checking.Add(FileTransfer.FtpInformation.GetLocalServerPort(FileTransfer.FtpInformation.ProtocolType.tftp));
            checking.Add(13451);
            checking.Add(13452);
            checking.Add(13453);
            checking.Add(13454);
            checking.Add(13455);
            checking.Add(13456);
            checking.Add(13457);
            checking.Add(13458);
            checking.Add(13459);
            checking.Add(13460);
            checking.Add(13461);

            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            var tcpConnInfoArray = ipProperties.GetActiveTcpConnections();
            var listeners = ipProperties.GetActiveTcpListeners();
            List<int> busyPorts = new List<int>();

            foreach (int check in checking)
            {
                bool busy = false;

                // A port with an active listener is busy; the connection scan is then skipped for
                // it.
                foreach (var listener in listeners)
                {
                    if (listener.Port == check)
                    {
                        busyPorts.Add(check);
                        busy = true;
                        break;
                    }
                }

                if (busy) continue;

                foreach (var conn in tcpConnInfoArray)
                {
                    // Connections in TimeWait are ignored here, so a port only lingering after a
                    // closed connection does not count as busy.
                    if (conn.State != TcpState.TimeWait && conn.LocalEndPoint.Port == check)
                    {
                        busyPorts.Add(check);
                        break;
                    }
                }
            }

            if(busyPorts.Count > 0)
            {
                // The busy ports are joined into the resource text in place of "{0}", e.g. 13452
                // and 13455 become "13452, 13455".
                throw new Exception(Application.Current.Resources["BusyPorts"].ToString().Replace("{0}", string.Join(", ", busyPorts)));
            }
        }
        /// <summary>
        /// Unlike the fixed ports, a busy FTP port is replaced instead of failing at once; TimeWait
        /// connections do count as busy here.
        /// </summary>
        private void CheckAndSetFtpPort()
        {
            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            var tcpConnInfoArray = ipProperties.GetActiveTcpConnections();
            var listeners = ipProperties.GetActiveTcpListeners();
            int checking = FileTransfer.FtpInformation.GetLocalServerPort(FileTransfer.FtpInformation.ProtocolType.ftp);

            bool busy = tcpConnInfoArray.Any(t => t.LocalEndPoint.Port == checking) || listeners.Any(l => l.Port == checking);

            // The pre-increment allows 19 calls to ChangeFtpPort before giving up: trials reaches
            // 20 on the twentieth test and the loop ends.
            int trials = 0;
            while (busy && (++trials) < 20)
            {
                // Each candidate is compared against the same connection and listener snapshot
                // taken above.
                checking = FileTransfer.FtpInformation.ChangeFtpPort(false, true);
                busy = tcpConnInfoArray.Any(t => t.LocalEndPoint.Port == checking) || listeners.Any(l => l.Port == checking);
            }

            if (busy)
            {
                throw new Exception(Application.Current.Resources["BusyPorts"].ToString().Replace("{0}", checking.ToString()));
            }
        }

        /// <summary>
        /// Must run after CheckAndSetFtpPort, because the FTP port read here may have been changed
        /// there; each server's folder is created first if absent.
        /// </summary>
        private void StartServers()
        {
            // Start FTP
            string ftp_path = FileTransfer.FtpInformation.GetLocalServerPath(FileTransfer.FtpInformation.ProtocolType.ftp);
            if (!Directory.Exists(ftp_path))
            {
                Directory.CreateDirectory(ftp_path);
            }
            FileTransfer.Agent.StartFtpServer(FileTransfer.FtpInformation.GetLocalServerPort(FileTransfer.FtpInformation.ProtocolType.ftp), ftp_path);

            // Start TFTP
            string tftp_path = FileTransfer.FtpInformation.GetLocalServerPath(FileTransfer.FtpInformation.ProtocolType.tftp);
            if (!Directory.Exists(tftp_path))
            {
                Directory.CreateDirectory(tftp_path);
            }
            FileTransfer.Agent.StartTftpServer(FileTransfer.FtpInformation.GetLocalServerPort(FileTransfer.FtpInformation.ProtocolType.tftp), tftp_path, false);
        }

        /// <summary>
        /// Online, starts an update check and records the check time under the user settings key;
        /// offline, warns once 90 days or more have passed since the last recorded check, or since
        /// installation if none was recorded.
        /// </summary>
        private void CheckForUpdates()
        {
            string key = "LUC";
            // One fixed culture both writes and parses the stored dates, so they read back the
            // same regardless of the user's locale.
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CreateSpecificCulture("it-IT");

            if (Utils.CheckForInternetConnection())
            {
                Utils.LogV("Internet = ON");

                string currentLevel = Utils.GetCurrentRuntimeDataLevel().GetValue();
                Utils.LogN("Checking for available updates <" + currentLevel.ToUpper() + ">");

                string url = @"https://updates.example/OTATools/DorroVan/getManifest.php?level=" + currentLevel;
                // The handlers are subscribed before Start so the check result and any exit
                // request reach this class.
                AutoUpdater.ApplicationExitEvent += OnAutoUpdaterExitEvent;
                AutoUpdater.CheckForUpdateEvent += OnAutoUpdaterCheckForUpdateEvent;
                AutoUpdater.Start(url);

                DateTime tmp = DateTime.Now;
                Utils.SystemRegistryManager.WriteRegKeyStringValue(Utils.SystemRegistryManager.HKEY_CURRENT_USER, SettingRegistryKey, key, tmp.ToString(culture));                
            }
            else
            {
                Utils.LogV("Internet = OFF");                

                DateTime install;
                // The install date comes from the machine-wide setup key; a missing or unparsable
                // value aborts startup with this exception.
                if (!DateTime.TryParse(Utils.SystemRegistryManager.ReadRegKeyStringValue(Utils.SystemRegistryManager.HKEY_LOCAL_MACHINE, SetupRegistryKey, "Data_1"), culture, System.Globalization.DateTimeStyles.None, out install))
                {
                    throw new Exception("System registry was corrupted: Reinstall the program");
                }

                DateTime last;
                if (!DateTime.TryParse(Utils.SystemRegistryManager.ReadRegKeyStringValue(Utils.SystemRegistryManager.HKEY_CURRENT_USER, SettingRegistryKey, key), culture, System.Globalization.DateTimeStyles.None, out last))
                {
                    last = install;
                }

                // E.g. a last check 100 days ago shows the alert; 89 days does not. The app keeps
                // running either way.
                if (DateTime.Now - last >= TimeSpan.FromDays(90))
                {
                    StyledMessageBox msgBox = new StyledMessageBox();
                    msgBox.ShowAlertInternetUnavailable();
                }
            }
        }
        /// <summary>
        /// Handles the update check result; a null argument is ignored.
        /// </summary>
        private void OnAutoUpdaterCheckForUpdateEvent(UpdateInfoEventArgs args)
        {
            if (args != null)
            {
                string currentVersion = args.CurrentVersion;

                if (args.IsUpdateAvailable)
                {
                    Utils.LogV("New version available: " + currentVersion);
                    // Downloads go into the temp folder, which OnApplicationExit deletes when
                    // cleanup is enabled.
                    AutoUpdater.DownloadPath = TempFolder;

                    string installedVersion = args.InstalledVersion.ToString();

                    StyledMessageBox msgBox = new StyledMessageBox();
                    // Mandatory.Value is read without a null check, so the update manifest is
                    // expected to supply it.
                    MessageBoxResult ret = msgBox.ShowSoftwareUpdateAvailable(args.Mandatory.Value, installedVersion, currentVersion);

                    // Only OK or Yes start the download; every other result takes the declined
                    // branch below.
                    bool doUpdate = (ret == MessageBoxResult.OK || ret == MessageBoxResult.Yes);
                    if (doUpdate)
                    {
                        // A successful download shuts the app down so the update can install.
                        if (AutoUpdater.DownloadUpdate(args))
                        {
                            Utils.LogV("Installing new version");
                            Application.Current.Shutdown();
                        }
                        else
                        {
                            // A failed or cancelled download is treated like a refusal: mandatory
                            // updates end the app, optional ones let startup continue.
                            if (args.Mandatory.Value)
                            {
                                Utils.LogV("Mandatory update cancelled by  user");
                                Application.Current.Shutdown();
                            }
                            else
                            {
                                Utils.LogV("Optional update skipped by the user");
                                return;
                            }
                        }
                    }
                    else
                    {
                        if (args.Mandatory.Value)
                        {
                            Utils.LogV("Mandatory update cancelled by the user");
                            Application.Current.Shutdown();
                        }
                        else
                        {
                            Utils.LogV("Optional update skipped by the user");
                            return;
                        }
                    }
                }
                else
                {
                    Utils.LogV("Last version available: " + currentVersion);
                    return;
                }
            }            
        }
        private void OnAutoUpdaterExitEvent()
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Stays false until the mutex is acquired, so an instance rejected as a duplicate exits
        /// without stopping servers or deleting folders used by the running instance.
        /// </summary>
        static private bool CleanupOnExit
        {
            get;
            set;
        }

        /// <summary>
        /// The order matters: the logger starts first so later steps can log, the duplicate check
        /// precedes any change to firewall, processes or ports, and ports are checked and the FTP
        /// port chosen before the servers bind. Any exception shows an error dialog and shuts down.
        /// </summary>
        private void OnApplicationStartup(object sender, StartupEventArgs e)
        {
            try
            {
                Utils.Logger.PreservedRecentFiles = 12;
                Utils.Logger.MaxLogfileSize = 15;
                Utils.Logger.Start(App.LogFolder);

                // Throws when another instance holds the mutex, leaving CleanupOnExit false.
                CheckDuplicatedInstance();
                CleanupOnExit = true;

                if (!Directory.Exists(LogFolder))
                {
                    Directory.CreateDirectory(LogFolder);
                }

                if (!Directory.Exists(UptkFolder))
                {
                    Directory.CreateDirectory(UptkFolder);
                }

                if (!Directory.Exists(TempFolder))
                {
                    Directory.CreateDirectory(TempFolder);
                }
                
                SetFirewallRules();
                CheckRunningUptkProcesses();
                CheckBusyPorts();
                CheckAndSetFtpPort();
                CheckForUpdates();
                StartServers();

                // Called only after the servers have started.
                UPTK_Extension_Wrapper.InitUptk();

                // Prevent system sleep
                Utils.SetThreadExecutionState(Utils.ES_CONTINUOUS | Utils.ES_SYSTEM_REQUIRED | ES_AWAYMODE_REQUIRED);
            }
            catch (Exception ex)
            {
                Utils.LogException(ex);
                StyledMessageBox msgBox = new StyledMessageBox();
                msgBox.ShowInitError(ex.Message);
                Application.Current.Shutdown();
                return;
            }
        }

        /// <summary>
        /// Deletes the files directly in the FTP folder, ignoring files that cannot be deleted;
        /// subfolders are left alone. With deleteRoot the folder itself is then removed, and a
        /// non-empty folder makes that throw, which is caught and logged.
        /// </summary>
        public static void ClearFtpStore(bool deleteRoot = false)
        {
            try
            {
                if (CleanupOnExit)
                {
                    string root = FileTransfer.FtpInformation.GetLocalServerPath(FileTransfer.FtpInformation.ProtocolType.ftp);
                    
                    if (Directory.Exists(root))
                    {
                        foreach (string file in Directory.EnumerateFiles(root))
                        {
                            try { File.Delete(file); }
                            catch { }
                        }

                        if (deleteRoot)
                        {
                            Directory.Delete(root);
                        }
                    }
                }
            }
            catch { Utils.LogV("FTP data clean failed"); }
        }

        /// <summary>
        /// Same steps as ClearFtpStore for the TFTP folder.
        /// </summary>
        public static void ClearTftpStore(bool deleteRoot = false)
        {
            try
            {
                if (CleanupOnExit)
                {
                    string root = FileTransfer.FtpInformation.GetLocalServerPath(FileTransfer.FtpInformation.ProtocolType.tftp);

                    if (Directory.Exists(root))
                    {
                        foreach (string file in Directory.EnumerateFiles(root))
                        {
                            try { File.Delete(file); }
                            catch { }
                        }

                        if (deleteRoot)
                        {
                            Directory.Delete(root);
                        }
                    }
                }
            }
            catch { Utils.LogV("TFTP data clean failed"); }
        }

        /// <summary>
        /// Both servers are stopped before their folders are emptied and removed; does nothing
        /// unless cleanup is enabled.
        /// </summary>
        public static void StopServers()
        {
            if (CleanupOnExit)
            {
                FileTransfer.Agent.StopFtpServer();

                FileTransfer.Agent.StopTftpServer();

                ClearFtpStore(true);

                ClearTftpStore(true);
            }
        }

        /// <summary>
        /// Cleanup runs only for the instance that owns the mutex; any error in it is swallowed so
        /// the finally block still runs.
        /// </summary>
        private void OnApplicationExit(object sender, ExitEventArgs e)
        {
            try
            {
                if (CleanupOnExit)
                {
                    StopServers();

                    // Allow system sleep
                    Utils.SetThreadExecutionState(Utils.ES_CONTINUOUS);

                    // Recursive delete also removes any update downloads left in the temp folder.
                    Directory.Delete(TempFolder, true);
                }
            }
            catch { }
            finally
            {
                UPTK_Extension_Wrapper.ShutdownUPTK();

                if (appSingleton != null)
                {
                    appSingleton.Close();
                }

                Utils.Logger.Stop();
            }
        }
    }
}
