// Stand-in for the UPTK_Extension native device library: the standard-interface bus (callback,
// subscriptions, commands sent as STDINT datagrams, notifications) (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace UPTK_Extension
{
    /// <summary>
    /// A standard-interface message travels as a "&&STDINT%%" datagram whose payload is UTF-8 text,
    /// fields separated by '\n': messageType, idMessage, component, command, subCommand, parameter,
    /// response, data. Data is last and may hold '\n'; in the other fields '\n' becomes a space.
    /// The header MAC is the sender's. Commands go to the directed broadcast of the interface chosen
    /// by StartDiscovery; received messages reach the callback, on the receive thread, when their
    /// component is subscribed (evtResponse and the registers arrive empty).
    /// </summary>
    public static partial class UPTK_Extension_Wrapper
    {
        public delegate void pfnStdIntReceiveData(int nMessageType, int nIdMessage, StringBuilder sComponent,
                                                  StringBuilder sCommand, StringBuilder sSubCommand, StringBuilder sParams,
                                                  StringBuilder sData, int nLenData, StringBuilder sEvtResponse,
                                                  StringBuilder sResponse, StringBuilder sRegister0, StringBuilder sRegister1);

        private const string CMP_TRACE = "IPS_TRACE_STANDARD_INT";
        private const string SUB_TRACE_INIT = "FRAMEWORK_INIT_TRACE";
        private const string SUB_TRACE_ENABLE = "FRAMEWORK_ENABLE_LOG_MODULE";
        private static readonly object s_traceLock = new object();
        private static StreamWriter s_trace;
        private static bool s_traceEnabled;
        private static volatile pfnStdIntReceiveData s_callback;
        private static readonly HashSet<string> s_subscribed = new HashSet<string>();

        public class IPSStandardMessage
        {
            public int messageType;
            public int idMessage;
            public string component;
            public string command;
            public string subCommand;
            public string parameter;
            public string sData;
            public int dataLen;
            public string evtResponse;
            public string response;
            public string[] register = new string[2];

            /// <summary>
            /// Returns 0 when sent, -1 without a session (not initialised, or no callback), -2 when
            /// no interface was chosen, -3 when the send fails. Trace configuration (IPS_TRACE_STANDARD_INT)
            /// is applied locally once initialised.
            /// </summary>
            public int SendCommand()
            {
                if (s_socket == null)
                    return -1;
                if (component == CMP_TRACE)
                {
                    ConfigureTrace(subCommand, parameter);
                    return 0;
                }
                if (s_callback == null)
                    return -1;
                IPAddress broadcast = s_broadcast;
                if (broadcast == null)
                    return -2;
                string[] fields = { messageType.ToString(), idMessage.ToString(), component, command, subCommand, parameter, response };
                StringBuilder text = new StringBuilder();
                foreach (string f in fields)
                    text.Append((f ?? string.Empty).Replace('\n', ' ')).Append('\n');
                text.Append(sData ?? string.Empty);
                return Send(TAG_STDINT, s_localMac, Encoding.UTF8.GetBytes(text.ToString()), broadcast) ? 0 : -3;
            }
        }

        /// <summary>
        /// FRAMEWORK_INIT_TRACE "logType|logOptions|logFileName" opens the named file for appending;
        /// FRAMEWORK_ENABLE_LOG_MODULE "target|module|logLevel" turns the trace on for a level other
        /// than 0 and off for 0.
        /// </summary>
        private static void ConfigureTrace(string subCommand, string parameter)
        {
            string[] p = (parameter ?? string.Empty).Split('|');
            if (p.Length < 3)
                return;
            lock (s_traceLock)
            {
                if (subCommand == SUB_TRACE_INIT && p[2].Length > 0)
                {
                    if (s_trace != null)
                        s_trace.Dispose();
                    s_trace = new StreamWriter(p[2], true) { AutoFlush = true };
                }
                else if (subCommand == SUB_TRACE_ENABLE)
                    s_traceEnabled = p[2] != "0";
            }
        }

        /// <summary>
        /// One trace line for a datagram sent (TX) or received (RX): time, direction, tag, peer.
        /// </summary>
        private static void Trace(string direction, string tag, IPAddress peer)
        {
            lock (s_traceLock)
            {
                if (s_traceEnabled && s_trace != null)
                    s_trace.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + direction + " " + tag + " " + peer);
            }
        }

        public static int InitStandardInterface(pfnStdIntReceiveData cb)
        {
            s_callback = cb;
            return 0;
        }

        /// <summary>
        /// 0 when the component is now subscribed, -1 without a callback or component.
        /// </summary>
        public static int SubscribeStandardInterfaceNotification(string component)
        {
            if (s_callback == null || string.IsNullOrEmpty(component))
                return -1;
            lock (s_subscribed)
            {
                s_subscribed.Add(component);
            }
            return 0;
        }

        private static void OnStdInt(string mac, IPAddress from, byte[] payload)
        {
            // Our own broadcast comes back to our socket: drop it.
            if (from.Equals(s_localIp) && NormMac(mac) == s_localMac)
                return;
            string[] f = Encoding.UTF8.GetString(payload).Split(new[] { '\n' }, 8);
            int messageType;
            int idMessage;
            if (f.Length == 8 && int.TryParse(f[0], out messageType) && int.TryParse(f[1], out idMessage))
                Deliver(messageType, idMessage, f[2], f[3], f[4], f[5], f[6], f[7]);
        }

        /// <summary>
        /// Hands a message to the callback when its component is subscribed; a throwing callback is
        /// ignored.
        /// </summary>
        private static void Deliver(int messageType, int idMessage, string component, string command, string subCommand,
                                    string parameter, string response, string data)
        {
            pfnStdIntReceiveData cb = s_callback;
            if (cb == null)
                return;
            lock (s_subscribed)
            {
                if (!s_subscribed.Contains(component))
                    return;
            }
            try
            {
                cb(messageType, idMessage, new StringBuilder(component), new StringBuilder(command), new StringBuilder(subCommand),
                   new StringBuilder(parameter), new StringBuilder(data), data.Length, new StringBuilder(),
                   new StringBuilder(response), new StringBuilder(), new StringBuilder());
            }
            catch (Exception)
            {
            }
        }
    }
}
