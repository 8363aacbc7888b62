// Stand-in for the Tftp.Net library: why a transfer failed (see README).
namespace Tftp.Net
{
    /// <summary>
    /// A failed transfer: an ERROR packet from the peer, no answer after the retries, or a local
    /// failure (reading or writing the stream, the socket).
    /// </summary>
    public class TftpTransferError
    {
        private readonly string m_description;

        internal TftpTransferError(string description)
        {
            m_description = description;
        }

        internal TftpTransferError(TftpErrorPacket peerError)
        {
            m_description = "Peer sent error " + peerError.ErrorCode + ": " + peerError.ErrorMessage;
        }

        public override string ToString()
        {
            return m_description;
        }
    }
}
