// Stand-in for the UPTK_Extension native device library: the device map filled by discovery
// replies, per local interface, and its save/load/erase (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UPTK_Extension
{
    /// <summary>
    /// A device answers a DISCOVERY with a DESCRIPTOR datagram (header MAC = its own) whose payload
    /// is "key=value" lines: ip, type (a McastDevType name), model, name, description, version,
    /// baseVersion, topologicCode, mode, modeOptions and an optional sysinfo ('|'-joined flags out
    /// of SYSINFO_FLAGS). The map file holds one device per line, tab-separated: local MAC, MAC, IP,
    /// type, model, name, description, version, baseVersion, topologicCode, mode, modeOptions.
    /// </summary>
    public static partial class UPTK_Extension_Wrapper
    {
        /// <summary>
        /// One device of the map.
        /// </summary>
        public class McastDescriptor
        {
            public string Mac { get; set; }
            public string Ip { get; set; }
            public McastDevType Type { get; set; }
            public string Model { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Version { get; set; }
            public string BaseVersion { get; set; }
            public string TopologicCode { get; set; }
            public string Mode { get; set; }
            public string ModeOptions { get; set; }

            internal McastDescriptor Copy()
            {
                return (McastDescriptor)MemberwiseClone();
            }

            internal string ToLine()
            {
                string[] values = { Mac, Ip, Type.ToString(), Model, Name, Description, Version, BaseVersion,
                                    TopologicCode, Mode, ModeOptions };
                return string.Join("\t", values.Select(v => (v ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')));
            }
        }

        private static readonly string[] SYSINFO_FLAGS = { "OLD_DORROVAN", "IPV_SERVER", "PROTECTED_IPC_VERSION" };

        /// <summary>
        /// Local interface MAC -> (device MAC -> device). Locked on itself.
        /// </summary>
        private static Dictionary<string, Dictionary<string, McastDescriptor>> s_maps =
            new Dictionary<string, Dictionary<string, McastDescriptor>>();

        /// <summary>
        /// The interface chosen by StartDiscovery, and the discovery state; locked on s_discoveryLock.
        /// </summary>
        private static readonly object s_discoveryLock = new object();
        private static volatile string s_localMac;
        private static volatile IPAddress s_localIp;
        private static volatile IPAddress s_broadcast;
        private static int s_discoveryId;
        private static bool s_discovering;
        private static readonly HashSet<string> s_sysinfo = new HashSet<string>();

        public static List<McastDescriptor> ReadDevicesMap(string localMac)
        {
            lock (s_maps)
            {
                Dictionary<string, McastDescriptor> map;
                if (!s_maps.TryGetValue(NormMac(localMac), out map))
                    return new List<McastDescriptor>();
                return map.Values.OrderBy(d => IpOrder(d.Ip)).Select(d => d.Copy()).ToList();
            }
        }

        public static int EraseDevicesMaps(string localMac)
        {
            lock (s_maps)
            {
                s_maps.Remove(NormMac(localMac));
            }
            RaiseMapChanged();
            return 0;
        }

        /// <summary>
        /// Writes every map to path; 0, or -1 when the file cannot be written.
        /// </summary>
        public static int SaveMapsToFile(string path)
        {
            StringBuilder text = new StringBuilder();
            lock (s_maps)
            {
                foreach (KeyValuePair<string, Dictionary<string, McastDescriptor>> map in s_maps)
                {
                    foreach (McastDescriptor dev in map.Value.Values)
                        text.Append(map.Key).Append('\t').Append(dev.ToLine()).Append('\n');
                }
            }
            try
            {
                File.WriteAllText(path, text.ToString(), Encoding.UTF8);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Replaces the maps with the file's; -1 when it cannot be read, -2 for a malformed line
        /// (the maps are then left as they were).
        /// </summary>
        public static int LoadMapsFromFile(string path, string unused)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path, Encoding.UTF8);
            }
            catch (Exception)
            {
                return -1;
            }
            Dictionary<string, Dictionary<string, McastDescriptor>> maps = new Dictionary<string, Dictionary<string, McastDescriptor>>();
            foreach (string line in lines.Where(l => l.Trim().Length > 0))
            {
                string[] f = line.Split('\t');
                McastDevType type;
                if (f.Length != 12 || !Enum.TryParse(f[3], out type) || NormMac(f[1]).Length == 0)
                    return -2;
                McastDescriptor dev = new McastDescriptor
                {
                    Mac = f[1], Ip = f[2], Type = type, Model = f[4], Name = f[5], Description = f[6], Version = f[7],
                    BaseVersion = f[8], TopologicCode = f[9], Mode = f[10], ModeOptions = f[11]
                };
                if (!maps.ContainsKey(NormMac(f[0])))
                    maps[NormMac(f[0])] = new Dictionary<string, McastDescriptor>();
                maps[NormMac(f[0])][NormMac(dev.Mac)] = dev;
            }
            lock (s_maps)
            {
                s_maps = maps;
            }
            RaiseMapChanged();
            return 0;
        }

        /// <summary>
        /// Chooses the local interface with that MAC ("AA:BB:CC:DD:EE:FF"; an interface without a
        /// hardware address, like loopback, is "00:00:00:00:00:00"), broadcasts a DISCOVERY on it and
        /// raises EndOfDiscovery after timeoutMs. Returns 0, -1 when not initialised, -2 for an
        /// unknown MAC, -3 when the send fails.
        /// </summary>
        public static int StartDiscovery(string localMac, int timeoutMs)
        {
            if (s_socket == null)
                return -1;
            IPAddress ip;
            IPAddress broadcast;
            if (!FindInterface(NormMac(localMac), out ip, out broadcast))
                return -2;
            int id;
            lock (s_discoveryLock)
            {
                s_localMac = NormMac(localMac);
                s_localIp = ip;
                s_broadcast = broadcast;
                s_sysinfo.Clear();
                s_discovering = true;
                id = ++s_discoveryId;
            }
            if (!Send(TAG_DISCOVERY, "*", new byte[0], broadcast))
                return -3;
            Thread timer = new Thread(() =>
            {
                Thread.Sleep(Math.Max(0, timeoutMs));
                EndDiscovery(id);
            });
            timer.IsBackground = true;
            timer.Start();
            return 0;
        }

        /// <summary>
        /// Asks the device at ipAddress for its DESCRIPTOR and adds it to the map of localMac (type
        /// and model fall back to the given ones). Returns 0, 1 when no reply came in time, -1 when
        /// not initialised, -2 for a bad IP, -3 when the send fails.
        /// </summary>
        public static int AddDeviceByIp(string localMac, string ipAddress, McastDevType type, string model, int timeoutMs)
        {
            IPAddress ip = ParseIp(ipAddress);
            if (ip == null)
                return -2;
            Dictionary<string, string> reply;
            int res = WaitReply(false, null, ip, TAG_DISCOVERY, timeoutMs, out reply);
            if (res != 0)
                return res;
            AddToMap(localMac, ToDescriptor(reply, type, model));
            return 0;
        }

        private static void OnDescriptor(string mac, string senderIp, byte[] payload)
        {
            if (NormMac(mac).Length == 0)
                return;
            Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in Encoding.UTF8.GetString(payload).Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    fields[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            fields["mac"] = mac;
            if (ParseIp(Field(fields, "ip")) == null)
                fields["ip"] = senderIp;
            lock (s_discoveryLock)
            {
                if (s_discovering)
                {
                    foreach (string flag in Field(fields, "sysinfo").Split('|'))
                        s_sysinfo.Add(flag.Trim());
                }
            }
            // A reply awaited by AddDeviceByIp goes to that call; the others fill the map of the
            // interface chosen by StartDiscovery.
            string localMac = s_localMac;
            if (!CompletePending(false, mac, senderIp, fields) && localMac != null)
                AddToMap(localMac, ToDescriptor(fields, McastDevType.UNKNOWN_DEV_TYPE, string.Empty));
        }

        private static void EndDiscovery(int id)
        {
            string flags;
            lock (s_discoveryLock)
            {
                if (id != s_discoveryId)
                    return;
                s_discovering = false;
                flags = string.Join("|", SYSINFO_FLAGS.Where(f => s_sysinfo.Contains(f)));
            }
            Deliver(0, 0, "UPTK_HANDLER_STD_INT", "EndOfDiscovery", string.Empty, flags, string.Empty, string.Empty);
        }

        private static void AddToMap(string localMac, McastDescriptor dev)
        {
            bool changed;
            lock (s_maps)
            {
                Dictionary<string, McastDescriptor> map;
                if (!s_maps.TryGetValue(NormMac(localMac), out map))
                {
                    map = new Dictionary<string, McastDescriptor>();
                    s_maps[NormMac(localMac)] = map;
                }
                McastDescriptor old;
                changed = !map.TryGetValue(NormMac(dev.Mac), out old) || old.ToLine() != dev.ToLine();
                map[NormMac(dev.Mac)] = dev;
            }
            if (changed)
                RaiseMapChanged();
        }

        private static McastDescriptor FindDevice(string localMac, string mac)
        {
            lock (s_maps)
            {
                Dictionary<string, McastDescriptor> map;
                McastDescriptor dev = null;
                if (s_maps.TryGetValue(NormMac(localMac), out map) && map.TryGetValue(NormMac(mac), out dev))
                    return dev.Copy();
                foreach (Dictionary<string, McastDescriptor> other in s_maps.Values)
                {
                    if (other.TryGetValue(NormMac(mac), out dev))
                        return dev.Copy();
                }
                return null;
            }
        }

        private static McastDescriptor ToDescriptor(Dictionary<string, string> f, McastDevType type, string model)
        {
            McastDevType parsed;
            if (Enum.TryParse(Field(f, "type"), true, out parsed) && Enum.IsDefined(typeof(McastDevType), parsed))
                type = parsed;
            return new McastDescriptor
            {
                Mac = NormMac(Field(f, "mac")), Ip = Field(f, "ip"), Type = type,
                Model = (Field(f, "model").Length > 0) ? Field(f, "model") : (model ?? string.Empty),
                Name = Field(f, "name"), Description = Field(f, "description"), Version = Field(f, "version"),
                BaseVersion = Field(f, "baseVersion"), TopologicCode = Field(f, "topologicCode"),
                Mode = Field(f, "mode"), ModeOptions = Field(f, "modeOptions")
            };
        }

        private static string Field(Dictionary<string, string> f, string key)
        {
            string value;
            return f.TryGetValue(key, out value) ? value : string.Empty;
        }

        /// <summary>
        /// The first IPv4 address of the interface with that MAC, and its directed broadcast.
        /// </summary>
        private static bool FindInterface(string mac, out IPAddress ip, out IPAddress broadcast)
        {
            ip = broadcast = null;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                byte[] hw = nic.GetPhysicalAddress().GetAddressBytes();
                string nicMac = string.Join(":", ((hw.Length > 0) ? hw : new byte[6]).Select(b => b.ToString("X2")));
                if (nicMac != mac)
                    continue;
                foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;
                    byte[] a = addr.Address.GetAddressBytes();
                    byte[] m = (addr.IPv4Mask != null) ? addr.IPv4Mask.GetAddressBytes() : new byte[] { 255, 255, 255, 255 };
                    for (int i = 0; i < 4; i++)
                        a[i] = (byte)(a[i] | ~m[i]);
                    ip = addr.Address;
                    broadcast = new IPAddress(a);
                    return true;
                }
            }
            return false;
        }

        private static long IpOrder(string ip)
        {
            IPAddress addr = ParseIp(ip);
            if (addr == null)
                return long.MaxValue;
            byte[] b = addr.GetAddressBytes();
            return ((long)b[0] << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3];
        }

        private static void RaiseMapChanged()
        {
            Deliver(0, 0, "MCAST_DESCRIPTOR_STANDARD_INT", "COMMAND_NOTIFY", "DESCRIPTORS_MAP_CHANGED",
                    string.Empty, string.Empty, string.Empty);
        }
    }
}
