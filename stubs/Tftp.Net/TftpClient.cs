// Stand-in for the Tftp.Net library: a TFTP client (RFC 1350) for one server (see README).
using System.Net;
using System.Net.Sockets;

namespace Tftp.Net
{
    /// <summary>
    /// Makes transfers to and from one server. Each transfer sends its request when started, in
    /// octet mode, and then talks to the port (TID) that the server answers from.
    /// </summary>
    public class TftpClient
    {
        private const int DefaultPort = 69;

        private readonly IPEndPoint m_server;

        public TftpClient(string host)
            : this(host, DefaultPort)
        {
        }

        /// <param name="host">An IP address or a host name (an IPv4 address of it is preferred).</param>
        public TftpClient(string host, int port)
        {
            m_server = new IPEndPoint(Resolve(host), port);
        }

        /// <summary>
        /// A transfer that reads the file from the server into the stream given to Start.
        /// </summary>
        public ITftpTransfer Download(string filename)
        {
            return new TftpTransfer(filename, false, m_server, true);
        }

        /// <summary>
        /// A transfer that writes the stream given to Start to the file on the server.
        /// </summary>
        public ITftpTransfer Upload(string filename)
        {
            return new TftpTransfer(filename, true, m_server, true);
        }

        private static IPAddress Resolve(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host, out address))
                return address;

            IPAddress[] addresses = Dns.GetHostAddresses(host);
            foreach (IPAddress candidate in addresses)
            {
                if (candidate.AddressFamily == AddressFamily.InterNetwork)
                    return candidate;
            }
            if (addresses.Length == 0)
                throw new SocketException((int)SocketError.HostNotFound);
            return addresses[0];
        }
    }
}
