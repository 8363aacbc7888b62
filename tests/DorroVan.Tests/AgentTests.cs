/*
 * Tests Agent's FTP and TFTP servers together with its client calls DownloadFile and UploadFile,
 * all on loopback. Each test starts a server on a free port over m_work, transfers seeded random
 * bytes and compares them byte for byte. TFTP tests also check the TftpTransferUpdate reports,
 * which OnUpdate collects and TakeUpdates drains once per transfer. Handlers are subscribed before
 * a server starts; in finally the server is stopped before the handler is removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DorroVan.FileTransfer;
using Tftp.Net;
using Xunit;

namespace DorroVan.Tests
{
    // Agent's servers, its transfer lock and TftpTransferUpdate are static: the tests share them,
    // so they stay in this one class, which xunit runs one test at a time.
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// Unique per test instance; holds client-side files and files that lie outside the served
        /// folder.
        /// </summary>
        private readonly string m_root;
        /// <summary>
        /// The working path handed to both servers; only files under it may be served or written.
        /// </summary>
        private readonly string m_work;
        /// <summary>
        /// Guarded by a lock in both OnUpdate and TakeUpdates, since reports may arrive while the
        /// test thread is reading them.
        /// </summary>
        private readonly List<FtpNotification> m_updates = new List<FtpNotification>();
        /// <summary>
        /// Set by an end report; TakeUpdates resets it so that the next transfer waits for its own
        /// end.
        /// </summary>
        private readonly ManualResetEventSlim m_ended = new ManualResetEventSlim(false);

        public AgentTests()
        {
            // The "N" format gives 32 hex digits without dashes, so each instance gets a fresh
            // folder.
            m_root = Path.Combine(Path.GetTempPath(), "AgentTests_" + Guid.NewGuid().ToString("N"));
            m_work = Path.Combine(m_root, "work");
            Directory.CreateDirectory(m_work);
        }

        public void Dispose()
        {
            // Failures are ignored, for example a file still held open, so cleanup cannot fail a
            // test that passed.
            try { Directory.Delete(m_root, true); } catch { }
        }

        private static byte[] Bytes(int count, int seed)
        {
            byte[] data = new byte[count];
            // A fixed seed gives the same bytes on every run, so a failed comparison can be
            // reproduced.
            new Random(seed).NextBytes(data);
            return data;
        }

        private static int FreeTcpPort()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped so the test can bind
            // that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static int FreeUdpPort()
        {
            // Same idea for UDP; the socket is disposed on leaving the using block, which frees
            // the port.
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        // Records a copy of each report (Agent hands on the same object, updated in place) and
        // marks the end of a transfer.
        private void OnUpdate(FtpNotification update)
        {
            lock (m_updates)
                m_updates.Add(new FtpNotification(update));
            // Any state other than Started or Progress, such as Completed or Cancelled, counts as
            // the end of a transfer.
            if (update.State != FtpNotification.eTransferState.Started && update.State != FtpNotification.eTransferState.Progress)
                m_ended.Set();
        }

        // The server may report after the client has returned: wait (bounded) for the end report.
        private FtpNotification[] TakeUpdates()
        {
            // A bounded wait, so a missing report fails the test with a message instead of hanging
            // it.
            Assert.True(m_ended.Wait(5000), "no end report from the TFTP server");
            m_ended.Reset();
            lock (m_updates)
            {
                // Copying and clearing happen under one lock, so no report can slip in between
                // them and be lost.
                FtpNotification[] taken = m_updates.ToArray();
                m_updates.Clear();
                return taken;
            }
        }

        [Fact]
        public void FtpDownloadAndUploadNeedTheProgramLogin()
        {
            string user = FtpInformation.GetLocalServerUsername(FtpInformation.ProtocolType.ftp);
            string pass = FtpInformation.GetLocalServerPassword(FtpInformation.ProtocolType.ftp);
            int port = FreeTcpPort();
            // The login is carried in the URI user-info, so the client sends the program's own
            // credentials.
            string server = "ftp://" + user + ":" + pass + "@127.0.0.1:" + port + "/";
            byte[] served = Bytes(5000, 1);
            byte[] sent = Bytes(3000, 2);
            File.WriteAllBytes(Path.Combine(m_work, "served.bin"), served);
            string local = Path.Combine(m_root, "local.bin");
            string toSend = Path.Combine(m_root, "send.bin");
            File.WriteAllBytes(toSend, sent);

            try
            {
                // A port already taken: the start fails, and a start on the freed port is not
                // refused.
                TcpListener taken = new TcpListener(IPAddress.Any, port);
                // A listener on all addresses holds the port, so StartFtpServer must return false;
                // finally frees the port even if the assert fails.
                taken.Start();
                try { Assert.False(Agent.StartFtpServer(port, m_work)); }
                finally { taken.Stop(); }

                // A start on the same port now succeeds, which shows the failed start left nothing
                // bound.
                Assert.True(Agent.StartFtpServer(port, m_work));
                Assert.True(Agent.DownloadFile(new Uri(server + "served.bin"), local));
                Assert.Equal(served, File.ReadAllBytes(local));

                Assert.True(Agent.UploadFile(toSend, new Uri(server + "up.bin")));
                Assert.Equal(sent, File.ReadAllBytes(Path.Combine(m_work, "up.bin")));

                // A local file that is missing fails the upload, and its session ends.
                Assert.False(Agent.UploadFile(Path.Combine(m_root, "missing.bin"), new Uri(server + "missing.bin")));
                // UploadFile can return before the server session closes, so the test spins for up
                // to 5 s until the session has ended.
                Assert.True(SpinWait.SpinUntil(() => !Agent.FtpTransferInProgress, 5000));

                // A wrong password is refused and nothing is received.
                string wrong = "ftp://" + user + ":" + pass + "x@127.0.0.1:" + port + "/served.bin";
                Assert.False(Agent.DownloadFile(new Uri(wrong), Path.Combine(m_root, "wrong.bin")));
                // A refused login must not leave even an empty local file.
                Assert.False(File.Exists(Path.Combine(m_root, "wrong.bin")));
            }
            finally
            {
                Agent.StopFtpServer();
            }
        }

        [Fact]
        public void TftpDownloadIsReportedStartedProgressCompleted()
        {
            int port = FreeUdpPort();
            // With TFTP's 512-byte blocks, 2100 = 4 × 512 + 52, so the transfer ends on a 52-byte
            // block.
            byte[] served = Bytes(2100, 3); // five blocks, the last one short
            File.WriteAllBytes(Path.Combine(m_work, "fw.bin"), served);
            string local = Path.Combine(m_root, "fw.bin");

            // Subscribed before the server starts, so the Started report is not missed.
            Agent.TftpTransferUpdate += OnUpdate;
            try
            {
                Assert.True(Agent.StartTftpServer(port, m_work));
                Assert.True(Agent.DownloadFile(new Uri("tftp://127.0.0.1:" + port + "/fw.bin"), local));
                Assert.Equal(served, File.ReadAllBytes(local));

                FtpNotification[] updates = TakeUpdates();
                FtpNotification.eTransferState[] states = updates.Select(u => u.State).ToArray();
                Assert.Equal(FtpNotification.eTransferState.Started, states.First());
                Assert.Equal(FtpNotification.eTransferState.Completed, states.Last());
                Assert.True(states.Length >= 3, string.Join(",", states));
                // Skip(1).Take(Length - 2) leaves every report between the first and the last, and
                // all of these must be Progress.
                Assert.All(states.Skip(1).Take(states.Length - 2), s => Assert.Equal(FtpNotification.eTransferState.Progress, s));
                Assert.All(updates, u =>
                {
                    Assert.Equal("127.0.0.1", u.ClientIP);
                    Assert.Equal(FtpNotification.eOperation.RD, u.Operation);
                    // The requested name is reported as the client sent it, not as a full local
                    // path.
                    Assert.Equal("fw.bin", u.TargetPath);
                });
                // Once the end report has arrived, the server no longer counts a transfer as
                // running.
                Assert.False(Agent.TftpTransferInProgress);
            }
            finally
            {
                Agent.StopTftpServer();
                Agent.TftpTransferUpdate -= OnUpdate;
            }
        }

        // Uri drops "../" from a tftp address, so a read outside the working path is sent as a
        // device would send it, with a plain TFTP client.
        private static TftpTransferError RawTftpRead(int port, string filename)
        {
            TftpTransferError error = null;
            ManualResetEventSlim done = new ManualResetEventSlim(false);
            using (ITftpTransfer transfer = new TftpClient("127.0.0.1", port).Download(filename))
            {
                // OnFinished leaves error null, so a null result means the read succeeded.
                transfer.OnFinished += t => done.Set();
                transfer.OnError += (t, e) => { error = e; done.Set(); };
                transfer.Start(new MemoryStream());
                Assert.True(done.Wait(6000), "TFTP read of " + filename + " did not end");
            }
            return error;
        }

        [Fact]
        public void TftpReadsOutsideTheWorkingPathOrOfMissingFilesAreRefused()
        {
            int port = FreeUdpPort();
            // Files that exist next to the working folder, one in a sibling whose name starts
            // with the working folder's name.
            File.WriteAllBytes(Path.Combine(m_root, "secret.bin"), Bytes(100, 4));
            // The path of work2 starts with m_work's path, so a plain prefix check would wrongly
            // treat it as inside.
            Directory.CreateDirectory(m_work + "2");
            File.WriteAllBytes(Path.Combine(m_work + "2", "f.bin"), Bytes(100, 5));

            Agent.TftpTransferUpdate += OnUpdate;
            try
            {
                Assert.True(Agent.StartTftpServer(port, m_work));
                foreach (string outside in new[] { "../secret.bin", "../work2/f.bin" })
                {
                    Assert.NotNull(RawTftpRead(port, outside));
                    // The end report is always the last one, whatever came before it.
                    FtpNotification refused = TakeUpdates().Last();
                    Assert.Equal(FtpNotification.eTransferState.Cancelled, refused.State);
                    Assert.Equal("Cancelled Access violation", refused.StatusInfo);
                }

                string local = Path.Combine(m_root, "missing.bin");
                Assert.False(Agent.DownloadFile(new Uri("tftp://127.0.0.1:" + port + "/missing.bin"), local));
                FtpNotification[] updates = TakeUpdates();
                // A missing file gets one Cancelled report with no Started before it.
                Assert.Single(updates);
                Assert.Equal(FtpNotification.eTransferState.Cancelled, updates[0].State);
                Assert.Equal("Cancelled File not found", updates[0].StatusInfo);
                Assert.Equal(FtpNotification.eOperation.RD, updates[0].Operation);
                Assert.False(Agent.TftpTransferInProgress);
            }
            finally
            {
                Agent.StopTftpServer();
                Agent.TftpTransferUpdate -= OnUpdate;
            }
        }

        [Fact]
        public void TftpWriteStoresANewFileAndRefusesAnExistingOne()
        {
            int port = FreeUdpPort();
            byte[] first = Bytes(1500, 6);
            byte[] second = Bytes(700, 7);
            string firstFile = Path.Combine(m_root, "first.bin");
            string secondFile = Path.Combine(m_root, "second.bin");
            File.WriteAllBytes(firstFile, first);
            File.WriteAllBytes(secondFile, second);
            Uri target = new Uri("tftp://127.0.0.1:" + port + "/log.bin");
            string stored = Path.Combine(m_work, "log.bin");

            Agent.TftpTransferUpdate += OnUpdate;
            try
            {
                Assert.True(Agent.StartTftpServer(port, m_work));
                Assert.True(Agent.UploadFile(firstFile, target));
                // The first write creates log.bin in m_work, since it did not exist before.
                Assert.Equal(FtpNotification.eTransferState.Completed, TakeUpdates().Last().State);
                Assert.Equal(first, File.ReadAllBytes(stored));

                // Writing onto the file now there is refused and leaves it as it was.
                Assert.False(Agent.UploadFile(secondFile, target));
                FtpNotification refused = TakeUpdates().Last();
                Assert.Equal(FtpNotification.eTransferState.Cancelled, refused.State);
                Assert.Equal(FtpNotification.eOperation.WR, refused.Operation);
                Assert.Equal("Cancelled File already exists", refused.StatusInfo);
                // The refused second write leaves the stored content identical to the first
                // upload.
                Assert.Equal(first, File.ReadAllBytes(stored));
            }
            finally
            {
                Agent.StopTftpServer();
                Agent.TftpTransferUpdate -= OnUpdate;
            }
        }
    }
}
