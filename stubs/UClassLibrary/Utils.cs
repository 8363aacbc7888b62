// Stand-in for the UClassLibrary library: Utils, the maker's general helpers (logging, time,
// registry, network, zip, MD5, versions) as the program calls them (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Ionic.Zip;
using Microsoft.Win32;

namespace UClassLibrary
{
    public static class Utils
    {
        #region Logging

        private static readonly Log s_logger = new Log();

        public static Log Logger
        {
            get { return s_logger; }
        }

        /// <summary>
        /// Verbose line, written only at fullVerbose.
        /// </summary>
        public static void LogV(string text)
        {
            Logger.Append(text, Log.eVerbosity.TEST);
        }

        public static void LogN(string text)
        {
            Logger.Append(text, Log.eVerbosity.NORMAL);
        }

        /// <summary>
        /// Logs the exception and returns its message.
        /// </summary>
        public static string LogException(Exception ex)
        {
            if (ex == null)
                return string.Empty;

            Logger.Append("Exception " + ex.GetType().Name + ": " + ex.Message + Environment.NewLine + ex.StackTrace, Log.eVerbosity.RELEVANT);
            return ex.Message;
        }

        #endregion Logging

        #region Time

        public static bool TimeElapsed(DateTime start, TimeSpan span)
        {
            return DateTime.Now - start >= span;
        }

        public static int PercentageElapsedTime(DateTime start, TimeSpan total)
        {
            if (total <= TimeSpan.Zero)
                return 100;

            double percent = (DateTime.Now - start).TotalMilliseconds * 100.0 / total.TotalMilliseconds;
            return (int)Math.Max(0.0, Math.Min(100.0, percent));
        }

        #endregion Time

        #region Registry

        public static class SystemRegistryManager
        {
            public const RegistryHive HKEY_CURRENT_USER = RegistryHive.CurrentUser;
            public const RegistryHive HKEY_LOCAL_MACHINE = RegistryHive.LocalMachine;

            /// <summary>
            /// The value as a string, or null when the key or the value is missing or unreadable.
            /// </summary>
            public static string ReadRegKeyStringValue(RegistryHive hive, string keyPath, string valueName)
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey key = root.OpenSubKey(keyPath, false))
                    {
                        if (key == null)
                            return null;

                        object value = key.GetValue(valueName);
                        return value == null ? null : Convert.ToString(value);
                    }
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Writes a string value, creating the key. 0 on success, 1 on failure.
            /// </summary>
            public static int WriteRegKeyStringValue(RegistryHive hive, string keyPath, string valueName, string value)
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
                    using (RegistryKey key = root.CreateSubKey(keyPath))
                    {
                        if (key == null)
                            return 1;

                        key.SetValue(valueName, value ?? string.Empty, RegistryValueKind.String);
                        return 0;
                    }
                }
                catch
                {
                    return 1;
                }
            }
        }

        /// <summary>
        /// The update channel; this stand-in has only the release one.
        /// </summary>
        public enum eRuntimeDataLevel
        {
            RELEASE = 0
        }

        public static eRuntimeDataLevel GetCurrentRuntimeDataLevel()
        {
            return eRuntimeDataLevel.RELEASE;
        }

        /// <summary>
        /// The level's name in lower case, as the update server expects it.
        /// </summary>
        public static string GetValue(this eRuntimeDataLevel level)
        {
            return level.ToString().ToLowerInvariant();
        }

        #endregion Registry

        #region Network

        public class NetworkInterfaceData
        {
            public PhysicalAddress MacAddress { get; set; }
            public IPAddress IpAddress { get; set; }
            public IPAddress SubnetMask { get; set; }
        }

        /// <summary>
        /// One entry per IPv4 address of every interface that is up and not a loopback.
        /// </summary>
        public static List<NetworkInterfaceData> GetActiveNetworkInterfaces()
        {
            List<NetworkInterfaceData> list = new List<NetworkInterfaceData>();
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(addr.Address))
                            continue;

                        list.Add(new NetworkInterfaceData
                        {
                            MacAddress = nic.GetPhysicalAddress(),
                            IpAddress = addr.Address,
                            SubnetMask = addr.IPv4Mask
                        });
                    }
                }
                catch
                {
                    // An interface that cannot be read is left out.
                }
            }
            return list;
        }

        /// <summary>
        /// True for a dotted IPv4 address: four decimal numbers 0..255.
        /// </summary>
        public static bool IsValidIP(string ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return false;

            string[] parts = ip.Trim().Split('.');
            if (parts.Length != 4)
                return false;

            foreach (string part in parts)
            {
                int value;
                if (part.Length == 0 || part.Length > 3 || !part.All(char.IsDigit) || !int.TryParse(part, out value) || value > 255)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The MAC of the interface holding localIp, PhysicalAddress.None when none does.
        /// </summary>
        public static PhysicalAddress GetMacAddress(IPAddress localIp)
        {
            if (localIp == null)
                return PhysicalAddress.None;

            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    if (nic.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(localIp)))
                        return nic.GetPhysicalAddress();
                }
                catch
                {
                }
            }
            return PhysicalAddress.None;
        }

        public static IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ip = address.GetAddressBytes();
            byte[] mask = subnetMask.GetAddressBytes();
            if (ip.Length != mask.Length)
                throw new ArgumentException("Address and subnet mask lengths do not match");

            byte[] network = new byte[ip.Length];
            for (int i = 0; i < ip.Length; i++)
            {
                network[i] = (byte)(ip[i] & mask[i]);
            }
            return new IPAddress(network);
        }

        private const string ConnectivityTestUrl = "http://www.msftconnecttest.com/connecttest.txt";

        /// <summary>
        /// An HTTP HEAD to a connectivity-test page with a 3 s timeout: true on a success status,
        /// false on anything else.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConnectivityTestUrl);
                request.Method = "HEAD";
                request.Timeout = 3000;
                request.ReadWriteTimeout = 3000;
                request.AllowAutoRedirect = false;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int status = (int)response.StatusCode;
                    return status >= 200 && status < 300;
                }
            }
            catch
            {
                return false;
            }
        }

        #endregion Network

        #region Application

        /// <summary>
        /// %LOCALAPPDATA%\Belbedex\&lt;entry assembly name&gt;, "DorroVan" without an entry assembly.
        /// </summary>
        public static string ApplicationDataPath
        {
            get
            {
                Assembly entry = Assembly.GetEntryAssembly();
                string name = entry != null ? entry.GetName().Name : "DorroVan";
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belbedex", name);
            }
        }

        public const uint ES_CONTINUOUS = 0x80000000;
        public const uint ES_SYSTEM_REQUIRED = 0x00000001;

        [DllImport("kernel32.dll", EntryPoint = "SetThreadExecutionState", SetLastError = true)]
        private static extern uint NativeSetThreadExecutionState(uint esFlags);

        /// <summary>
        /// Kernel32's SetThreadExecutionState; 0 where kernel32 is missing.
        /// </summary>
        public static uint SetThreadExecutionState(uint flags)
        {
            try
            {
                return NativeSetThreadExecutionState(flags);
            }
            catch (DllNotFoundException)
            {
                return 0;
            }
            catch (EntryPointNotFoundException)
            {
                return 0;
            }
        }

        #endregion Application

        #region Zip

        /// <summary>
        /// Extracts every entry into targetDir, overwriting. An empty password means none.
        /// </summary>
        public static bool ZipExtract(string zipFile, string targetDir, string password)
        {
            try
            {
                if (string.IsNullOrEmpty(zipFile) || !File.Exists(zipFile))
                    return false;

                string root = Path.GetFullPath(targetDir);
                Directory.CreateDirectory(root);

                using (ZipFile zip = ZipFile.Read(zipFile))
                {
                    if (!string.IsNullOrEmpty(password))
                        zip.Password = password;
                    zip.ExtractAll(root, ExtractExistingFileAction.OverwriteSilently);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogN("ZipExtract of " + zipFile + " failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes zipFile (replacing it) with the files at the archive root.
        /// </summary>
        public static bool ZipCompress(List<string> files, string zipFile)
        {
            try
            {
                using (ZipFile zip = new ZipFile())
                {
                    foreach (string file in files)
                    {
                        zip.AddFile(file, "");
                    }
                    zip.Save(zipFile);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogN("ZipCompress to " + zipFile + " failed: " + ex.Message);
                return false;
            }
        }

        #endregion Zip

        #region MD5

        /// <summary>
        /// Lower-case hex MD5 of the stream from its current position to its end; size is the
        /// number of bytes read.
        /// </summary>
        public static string GetMd5String(Stream stream, out long size)
        {
            size = 0;
            using (MD5 md5 = MD5.Create())
            {
                byte[] buffer = new byte[81920];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    md5.TransformBlock(buffer, 0, read, null, 0);
                    size += read;
                }
                md5.TransformFinalBlock(buffer, 0, 0);

                StringBuilder sb = new StringBuilder(32);
                foreach (byte b in md5.Hash)
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        public static string GetMd5String(Stream stream)
        {
            long size;
            return GetMd5String(stream, out size);
        }

        #endregion MD5

        #region Versions

        /// <summary>
        /// The first four runs of digits as major.minor.build.revision, missing parts 0, e.g.
        /// "5.0.0-8_VER_1_33" gives 5.0.0.8. No digits gives new Version() (0.0).
        /// </summary>
        public static Version ParseBelbedexVersion(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new Version();

            int[] parts = new int[4];
            int count = 0;
            foreach (Match match in Regex.Matches(text, @"\d+"))
            {
                if (count == parts.Length)
                    break;

                int value;
                parts[count++] = int.TryParse(match.Value, out value) ? value : int.MaxValue;
            }

            if (count == 0)
                return new Version();

            return new Version(parts[0], parts[1], parts[2], parts[3]);
        }

        #endregion Versions
    }
}
