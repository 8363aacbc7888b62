/*
 * Tests the receiving side: a fake device sends UDP datagrams to the local UPTK port, each holding
 * a tag, a newline, a MAC, a newline and a payload. RxWorker's loop, run on its own thread, raises
 * one event per known tag. The trace test switches UPTK's IPS trace on and off around two
 * datagrams and counts the lines in the trace file. The subscription test checks how
 * StandardInterface builds keys from command parts and which subscriptions it refuses. Tests that
 * read datagrams call InitUptk first.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DorroVan.Fup;
using UPTK_Extension;
using Xunit;

// The program's parts are process-wide singletons (Agent's servers, the UPTK library, the
// standard interface), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorroVan.Tests
{
    public class ReceivingTests
    {
        /// <summary>
        /// A fixed MAC lets the handlers' output be compared with an exact expected string.
        /// </summary>
        private const string DEVICE_MAC = "0A:0B:0C:0D:0E:0F";

        /// <summary>
        /// Sends one ASCII datagram over loopback from a throwaway socket, which the using block
        /// disposes after the send.
        /// </summary>
        private static void PlayDevice(string tag, string payload)
        {
            using (UdpClient device = new UdpClient())
            {
                byte[] datagram = Encoding.ASCII.GetBytes(tag + "\n" + DEVICE_MAC + "\n" + payload);
                device.Send(datagram, datagram.Length, "127.0.0.1", UPTK_Extension_Wrapper.Port);
            }
        }

        [Fact]
        public void RxWorkerDispatchesByTagAndSurvivesAFailingSubscriber()
        {
            UPTK_Extension_Wrapper.InitUptk();
            RxWorker worker = new RxWorker();
            List<string> received = new List<string>();
            AutoResetEvent last = new AutoResetEvent(false);
            // Every update throws, to show the loop keeps dispatching after a subscriber fault.
            worker.RxUpdateDataEvent += (ip, mac, data) => { throw new System.Exception("subscriber fault"); };
            worker.RxResponseDataEvent += (ip, mac, data) => { lock (received) received.Add("RESPONSE " + ip + " " + mac + " " + Encoding.ASCII.GetString(data)); };
            // The FUP datagram is sent last, so this handler signals the wait once all four
            // datagrams have been handled.
            worker.RxFupServiceDataEvent += (ip, mac, data) => { lock (received) received.Add("FUP " + Encoding.ASCII.GetString(data)); last.Set(); };
            // A background thread cannot keep the test process alive if the loop never stops.
            Thread loop = new Thread(worker.Loop) { IsBackground = true };
            loop.Start();
            try
            {
                PlayDevice(FWUpdateProtocol.UPDATE_TAG, "<status/>");
                PlayDevice(FWUpdateProtocol.RESPONSE_TAG, "<devices/>");
                PlayDevice(FWUpdateProtocol.QUERY_TAG, "<command/>");
                PlayDevice(FWUpdateProtocol.FUP_SERVICE_TAG, "I|1.0");
                Assert.True(last.WaitOne(5000));
            }
            finally
            {
                // Setting ExitLoop asks the loop to stop, and Join checks that it ends within 3
                // seconds.
                worker.ExitLoop = true;
                Assert.True(loop.Join(3000));
            }
            // The query has no receiver and is dropped; the throwing update handler ends nothing.
            Assert.Equal(new List<string> { "RESPONSE 127.0.0.1 " + DEVICE_MAC + " <devices/>", "FUP I|1.0" }, received);
        }

        [Fact]
        public void UptkTraceLogsDatagramsOnlyWhileEnabled()
        {
            UPTK_Extension_Wrapper.InitUptk();
            string file = System.IO.Path.GetTempFileName();
            UPTK_Extension_Wrapper.DATAFORREADTAGS d = new UPTK_Extension_Wrapper.DATAFORREADTAGS();
            // Datagrams left queued by other tests are read first.
            while (UPTK_Extension_Wrapper.readTAG_Size(d, 0, 0) >= 0) { }
            Assert.True(StandardInterface.Send_SUB_IPSTRACE_INIT(1, 0, file));
            // The last argument, 1 here and 0 below, turns tracing on and off, as the single
            // logged line shows.
            Assert.True(StandardInterface.Send_SUB_IPSTRACE_ENABLE(0, "*", 1));
            PlayDevice(FWUpdateProtocol.RESPONSE_TAG, "<devices/>");
            // The payload "<devices/>" has 10 characters, so the read returns the payload length,
            // without tag or MAC, waiting up to 5000 ms.
            Assert.Equal(10, UPTK_Extension_Wrapper.readTAG_Size(d, 5000, 0));
            Assert.True(StandardInterface.Send_SUB_IPSTRACE_ENABLE(0, "*", 0));
            PlayDevice(FWUpdateProtocol.RESPONSE_TAG, "<devices/>");
            Assert.Equal(10, UPTK_Extension_Wrapper.readTAG_Size(d, 5000, 0));

            // The trace file stays open for writing, so it is read with write sharing.
            using (System.IO.StreamReader r = new System.IO.StreamReader(new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite)))
            {
                // Empty entries are dropped, so a trailing newline does not count as a line.
                string[] lines = r.ReadToEnd().Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
                Assert.Single(lines);
                // The line ends with RX, the tag and the sender's IP, and TrimEnd removes any
                // trailing carriage return.
                Assert.EndsWith(" RX " + FWUpdateProtocol.RESPONSE_TAG + " 127.0.0.1", lines[0].TrimEnd());
            }
        }

        [Fact]
        public void SubscriptionsAreKeyedBySpecificityAndBadOnesRefused()
        {
            StandardInterface si = StandardInterface.getInstance();
            try
            {
                StandardInterface.ReceivedMessageEventHandler handler = msg => { };
                // The key is the components joined by '|'.
                Assert.Equal("CMP|CMD|SUB", si.Subscribe(handler, true, "CMP", "CMD", "SUB"));
                // The same key twice, a blank component and a missing handler are refused.
                Assert.Equal(string.Empty, si.Subscribe(handler, true, "CMP", "CMD", "SUB"));
                Assert.Equal(string.Empty, si.Subscribe(handler, true, " "));
                Assert.Equal(string.Empty, si.Subscribe(null, true, "OTHER"));
                // A sub-command without a command is ignored.
                Assert.Equal("CMP", si.Subscribe(handler, false, "CMP", "", "SUB"));
                // Notification can be switched only for a subscribed key, and "OTHER" was refused
                // above.
                Assert.True(si.SetEnableNotification("CMP", true));
                Assert.False(si.SetEnableNotification("OTHER", true));
            }
            finally
            {
                // Dispose runs in finally, so the shared instance is released even when an assert
                // fails.
                si.Dispose();
            }
        }
    }
}
