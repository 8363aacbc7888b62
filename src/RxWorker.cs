/*
 * Runs a blocking receive loop that reads tagged packets from the native extension and forwards
 * each one, with its sender IP and MAC, to one of three events chosen by a marker inside the tag
 * text. Loop is meant to run on its own thread and ends once another thread sets ExitLoop to true.
 * Handlers run on the loop's thread, so any UI work in them has to be marshalled by the
 * subscriber.
 */
using System;
using UClassLibrary;
using UPTK_Extension;

namespace DorroVan
{
    public class RxWorker
    {
        public delegate void ReceivedDataEventHandler(string senderIp, string senderMac, byte[] data);
        public event ReceivedDataEventHandler RxUpdateDataEvent;
        public event ReceivedDataEventHandler RxResponseDataEvent;
        public event ReceivedDataEventHandler RxFupServiceDataEvent;

        /// <summary>
        /// Volatile so that a write from the controlling thread is seen by the loop thread without
        /// caching.
        /// </summary>
        private volatile bool m_exit = false;

        public void Loop()
        {
            Utils.LogV("Enter RxWorker Loop");
            while (!ExitLoop)
            {
                UPTK_Extension_Wrapper.DATAFORREADTAGS dataR = new UPTK_Extension_Wrapper.DATAFORREADTAGS();
                int tagSize = UPTK_Extension_Wrapper.readTAG_Size(dataR, 1000, 1000);
                // A negative size is skipped, and a packet read after an exit request is dropped
                // rather than delivered.
                if ((tagSize >= 0)  && !ExitLoop)
                {
                    try
                    {
                        String tags = dataR.tags.ToString();
                        String remoteIp = dataR.remote_ip.ToString().Trim();
                        String deviceMac = dataR.mac.ToString().Trim();
                        // Markers are tested in this order, so a tag containing more than one goes
                        // only to the first match; a tag with none of them is discarded without
                        // logging.
                        if (tags.Contains("&&UPDATE%%"))
                        {
                             if (RxUpdateDataEvent != null)
                                RxUpdateDataEvent(remoteIp, deviceMac, dataR.data);
                        }
                        else if (tags.Contains("&&RESPONSE%%"))
                        {
                            if (RxResponseDataEvent != null)
                                RxResponseDataEvent(remoteIp, deviceMac, dataR.data);
                        }
                        else if (tags.Contains("&&FUP_SERVER%%"))
                        {
                            if (RxFupServiceDataEvent != null)
                                RxFupServiceDataEvent(remoteIp, deviceMac, dataR.data);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catching here keeps one bad packet or a throwing handler from ending the
                        // loop.
                        Utils.LogException(ex);
                    }
                }
            }
            Utils.LogV("Exit RxWorker Loop");
        }

        public bool ExitLoop
        {
            get { return m_exit ; }
            set { m_exit = value; }
        }
    }
}
