// Stand-in for the Tftp.Net library: a TFTP ERROR packet's code and message (see README).
namespace Tftp.Net
{
    /// <summary>
    /// The error code and message of an ERROR packet (RFC 1350 codes 0 to 7).
    /// </summary>
    public class TftpErrorPacket
    {
        public TftpErrorPacket(ushort errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        public ushort ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }

        public static TftpErrorPacket FileNotFound
        {
            get { return new TftpErrorPacket(1, "File not found"); }
        }

        public static TftpErrorPacket AccessViolation
        {
            get { return new TftpErrorPacket(2, "Access violation"); }
        }

        public static TftpErrorPacket FileAlreadyExists
        {
            get { return new TftpErrorPacket(6, "File already exists"); }
        }
    }
}
