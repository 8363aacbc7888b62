/*
 * Describes one file transfer to a device over FTP or TFTP. Static helpers map a ProtocolType to a
 * folder under App.DataFolder, to credentials (FTP only) and to a port. The FTP port is cached in
 * a static field that all instances share. It is loaded lazily from the HKEY_CURRENT_USER settings
 * key, and ChangeFtpPort writes a new value there. Instance properties such as DownloadUri are
 * recomputed on every read, so changing Protocol, LocalIP or ProcessedFilename changes them at
 * once.
 */
using System;
using System.IO;

using static UClassLibrary.Utils;

namespace DorroVan.FileTransfer
{
    public class FtpInformation
    {
        public enum ProtocolType
        {
            ftp = 0,
            tftp
        }

        internal const string DEFAULT_BUILD_VERSION_BASE = "5.0.0-8_VER_1_33";

        private const string portFTPvalueName = "portFTP";
        /// <summary>
        /// Shared across instances; a value of 0 or less means not yet loaded, so GetFtpPort reads
        /// the registry again.
        /// </summary>
        private static int portFTP = 0;

        private string m_model = string.Empty;

        static public string GetLocalServerPath(ProtocolType protocol)
        {
            string localServerPath = string.Empty;

            switch(protocol)
            {
                case ProtocolType.ftp:
                {
                    localServerPath = Path.Combine(App.DataFolder, @"Upload\FtpServer");
                }break;

                case ProtocolType.tftp:
                {
                    localServerPath = Path.Combine(App.DataFolder, @"Upload\TftpServer");
                }break;
            }

            return localServerPath;
        }

        /// <summary>
        /// Only FTP has credentials; TFTP gets an empty username, as it does from
        /// GetLocalServerPassword.
        /// </summary>
        static public string GetLocalServerUsername(ProtocolType protocol)
        {
            string localServerUsername = string.Empty;

            if (protocol == ProtocolType.ftp)
                localServerUsername = "belbedex_ftp_upg";

            return localServerUsername;
        }

        static public string GetLocalServerPassword(ProtocolType protocol)
        {
            string localServerPassword = string.Empty;

            if (protocol == ProtocolType.ftp)
                localServerPassword = "FTP_PASSWORD_PLACEHOLDER";

            return localServerPassword;
        }

        /// <summary>
        /// Well-known ports: 21 for FTP and 69 for TFTP; an unmatched value yields 0.
        /// </summary>
        static public int GetDefaultPort(ProtocolType protocol)
        {
            int port = 0;

            switch (protocol)
            {
                case ProtocolType.ftp: {
                    port = 21;
                } break;
                case ProtocolType.tftp: {
                    port = 69;
                } break;
            }

            return port;
        }

        private static int GetFtpPort()
        {
            if (portFTP <= 0)
            {
                // The default is assigned before the registry read, so if the read or int.Parse
                // throws, the swallowed exception leaves the port at 21 rather than 0.
                try
                {
                    portFTP = GetDefaultPort(ProtocolType.ftp);

                    string keyValue = SystemRegistryManager.ReadRegKeyStringValue(
                        SystemRegistryManager.HKEY_CURRENT_USER, App.SettingRegistryKey, portFTPvalueName);
                    if (!string.IsNullOrWhiteSpace(keyValue))
                    {
                        portFTP = int.Parse(keyValue);
                    }
                }
                catch {}
            }

            return portFTP;
        }

        /// <summary>
        /// Without reset, it steps through a range: from default 21 it jumps to 16111. Otherwise it
        /// adds 21 while the cached port is below 19979 (19990 - 10 - 1), so 16111 becomes 16132,
        /// and from 19979 upward it wraps back to 16111. Unless changeCurrent is set, the cache
        /// keeps the old port for the rest of the process.
        /// </summary>
        public static int ChangeFtpPort(bool resetToDefault, bool changeCurrent = false)
        {
            int newPortFTP;

            if (resetToDefault)
            {
                newPortFTP = GetDefaultPort(ProtocolType.ftp);
            }
            else
            {
                newPortFTP = (GetFtpPort() == GetDefaultPort(ProtocolType.ftp))
                    ? 16111 : ((portFTP < 19990 - 10 - 1) ? (portFTP + 21) : 16111);
            }

            // A nonzero result means the write failed, so the cached port is returned instead of a
            // value that was never stored.
            if (SystemRegistryManager.WriteRegKeyStringValue(
                SystemRegistryManager.HKEY_CURRENT_USER, App.SettingRegistryKey, portFTPvalueName, newPortFTP.ToString()) != 0)
            {
                newPortFTP = portFTP;
            }

            if (changeCurrent)
            {
                portFTP = newPortFTP;
            }

            return newPortFTP;
        }

        static public int GetLocalServerPort(ProtocolType protocol)
        {
            int port = 0;

            switch (protocol)
            {
                case ProtocolType.ftp:
                {
                    port = GetFtpPort();
                }break;

                case ProtocolType.tftp:
                {
                    port = 69;
                }break;
            }
            return port;
        }

        public string Username
        {
            get { return GetLocalServerUsername(Protocol); }
            private set { }
        }

        public string Password
        {
            get { return GetLocalServerPassword(Protocol); }
            private set { }
        }

        public string ServerAddress
        {
            get { return LocalIP; }
            private set { }
        }

        public string UpdateFilename
        {
            get 
            {
                // Falls back to the file-name part of LocalPathname when no processed name was
                // set.
                return string.IsNullOrWhiteSpace(ProcessedFilename) ? Path.GetFileName(LocalPathname) : ProcessedFilename;
            }
            private set { }
        }

        public ProtocolType Protocol { get; set; }

        public string ProcessedFilename { get; set; }

        public string FupDetails { get; set; }

        public string DownloadUri
        {
            get
            {
                string ret;
                if (Protocol != ProtocolType.tftp)
                {
                    string endPort = GetLocalServerPort(Protocol).ToString();

                    if (string.IsNullOrWhiteSpace(endPort))
                    {
                        ret = Protocol + "://" + Username + ":" + Password + "@" + ServerAddress + "/" + UpdateFilename;
                    }
                    else
                    {
                        ret = Protocol + "://" + Username + ":" + Password + "@" + ServerAddress + ":" + endPort + "/" + UpdateFilename;
                    }
                }
                else
                {
                    ret = Protocol + "://" + ServerAddress + "/" + UpdateFilename;
                }
                return ret;
            }

            private set { }
        }

        public string UploadUri
        {
            get
            {
                string ret;
                // Same shape as DownloadUri, but it always targets localhost and has no port.
                if (Protocol != ProtocolType.tftp)
                {
                    ret = Protocol.ToString() + "://" + Username + ":" + Password + "@localhost/" + UpdateFilename;
                }
                else
                {
                    ret = Protocol.ToString() + "://localhost/" + UpdateFilename;
                }
                return ret;
            }
            private set { }
        }

        public string LocalPathname { get; set; }

        public Version FloorVersion { get; set; }

        public string FileVersion { get; set; }

        public string BuildVersionBase { get; set; }

        public bool IsRegularFUP()
        {
            // new Version() is 0.0, which the constructor assigns, so an instance counts as
            // regular until FloorVersion is set to something else.
            return FloorVersion == new Version();
        }

        public string DestinationModel
        {
            get
            {
                return m_model;
            }
            set
            {
                // Either of the two model numbers is stored as one combined model string, and
                // other values pass through. Equals is called on value, so null is not accepted.
                if (value.Equals("1139.3") || value.Equals("1160.3"))
                    m_model = "1160.3-1139.3";
                else
                    m_model = value;
            }
        }

        public long FileSize { get; set; }

        public bool Tested { get; set; }

        public string LocalIP { get; set; }

        public FtpInformation()
        {
            // Strings start empty so the URI and filename properties never concatenate null;
            // Protocol defaults to FTP.
            LocalPathname = string.Empty;
            FloorVersion = new Version();
            FileVersion = string.Empty;
            BuildVersionBase = string.Empty;
            DestinationModel = string.Empty;
            FileSize = 0;
            Tested = false;
            Protocol = ProtocolType.ftp;
            ProcessedFilename = string.Empty;
            FupDetails = string.Empty;
        }
    }
}
