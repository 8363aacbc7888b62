/*
 * Bridges the application to a native standard-interface message layer: static Send_ helpers build
 * a component/command/sub-command/parameter message and send it, while a single instance registers
 * a native callback and routes incoming messages to subscribed handlers. getInstance must run to
 * register the callback before any notification can be dispatched. Subscribe stores a handler
 * under a pipe-joined key and asks the native layer for that component's notifications;
 * onReceiveMessage rebuilds each incoming message, finds the most specific matching key and
 * invokes the handler on the WPF application dispatcher thread. SetEnableNotification toggles a
 * subscription without removing it, and Dispose clears all subscriptions and drops the singleton.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UClassLibrary;
using UPTK_Extension;
namespace DorroVan
{
    class StandardInterface : IDisposable
    {

        public delegate void ReceivedMessageEventHandler(UPTK_Extension_Wrapper.IPSStandardMessage msg);
        /// <summary>
        /// One entry per subscription key: the handler is fixed at construction, while enabled can
        /// be flipped later through SetEnableNotification.
        /// </summary>
        private class SINotificationControl
        {
            public SINotificationControl(ReceivedMessageEventHandler handler)
            {
                this.handler = handler;
                enabled = true;
            }

            public ReceivedMessageEventHandler handler { get; private set; }
            public bool enabled;
        }

        /// <summary>
        /// Held in a static field so the delegate handed to InitStandardInterface stays reachable
        /// by the garbage collector for as long as native code may call it.
        /// </summary>
        private static UPTK_Extension_Wrapper.pfnStdIntReceiveData m_pCallBack = null;
        private static StandardInterface m_singletone = null;
        /// <summary>
        /// Maps subscription keys of the form component, component|command or
        /// component|command|subCommand to their handlers; it is locked on itself because the
        /// receive callback and the subscription methods may run on different threads.
        /// </summary>
        private Dictionary<string, SINotificationControl> m_dispatcherMap = new Dictionary<string, SINotificationControl>();

        /// <summary>
        /// CMP_ values are component names, CMD_ command names and SUB_ sub-command names; they are
        /// compared exactly against message fields and used to build subscription keys.
        /// </summary>
        public const string CMP_IPSTRACE = "IPS_TRACE_STANDARD_INT";
        public const string CMD_IPSTRACE_CONFIG = "COMMAND_LOG_CONFIG";
        public const string SUB_IPSTRACE_INIT = "FRAMEWORK_INIT_TRACE";
        public const string SUB_IPSTRACE_ENABLE = "FRAMEWORK_ENABLE_LOG_MODULE";

        public const string CMP_MCAST = "MCAST_DESCRIPTOR_STANDARD_INT";
        public const string CMD_MCAST_NOTIFY = "COMMAND_NOTIFY";
        public const string SUB_MCAST_DEVMAP_CHANGED = "DESCRIPTORS_MAP_CHANGED";

        public const string CMP_UPGRADE = "FUP_SRV_STD_INT";
        public const string CMD_UPGRADE_NOTIFICATION = "FUP_SRV_CARRIER_EVENT";
        public const string CMD_UPGRADE_GET_MUP_INFO = "GET_MUP_INFO";
        public const string CMD_UPGRADE_GET_DIRECTOR_INFO = "GET_DIRECTOR_INFO";
        public const string CMD_UPGRADE_ASK_DEV_STATUS = "ASK_DEV_STATUS";
        public const string SUB_UPGRADE_DIRECTOR_INFO = "DIRECTOR_INFO";
        public const string SUB_UPGRADE_MUP_INFO = "MUP_INFO";
        public const string SUB_UPGRADE_DEV_STATUS = "DEV_STATUS";

        public const string SUB_UPGRADE_DEV_FLEXOPT = "DEV_SET_FLEX_CONF_RESPONSE";

        public const string CMP_IPV_ADAPTER = "IPERVOICE_ADAPTER_STANDARD_INTERFACE";
        public const string CMD_IPV_TRAME_REBOOT = "trame_reboot";

        public const string CMP_WORKING_MODE_DETECTOR = "UPTK_HANDLER_STD_INT";
        public const string CMD_WMD_DISCOVERY_RESULT = "EndOfDiscovery";

        private StandardInterface()
        {
            m_pCallBack = new UPTK_Extension_Wrapper.pfnStdIntReceiveData(onReceiveMessage);
            UPTK_Extension_Wrapper.InitStandardInterface(m_pCallBack);
        }

        /// <summary>
        /// Created lazily on first call, and creation is what registers the native receive
        /// callback.
        /// </summary>
        public static StandardInterface getInstance()
        {
            if (m_singletone == null)
                m_singletone = new StandardInterface();
            return m_singletone;
        }

        /*
         * component = IPS_TRACE_STANDARD_INT
         * command = COMMAND_LOG_CONFIG
         * subCommand = FRAMEWORK_INIT_TRACE
         */
        public static bool Send_SUB_IPSTRACE_INIT(int logType, int logOptions, string logFileName)
        {
            bool res = false;
            try
            {
                UPTK_Extension_Wrapper.IPSStandardMessage msg = new UPTK_Extension_Wrapper.IPSStandardMessage();
                msg.component = CMP_IPSTRACE;
                msg.command = CMD_IPSTRACE_CONFIG;
                msg.subCommand = SUB_IPSTRACE_INIT;
                // Fields are joined with "|", so Send_SUB_IPSTRACE_INIT(2, 5, "trace.log") sends
                // the parameter "2|5|trace.log".
                msg.parameter = logType.ToString() + "|" + logOptions.ToString() + "|" + logFileName;
                // A negative SendCommand result is treated as no valid session; the method then
                // returns false without throwing.
                if (msg.SendCommand() < 0)
                    Utils.LogV("Send_SUB_IPSTRACE_INIT error: Invalid session");
                else
                {
                    res = true;
                    Utils.LogV("Send_SUB_IPSTRACE_INIT");
                }
            }
            catch (System.Exception e)
            {
                // Any exception is logged and swallowed, leaving res false, so callers learn of
                // failure only through the return value.
                Utils.LogV("Send_SUB_IPSTRACE_INIT error: " + e.Message);
            }
            return res;
        }

        /*
         * component = IPS_TRACE_STANDARD_INT
         * command = COMMAND_LOG_CONFIG
         * subCommand = FRAMEWORK_ENABLE_LOG_MODULE
         */
        public static bool Send_SUB_IPSTRACE_ENABLE(int target, string moduleName, int logLevel)
        {
            bool res = false;
            try
            {
                UPTK_Extension_Wrapper.IPSStandardMessage msg = new UPTK_Extension_Wrapper.IPSStandardMessage();
                msg.component = CMP_IPSTRACE;
                msg.command = CMD_IPSTRACE_CONFIG;
                msg.subCommand = SUB_IPSTRACE_ENABLE;
                // Same layout as the init message but with the order target|moduleName|logLevel.
                msg.parameter = target.ToString() + "|" + moduleName + "|" + logLevel.ToString();
                if (msg.SendCommand() < 0)
                    Utils.LogV("Send_SUB_IPSTRACE_ENABLE error: Invalid session");
                else
                {
                    res = true;
                    Utils.LogV("Send_SUB_IPSTRACE_ENABLE(" + moduleName + ")");
                }
            }
            catch (System.Exception e)
            {
                Utils.LogV("Send_SUB_IPSTRACE_ENABLE error: " + e.Message);
            }
            return res;
        }


        /*
         * component = FUP_SRV_STD_INT
         * command = GET_MUP_INFO
         * subCommand = 
         * parameter = 
         */
        public static bool Send_CMD_UPGRADE_GET_MUP_INFO()
        {
            bool res = false;
            try
            {
                UPTK_Extension_Wrapper.IPSStandardMessage msg = new UPTK_Extension_Wrapper.IPSStandardMessage();
                msg.component = CMP_UPGRADE;
                msg.command = CMD_UPGRADE_GET_MUP_INFO;
                // Both fields are sent empty because this request carries no sub-command or
                // parameter.
                msg.subCommand = String.Empty;
                msg.parameter = String.Empty;
                if (msg.SendCommand() < 0)
                    Utils.LogV("Send_CMD_UPGRADE_GET_MUP_INFO error: Invalid session");
                else
                {
                    res = true;
                    Utils.LogV("Send_CMD_UPGRADE_GET_MUP_INFO");
                }
            }
            catch (System.Exception e)
            {
                Utils.LogV("Send_CMD_UPGRADE_GET_MUP_INFO error: " + e.Message);
            }
            return res;
        }

        /*
         * component = FUP_SRV_STD_INT
         * command = GET_DIRECTOR_INFO
         * subCommand = 
         * parameter = 
         */
        public static bool Send_CMD_UPGRADE_GET_DIRECTOR_INFO()
        {
            bool res = false;
            try
            {
                UPTK_Extension_Wrapper.IPSStandardMessage msg = new UPTK_Extension_Wrapper.IPSStandardMessage();
                msg.component = CMP_UPGRADE;
                msg.command = CMD_UPGRADE_GET_DIRECTOR_INFO;
                msg.subCommand = String.Empty;
                msg.parameter = String.Empty;
                if (msg.SendCommand() < 0)
                    Utils.LogV("Send_CMD_UPGRADE_GET_DIRECTOR_INFO error: Invalid session");
                else
                {
                    res = true;
                    Utils.LogV("Send_CMD_UPGRADE_GET_DIRECTOR_INFO");
                }
            }
            catch (System.Exception e)
            {
                Utils.LogV("Send_CMD_UPGRADE_GET_DIRECTOR_INFO error: " + e.Message);
            }
            return res;
        }

        /*
         * component = FUP_SRV_STD_INT
         * command = ASK_DEV_STATUS
         * subCommand = targetMac
         * parameter =
         */
        public static bool Send_CMD_UPGRADE_ASK_DEV_STATUS(string targetMac = "*")
        {
            bool res = false;
            try
            {
                UPTK_Extension_Wrapper.IPSStandardMessage msg = new UPTK_Extension_Wrapper.IPSStandardMessage();
                msg.component = CMP_UPGRADE;
                msg.command = CMD_UPGRADE_ASK_DEV_STATUS;
                // The target MAC travels in the sub-command field; when none is given the default
                // "*" is sent there.
                msg.subCommand = targetMac;
                msg.parameter = String.Empty;
                if (msg.SendCommand() < 0)
                    Utils.LogV("Send_CMD_UPGRADE_ASK_DEV_STATUS error: Invalid session");
                else
                {
                    res = true;
                    Utils.LogV("Send_CMD_UPGRADE_ASK_DEV_STATUS(" + targetMac + ")");
                }
            }
            catch (System.Exception e)
            {
                Utils.LogV("Send_CMD_UPGRADE_ASK_DEV_STATUS error: " + e.Message);
            }
            return res;
        }

        /*
         * component = IPERVOICE_ADAPTER_STANDARD_INTERFACE
         * command = trame_reboot
         * subCommand = 
         * parameter = targetIP|localMac
         */
        public static bool Send_CMD_IPV_TRAME_REBOOT(string ipAddress, string localMac)
        {
            bool res = false;
            try
            {
                UPTK_Extension_Wrapper.IPSStandardMessage msg = new UPTK_Extension_Wrapper.IPSStandardMessage();
                msg.component = CMP_IPV_ADAPTER;
                msg.command = CMD_IPV_TRAME_REBOOT;
                msg.subCommand = String.Empty;
                // Sends ipAddress|localMac as the parameter, with an empty sub-command.
                msg.parameter = ipAddress + "|" + localMac;
                if (msg.SendCommand() < 0)
                    Utils.LogV("Send_CMD_TRAME_REBOOT error: Invalid session");
                else
                {
                    res = true;
                    Utils.LogV("Send_CMD_TRAME_REBOOT(" + ipAddress + ")");
                }
            }
            catch (System.Exception e)
            {
                Utils.LogV("Send_CMD_TRAME_REBOOT error: " + e.Message);
            }
            return res;
        }


        private void onReceiveMessage(int nMessageType, int nIdMessage, StringBuilder sComponent, StringBuilder sCommand,
                                      StringBuilder sSubCommand, StringBuilder sParams, StringBuilder sData, int nLenData,
                                      StringBuilder sEvtResponse, StringBuilder sResponse,
                                      StringBuilder sRegister0, StringBuilder sRegister1)
        {
            // Copies every native StringBuilder into managed strings, so the handler gets a
            // message that no longer depends on the native buffers.
            UPTK_Extension_Wrapper.IPSStandardMessage msg = new UPTK_Extension_Wrapper.IPSStandardMessage();
            msg.messageType = nMessageType;
            msg.idMessage = nIdMessage;
            msg.component = sComponent.ToString();
            msg.command = sCommand.ToString();
            msg.subCommand = sSubCommand.ToString();
            msg.parameter = sParams.ToString();
            msg.sData = sData.ToString();
            msg.dataLen = nLenData;
            msg.evtResponse = sEvtResponse.ToString();
            msg.response = sResponse.ToString();
            msg.register[0] = sRegister0.ToString();
            msg.register[1] = sRegister1.ToString();

            // The full key always has three parts, so a message with an empty sub-command produces
            // "component|command|" with a trailing pipe, which no subscription key matches
            // exactly.
            string key = msg.component + "|" + msg.command + "|" + msg.subCommand;
            // Message type 1 is logged together with its response text.
            if (nMessageType == 1)
            {
                Utils.LogV("StdInterface command (" + key + ") response = " + msg.response);
            }
            string matched_key = key;
            SINotificationControl dispatcher = null;

            // Tries the most specific key first, then component|command, then component alone. For
            // example, a message keyed "FUP_SRV_STD_INT|FUP_SRV_CARRIER_EVENT|DEV_STATUS" with
            // only "FUP_SRV_STD_INT|FUP_SRV_CARRIER_EVENT" subscribed is matched on the second
            // try.
            lock (m_dispatcherMap)
            {
                if (!m_dispatcherMap.ContainsKey(matched_key))
                {
                    matched_key = msg.component + "|" + msg.command;
                    if (!m_dispatcherMap.ContainsKey(matched_key))
                    {
                        matched_key = msg.component;
                        // No match at any level means nobody subscribed, and the message is
                        // dropped silently.
                        if (!m_dispatcherMap.ContainsKey(matched_key))
                            return;
                    }
                }
                dispatcher = m_dispatcherMap[matched_key];
            }

            // The lock is released before Invoke, so a handler running on the UI thread can call
            // Subscribe or SetEnableNotification without deadlocking against this thread. Invoke
            // is synchronous, so the callback thread waits until the handler returns. A disabled
            // entry still wins the lookup, so the message is dropped rather than falling back to a
            // broader subscription.
            if (dispatcher.enabled)
                System.Windows.Application.Current.Dispatcher.Invoke(dispatcher.handler, msg);
        }

        public string Subscribe(ReceivedMessageEventHandler handler, bool enabled, string component, string command = "", string subCommand = "")
        {
            // An empty or whitespace component means no subscription, and the caller gets an empty
            // key.
            if (string.IsNullOrWhiteSpace(component))
                return string.Empty;

            // A sub-command is added only when a command is present, so ("C", "", "S") yields just
            // "C" and ("C", "D", "S") yields "C|D|S".
            string key = component;
            if (!string.IsNullOrWhiteSpace(command))
            {
                key += "|";
                key += command;
                if (!string.IsNullOrWhiteSpace(subCommand))
                {
                    key += "|";
                    key += subCommand;
                }
            }

            lock (m_dispatcherMap)
            {
                // A key that is already subscribed returns empty, so each key has at most one
                // handler.
                if (m_dispatcherMap.ContainsKey(key))
                    return string.Empty;
            }

            // The native subscription is requested per component, and any nonzero result counts as
            // failure.
            if (UPTK_Extension_Wrapper.SubscribeStandardInterfaceNotification(component) != 0)
                return string.Empty;

            // A null handler is rejected here, and the method returns an empty key.
            if (handler == null)
                return string.Empty;

            SINotificationControl dispatcher = new SINotificationControl(handler);
            // A subscription added with enabled false stays registered but delivers nothing until
            // SetEnableNotification turns it on.
            dispatcher.enabled = enabled;
            lock (m_dispatcherMap)
            {
                m_dispatcherMap.Add(key, dispatcher);
            }
            Utils.LogV("Subscribed to StandardInterface notification " + key);
            // The returned key is the handle SetEnableNotification expects; an empty string always
            // means the subscription was not added.
            return key;
        }

        public bool SetEnableNotification(string subscriptionKey, bool enabled)
        {
            lock (m_dispatcherMap)
            {
                // Returns false for an unknown key, including the empty string that a failed
                // Subscribe returns.
                if (!m_dispatcherMap.ContainsKey(subscriptionKey))
                    return false;
                m_dispatcherMap[subscriptionKey].enabled = enabled;
            }
            return true; 
        }

        /// <summary>
        /// Clears local subscriptions and resets the singleton. It does not unregister anything
        /// with the native layer, so the callback stays rooted in m_pCallBack until a later
        /// getInstance registers a new one.
        /// </summary>
        public void Dispose()
        {
            // Callbacks that still reach this instance afterwards find no key in the emptied map
            // and return without dispatching.
            lock (m_dispatcherMap)
            {
                m_dispatcherMap.Clear();
            }

            m_singletone = null;
        }
    }
}
