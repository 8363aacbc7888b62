// Stand-in for the Tftp.Net library: one RFC 1350 transfer over its own UDP socket (see README).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Tftp.Net.Trace;

namespace Tftp.Net
{
    /// <summary>
    /// Runs one transfer in lock step, as RFC 1350 says: the sender sends DATA block n and waits
    /// for ACK n, sending it again on timeout; the receiver answers each DATA with its ACK. A
    /// block shorter than 512 bytes ends the transfer. Each transfer has its own socket, so its
    /// own port (its TID); packets from any other port are answered with ERROR 5.
    /// </summary>
    internal sealed class TftpTransfer : ITftpTransfer
    {
        // An answer is awaited this long before the packet is sent again, at most Retries more
        // times: a dead peer is given up after (1 + Retries) * TimeoutMs.
        private const int TimeoutMs = 1000;
        private const int Retries = 3;

        private readonly object m_sync = new object();
        private readonly Socket m_socket;
        private readonly bool m_isClient;
        private readonly bool m_sending;
        private readonly byte[] m_buffer = new byte[65536];
        private EndPoint m_remote;
        private volatile bool m_remoteKnown;
        private Stream m_stream;
        private Thread m_thread;
        private bool m_held;
        private bool m_started;
        private bool m_ended;
        private byte[] m_finalAck;

        public event TftpProgressHandler OnProgress;
        public event TftpErrorHandler OnError;
        public event TftpEventHandler OnFinished;

        /// <param name="sending">True when this end sends the file (client upload, server read).</param>
        /// <param name="remote">The server's request port for a client, the client's TID for a server.</param>
        internal TftpTransfer(string filename, bool sending, IPEndPoint remote, bool isClient)
        {
            Filename = filename;
            m_sending = sending;
            m_remote = remote;
            m_isClient = isClient;
            // A client learns the server's TID from its first answer. A server transfer knows the
            // client's TID from the request, and runs only once the request handler has returned.
            m_remoteKnown = !isClient;
            m_held = !isClient;
            m_socket = new Socket(remote.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            m_socket.Bind(new IPEndPoint(AnyAddress(), 0));
        }

        public string Filename { get; private set; }

        public object UserContext { get; set; }

        public void Start(Stream data)
        {
            if (data == null)
                throw new ArgumentNullException("data");

            lock (m_sync)
            {
                if (m_started || m_ended)
                    throw new InvalidOperationException("The transfer was already started or has ended.");
                m_started = true;
                m_stream = data;
                if (!m_held)
                    Launch();
            }
        }

        /// <summary>
        /// Called by the server when the request handler has returned: runs the transfer if the
        /// handler started it, and refuses the request if the handler neither started nor
        /// cancelled it.
        /// </summary>
        internal void Release()
        {
            bool refuse;
            lock (m_sync)
            {
                m_held = false;
                if (m_started && !m_ended)
                    Launch();
                refuse = !m_started && !m_ended;
            }

            if (refuse)
                Cancel(new TftpErrorPacket(0, "Request not handled by the server"));
        }

        public void Cancel(TftpErrorPacket reason)
        {
            if (reason == null)
                throw new ArgumentNullException("reason");

            lock (m_sync)
            {
                if (m_ended)
                    return;
                m_ended = true;
            }

            Log("cancelled: " + reason.ErrorMessage);
            // Before a client has heard from the server there is no TID to tell.
            if (m_remoteKnown)
                TrySendTo(TftpPacket.Error(reason), m_remote);
            Close();
        }

        public void Dispose()
        {
            // A running transfer tells its peer; one that has ended only frees its socket.
            Cancel(new TftpErrorPacket(0, "Transfer aborted"));
            Close();
        }

        private void Launch()
        {
            m_thread = new Thread(Run);
            m_thread.IsBackground = true;
            m_thread.Name = "TFTP " + Filename;
            m_thread.Start();
        }

        private void Close()
        {
            m_socket.Close();
            lock (m_sync)
            {
                // A running transfer closes its stream itself when its thread ends.
                if (m_thread == null && m_stream != null)
                    m_stream.Dispose();
            }
        }

        private void Run()
        {
            TftpTransferError error = null;
            TftpErrorPacket toPeer = null;
            try
            {
                if (m_sending)
                    RunSender();
                else
                    RunReceiver();
            }
            catch (TransferFailedException e)
            {
                error = e.Error;
            }
            catch (Exception e)
            {
                // A local failure (the stream, the socket): the peer is told, if it can be.
                error = new TftpTransferError(e.Message);
                toPeer = new TftpErrorPacket(0, e.Message);
            }

            try
            {
                m_stream.Dispose();
            }
            catch (Exception e)
            {
                Log("closing the stream failed: " + e.Message);
            }

            lock (m_sync)
            {
                // A cancelled or disposed transfer raises no event.
                if (m_ended)
                {
                    m_socket.Close();
                    return;
                }
                m_ended = true;
            }

            if (error == null)
            {
                Log("finished");
                TftpEventHandler finished = OnFinished;
                if (finished != null)
                    Raise(() => finished(this));
                if (m_finalAck != null)
                    Dally();
            }
            else
            {
                Log("failed: " + error);
                if (toPeer != null && m_remoteKnown)
                    TrySendTo(TftpPacket.Error(toPeer), m_remote);
                TftpErrorHandler failed = OnError;
                if (failed != null)
                    Raise(() => failed(this, error));
            }
            m_socket.Close();
        }

        private void RunSender()
        {
            long total = m_stream.CanSeek ? m_stream.Length - m_stream.Position : -1;
            if (m_isClient)
                Exchange(TftpPacket.Request(TftpPacket.WRQ, Filename, "octet"), TftpPacket.ACK, 0);

            byte[] data = new byte[TftpPacket.BlockSize];
            ushort block = 1;
            long transferred = 0;
            while (true)
            {
                int count = ReadBlock(data);
                Exchange(TftpPacket.Data(block, data, count), TftpPacket.ACK, block);
                transferred += count;
                RaiseProgress(transferred, total);
                if (count < TftpPacket.BlockSize)
                    return;
                // Past block 65535 the number wraps to 0, as most implementations do.
                block++;
            }
        }

        private void RunReceiver()
        {
            byte[] packet = m_isClient ? TftpPacket.Request(TftpPacket.RRQ, Filename, "octet") : TftpPacket.Ack(0);
            ushort block = 1;
            long transferred = 0;
            while (true)
            {
                int length = Exchange(packet, TftpPacket.DATA, block);
                int count = length - TftpPacket.HeaderSize;
                m_stream.Write(m_buffer, TftpPacket.HeaderSize, count);
                transferred += count;
                packet = TftpPacket.Ack(block);
                if (count < TftpPacket.BlockSize)
                {
                    // The data is stored before the peer hears that it arrived.
                    m_stream.Dispose();
                    SendTo(packet, m_remote);
                    m_finalAck = packet;
                    RaiseProgress(transferred, -1);
                    return;
                }
                RaiseProgress(transferred, -1);
                block++;
            }
        }

        /// <summary>
        /// Fills the block from the stream; fewer bytes only at its end.
        /// </summary>
        private int ReadBlock(byte[] data)
        {
            int count = 0;
            while (count < data.Length)
            {
                int read = m_stream.Read(data, count, data.Length - count);
                if (read <= 0)
                    break;
                count += read;
            }
            return count;
        }

        /// <summary>
        /// Sends the packet and waits for the wanted answer, sending again on each timeout.
        /// Returns the answer's length in m_buffer. Other packets (duplicates) are ignored; an
        /// ERROR from the peer ends the transfer.
        /// </summary>
        private int Exchange(byte[] packet, ushort opcode, ushort block)
        {
            for (int attempt = 0; attempt <= Retries; attempt++)
            {
                if (attempt > 0)
                    Log("no answer, sending again (" + attempt + "/" + Retries + ")");
                SendTo(packet, m_remote);

                DateTime deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMs);
                int length;
                while ((length = Receive(deadline)) >= 0)
                {
                    ushort received = TftpPacket.Opcode(m_buffer, length);
                    if (received == TftpPacket.ERROR)
                        throw new TransferFailedException(new TftpTransferError(TftpPacket.ParseError(m_buffer, length)));
                    if (received == opcode && length >= TftpPacket.HeaderSize && TftpPacket.Block(m_buffer) == block
                        && (opcode != TftpPacket.DATA || length <= TftpPacket.HeaderSize + TftpPacket.BlockSize))
                        return length;
                }
            }
            throw new TransferFailedException(new TftpTransferError("No answer from " + m_remote + " after " + (Retries + 1) + " tries"));
        }

        /// <summary>
        /// Waits until the deadline for a packet from the peer. Returns its length in m_buffer, or
        /// -1 on timeout.
        /// </summary>
        private int Receive(DateTime deadline)
        {
            while (true)
            {
                int remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remaining <= 0)
                    return -1;

                m_socket.ReceiveTimeout = remaining;
                EndPoint from = new IPEndPoint(AnyAddress(), 0);
                int length;
                try
                {
                    length = m_socket.ReceiveFrom(m_buffer, ref from);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut || e.SocketErrorCode == SocketError.WouldBlock)
                {
                    return -1;
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // Windows reports an earlier ICMP "port unreachable" this way.
                    continue;
                }
                Log("<- " + from + " " + TftpPacket.Describe(m_buffer, length));

                if (!m_remoteKnown)
                {
                    // The server's first answer comes from its TID for this transfer.
                    if (!((IPEndPoint)from).Address.Equals(((IPEndPoint)m_remote).Address))
                        continue;
                    m_remote = from;
                    m_remoteKnown = true;
                }
                else if (!from.Equals(m_remote))
                {
                    TrySendTo(TftpPacket.Error(new TftpErrorPacket(5, "Unknown transfer ID")), from);
                    continue;
                }
                return length;
            }
        }

        /// <summary>
        /// The final ACK may be lost: for one timeout a resent last DATA is answered again
        /// (the "dallying" of RFC 1350).
        /// </summary>
        private void Dally()
        {
            try
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMs);
                int length;
                while ((length = Receive(deadline)) >= 0)
                {
                    if (TftpPacket.Opcode(m_buffer, length) == TftpPacket.DATA)
                        SendTo(m_finalAck, m_remote);
                }
            }
            catch (Exception)
            {
                // Disposed meanwhile: nothing more to answer.
            }
        }

        private void RaiseProgress(long transferred, long total)
        {
            TftpProgressHandler progress = OnProgress;
            if (progress != null)
                Raise(() => progress(this, new TftpTransferProgress(transferred, total)));
        }

        /// <summary>
        /// A failing handler is traced and does not end the transfer's thread.
        /// </summary>
        private void Raise(Action handler)
        {
            try
            {
                handler();
            }
            catch (Exception e)
            {
                Log("event handler failed: " + e);
            }
        }

        private void SendTo(byte[] packet, EndPoint to)
        {
            Log("-> " + to + " " + TftpPacket.Describe(packet, packet.Length));
            m_socket.SendTo(packet, to);
        }

        private void TrySendTo(byte[] packet, EndPoint to)
        {
            try
            {
                SendTo(packet, to);
            }
            catch (Exception e)
            {
                Log("send failed: " + e.Message);
            }
        }

        private IPAddress AnyAddress()
        {
            return (m_remote.AddressFamily == AddressFamily.InterNetworkV6) ? IPAddress.IPv6Any : IPAddress.Any;
        }

        private void Log(string text)
        {
            if (TftpTrace.Enabled)
                TftpTrace.Write((m_isClient ? "client " : "server ") + Filename + ": " + text);
        }

        private sealed class TransferFailedException : Exception
        {
            public TransferFailedException(TftpTransferError error)
                : base(error.ToString())
            {
                Error = error;
            }

            public TftpTransferError Error { get; private set; }
        }
    }
}
