// Stand-in for the Tftp.Net library: the progress of a transfer (see README).
namespace Tftp.Net
{
    public class TftpTransferProgress
    {
        private readonly long m_totalBytes;

        /// <param name="totalBytes">Negative when the size is not known.</param>
        public TftpTransferProgress(long transferredBytes, long totalBytes)
        {
            TransferredBytes = transferredBytes;
            m_totalBytes = totalBytes;
        }

        public long TransferredBytes { get; private set; }

        /// <summary>
        /// The share done, from 0 to 1, or -1 when the total size is not known.
        /// </summary>
        public double GetPercentage()
        {
            if (m_totalBytes < 0)
                return -1.0;
            if (m_totalBytes == 0)
                return 1.0;
            return (double)TransferredBytes / m_totalBytes;
        }

        public override string ToString()
        {
            if (m_totalBytes < 0)
                return TransferredBytes + " bytes";
            return TransferredBytes + " of " + m_totalBytes + " bytes (" + (int)(GetPercentage() * 100) + "%)";
        }
    }
}
