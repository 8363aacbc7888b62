// Stand-in for the UPTK_Extension native device library: the transport, tagged UDP datagrams on
// one port, the receive queue read by readTAG_Size, and ping (see README).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace UPTK_Extension
{
    /// <summary>
    /// Every datagram, sent or received on <see cref="Port"/>, is the ASCII header
    /// "&lt;tag&gt;\n&lt;mac&gt;\n" followed by the payload bytes. The MAC is the sender's for replies
    /// and the target's for commands ("*" when there is none). DISCOVERY, DESCRIPTOR, PING, PONG and
    /// STDINT are the library's own tags; datagrams with any other tag are queued for readTAG_Size.
    /// The library only sends and receives: it answers no DISCOVERY or PING itself.
    /// </summary>
    public static partial class UPTK_Extension_Wrapper
    {
        /// <summary>
        /// The UDP port used for sending and receiving; read by InitUptk.
        /// </summary>
        public static int Port = 13450;

        public enum McastDevType
        {
            UNKNOWN_DEV_TYPE = 0,
            ADP,
            CALL_FORWARDER,
            CLOCK,
            CM,
            GATEWAY,
            MCS,
            PACM,
            MIXED_DEVICE,
            PEIP,
            SERVER,
            SWB,
            VDP,
            LIFT_INTERFACE
        }

        /// <summary>
        /// One received datagram, filled by readTAG_Size.
        /// </summary>
        public class DATAFORREADTAGS
        {
            public StringBuilder tags = new StringBuilder();
            public StringBuilder remote_ip = new StringBuilder();
            public StringBuilder mac = new StringBuilder();
            public byte[] data = new byte[0];
        }

        private const string TAG_DISCOVERY = "&&DISCOVERY%%";
        private const string TAG_DESCRIPTOR = "&&DESCRIPTOR%%";
        private const string TAG_PING = "&&PING%%";
        private const string TAG_PONG = "&&PONG%%";
        private const string TAG_STDINT = "&&STDINT%%";
        private const int MAX_QUEUED = 1024;

        private class Received
        {
            public string Tag;
            public string Mac;
            public string Ip;
            public byte[] Data;
        }

        /// <summary>
        /// A ping waiting for its PONG (by MAC), or an add waiting for a DESCRIPTOR (by IP).
        /// </summary>
        private class PendingReply
        {
            public bool IsPing;
            public string Mac;
            public string Ip;
            public Dictionary<string, string> Fields;
            public ManualResetEvent Done = new ManualResetEvent(false);
        }

        private static readonly object s_initLock = new object();
        private static volatile Socket s_socket;
        private static Thread s_rxThread;
        private static int s_port;
        private static readonly Queue<Received> s_queue = new Queue<Received>();
        private static readonly List<PendingReply> s_pending = new List<PendingReply>();

        /// <summary>
        /// Opens the UDP socket on Port (all interfaces, broadcast enabled) and starts the receive
        /// thread. Throws when the port cannot be bound. A second call does nothing.
        /// </summary>
        public static void InitUptk()
        {
            lock (s_initLock)
            {
                if (s_socket != null)
                    return;
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    socket.EnableBroadcast = true;
                    socket.ReceiveTimeout = 500;
                    socket.Bind(new IPEndPoint(IPAddress.Any, Port));
                }
                catch
                {
                    socket.Close();
                    throw;
                }
                s_port = Port;
                s_socket = socket;
                s_rxThread = new Thread(() => ReceiveLoop(socket));
                s_rxThread.IsBackground = true;
                s_rxThread.Name = "UPTK receive";
                s_rxThread.Start();
            }
        }

        public static void ShutdownUPTK()
        {
            lock (s_initLock)
            {
                Socket socket = s_socket;
                if (socket == null)
                    return;
                s_socket = null;
                socket.Close();
                s_rxThread.Join(2000);
                s_rxThread = null;
            }
            lock (s_queue)
            {
                s_queue.Clear();
            }
        }

        /// <summary>
        /// Waits up to timeoutMs for the next datagram with a program tag and fills d. Returns the
        /// payload size, -1 when not initialised or -2 on timeout (after waiting either way).
        /// timeout2Ms is accepted and unused.
        /// </summary>
        public static int readTAG_Size(DATAFORREADTAGS d, int timeoutMs, int timeout2Ms)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(Math.Max(0, timeoutMs));
            Received r;
            lock (s_queue)
            {
                while (s_queue.Count == 0)
                {
                    int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0)
                        return (s_socket == null) ? -1 : -2;
                    Monitor.Wait(s_queue, left);
                }
                r = s_queue.Dequeue();
            }
            d.tags.Clear().Append(r.Tag);
            d.remote_ip.Clear().Append(r.Ip);
            d.mac.Clear().Append(r.Mac);
            d.data = r.Data;
            return r.Data.Length;
        }

        /// <summary>
        /// Sends data[0..len) with the given tag and target MAC to targetIp:Port. Returns 0, -1 when
        /// not initialised, -2 for a bad IP, -3 when the send fails. The flags and localMac are
        /// accepted and unused.
        /// </summary>
        public static int WriteToDeviceTAG(byte[] data, int len, string targetMac, string tag, string targetIp,
                                           bool unusedFlag1, string localMac, bool unusedFlag2)
        {
            if (s_socket == null)
                return -1;
            IPAddress ip = ParseIp(targetIp);
            if (ip == null)
                return -2;
            int count = Math.Max(0, Math.Min(len, (data == null) ? 0 : data.Length));
            byte[] payload = new byte[count];
            if (count > 0)
                Array.Copy(data, payload, count);
            return Send(tag, targetMac, payload, ip) ? 0 : -3;
        }

        /// <summary>
        /// Pings the device with that MAC at its IP from the device map; 1 when its PONG came within
        /// the timeout, 0 otherwise (also for a device not in the map).
        /// </summary>
        public static int PingDevice(string localMac, string targetMac, string unused, McastDevType type, int timeoutMsec)
        {
            McastDescriptor dev = FindDevice(localMac, targetMac);
            IPAddress ip = (dev == null) ? null : ParseIp(dev.Ip);
            Dictionary<string, string> reply;
            return (ip != null && WaitReply(true, dev.Mac, ip, TAG_PING, timeoutMsec, out reply) == 0) ? 1 : 0;
        }

        /// <summary>
        /// Sends a PING or DISCOVERY to ip and waits for the matching PONG or DESCRIPTOR. Returns 0
        /// on a reply (its fields in reply), 1 on timeout, -1 when not initialised, -3 when the
        /// send fails.
        /// </summary>
        private static int WaitReply(bool ping, string mac, IPAddress ip, string tag, int timeoutMs,
                                     out Dictionary<string, string> reply)
        {
            reply = null;
            if (s_socket == null)
                return -1;
            PendingReply p = new PendingReply { IsPing = ping, Mac = NormMac(mac), Ip = ip.ToString() };
            lock (s_pending)
            {
                s_pending.Add(p);
            }
            try
            {
                if (!Send(tag, ping ? mac : "*", new byte[0], ip))
                    return -3;
                if (!p.Done.WaitOne(Math.Max(0, timeoutMs)))
                    return 1;
                reply = p.Fields;
                return 0;
            }
            finally
            {
                lock (s_pending)
                {
                    s_pending.Remove(p);
                }
                p.Done.Close();
            }
        }

        /// <summary>
        /// Hands a PONG (matched by MAC, or by IP when it has none) or a DESCRIPTOR (matched by IP)
        /// to the waiting callers; false when nobody waited for it.
        /// </summary>
        private static bool CompletePending(bool pong, string mac, string ip, Dictionary<string, string> fields)
        {
            bool matched = false;
            lock (s_pending)
            {
                foreach (PendingReply p in s_pending)
                {
                    bool same = (pong && mac.Length > 0) ? (p.Mac == NormMac(mac)) : (p.Ip == ip);
                    if (p.IsPing == pong && same)
                    {
                        p.Fields = fields;
                        p.Done.Set();
                        matched = true;
                    }
                }
            }
            return matched;
        }

        private static bool Send(string tag, string mac, byte[] payload, IPAddress ip)
        {
            Socket socket = s_socket;
            if (socket == null)
                return false;
            byte[] header = Encoding.ASCII.GetBytes(tag + "\n" + mac + "\n");
            byte[] datagram = new byte[header.Length + payload.Length];
            header.CopyTo(datagram, 0);
            payload.CopyTo(datagram, header.Length);
            try
            {
                socket.SendTo(datagram, new IPEndPoint(ip, s_port));
                Trace("TX", tag, ip);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void ReceiveLoop(Socket socket)
        {
            byte[] buffer = new byte[65536];
            while (s_socket == socket)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n;
                try
                {
                    n = socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException)
                {
                    // Timeouts (to notice the shutdown) and ICMP resets from earlier sends.
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                int first = Array.IndexOf(buffer, (byte)'\n', 0, n);
                int second = (first < 0) ? -1 : Array.IndexOf(buffer, (byte)'\n', first + 1, n - first - 1);
                if (second < 0)
                    continue;
                string tag = Encoding.ASCII.GetString(buffer, 0, first).Trim();
                string mac = Encoding.ASCII.GetString(buffer, first + 1, second - first - 1).Trim();
                byte[] payload = new byte[n - second - 1];
                Array.Copy(buffer, second + 1, payload, 0, payload.Length);
                Trace("RX", tag, ((IPEndPoint)from).Address);
                try
                {
                    Dispatch(tag, mac, ((IPEndPoint)from).Address, payload);
                }
                catch (Exception)
                {
                    // A malformed datagram or a throwing callback must not end the receive thread.
                }
            }
        }

        private static void Dispatch(string tag, string mac, IPAddress from, byte[] payload)
        {
            switch (tag)
            {
                case TAG_DISCOVERY:
                case TAG_PING:
                    return;
                case TAG_PONG:
                    CompletePending(true, mac, from.ToString(), new Dictionary<string, string>());
                    return;
                case TAG_DESCRIPTOR:
                    OnDescriptor(mac, from.ToString(), payload);
                    return;
                case TAG_STDINT:
                    OnStdInt(mac, from, payload);
                    return;
            }
            lock (s_queue)
            {
                if (s_queue.Count >= MAX_QUEUED)
                    s_queue.Dequeue();
                s_queue.Enqueue(new Received { Tag = tag, Mac = mac, Ip = from.ToString(), Data = payload });
                Monitor.PulseAll(s_queue);
            }
        }

        /// <summary>
        /// A dotted IPv4 address, or null.
        /// </summary>
        private static IPAddress ParseIp(string text)
        {
            IPAddress ip;
            if (text == null || text.Trim().Split('.').Length != 4 || !IPAddress.TryParse(text.Trim(), out ip)
                || ip.AddressFamily != AddressFamily.InterNetwork)
                return null;
            return ip;
        }

        private static string NormMac(string mac)
        {
            return (mac ?? string.Empty).Trim().Replace('-', ':').ToUpperInvariant();
        }

        public static string GetLibraryVersion()
        {
            return typeof(UPTK_Extension_Wrapper).Assembly.GetName().Version.ToString();
        }
    }
}
