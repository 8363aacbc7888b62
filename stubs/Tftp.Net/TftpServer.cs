// Stand-in for the Tftp.Net library: a TFTP server (RFC 1350) on a UDP port (see README).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Tftp.Net.Trace;

namespace Tftp.Net
{
    /// <summary>
    /// Listens for RRQ and WRQ on its port and answers each from a new transfer with its own port
    /// (TID). The request events run on the server's thread: a handler either calls Start or
    /// Cancel on the transfer before it returns, or the request is refused. The transfer runs
    /// once the handler has returned. Only octet mode is served.
    /// </summary>
    public class TftpServer : IDisposable
    {
        private const int DefaultPort = 69;

        private readonly int m_port;
        private readonly object m_sync = new object();
        private Socket m_socket;

        public event TftpServerEventHandler OnReadRequest;
        public event TftpServerEventHandler OnWriteRequest;

        public TftpServer()
            : this(DefaultPort)
        {
        }

        public TftpServer(int port)
        {
            m_port = port;
        }

        /// <summary>
        /// Binds the port on every local address and starts listening in the background.
        /// </summary>
        public void Start()
        {
            lock (m_sync)
            {
                if (m_socket != null)
                    throw new InvalidOperationException("The server is already started.");

                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    socket.Bind(new IPEndPoint(IPAddress.Any, m_port));
                }
                catch
                {
                    socket.Close();
                    throw;
                }
                m_socket = socket;

                Thread thread = new Thread(() => Listen(socket));
                thread.IsBackground = true;
                thread.Name = "TFTP server";
                thread.Start();
                TftpTrace.Write("server listening on port " + m_port);
            }
        }

        /// <summary>
        /// Stops listening. Transfers already running go on to their end.
        /// </summary>
        public void Dispose()
        {
            lock (m_sync)
            {
                if (m_socket == null)
                    return;
                m_socket.Close();
                m_socket = null;
                TftpTrace.Write("server on port " + m_port + " stopped");
            }
        }

        private void Listen(Socket socket)
        {
            byte[] buffer = new byte[65536];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = socket.ReceiveFrom(buffer, ref from);
                }
                catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // Windows reports an earlier ICMP "port unreachable" this way.
                    continue;
                }
                catch (SocketException)
                {
                    return; // closed by Dispose
                }
                catch (ObjectDisposedException)
                {
                    return;
                }

                try
                {
                    HandleRequest(buffer, length, (IPEndPoint)from);
                }
                catch (Exception e)
                {
                    TftpTrace.Write("request from " + from + " failed: " + e.Message);
                }
            }
        }

        private void HandleRequest(byte[] packet, int length, IPEndPoint client)
        {
            TftpTrace.Write("server <- " + client + " " + TftpPacket.Describe(packet, length));
            ushort opcode = TftpPacket.Opcode(packet, length);
            string filename, mode;
            if ((opcode != TftpPacket.RRQ && opcode != TftpPacket.WRQ) || !TftpPacket.TryParseRequest(packet, length, out filename, out mode))
                return; // not a request: nothing to answer on this port

            TftpTransfer transfer = new TftpTransfer(filename, opcode == TftpPacket.RRQ, client, false);
            if (!mode.Equals("octet", StringComparison.OrdinalIgnoreCase))
            {
                transfer.Cancel(new TftpErrorPacket(4, "Only octet mode is supported"));
                return;
            }

            TftpServerEventHandler handler = (opcode == TftpPacket.RRQ) ? OnReadRequest : OnWriteRequest;
            try
            {
                if (handler != null)
                    handler(transfer, client);
            }
            catch (Exception e)
            {
                TftpTrace.Write("request handler failed: " + e);
            }
            transfer.Release();
        }
    }
}
