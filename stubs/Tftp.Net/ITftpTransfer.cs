// Stand-in for the Tftp.Net library: the transfer interface and the handler delegates (see README).
using System;
using System.IO;
using System.Net;

namespace Tftp.Net
{
    public delegate void TftpServerEventHandler(ITftpTransfer transfer, EndPoint client);
    public delegate void TftpEventHandler(ITftpTransfer transfer);
    public delegate void TftpProgressHandler(ITftpTransfer transfer, TftpTransferProgress progress);
    public delegate void TftpErrorHandler(ITftpTransfer transfer, TftpTransferError error);

    /// <summary>
    /// One TFTP transfer, seen from either end. Each transfer ends with exactly one OnFinished or
    /// OnError, except when it is cancelled or disposed first, which raises neither. The events
    /// run on the transfer's own background thread.
    /// </summary>
    public interface ITftpTransfer : IDisposable
    {
        event TftpProgressHandler OnProgress;
        event TftpErrorHandler OnError;
        event TftpEventHandler OnFinished;

        string Filename { get; }

        /// <summary>
        /// Free for the caller; the transfer never reads it.
        /// </summary>
        object UserContext { get; set; }

        /// <summary>
        /// Starts the transfer in the background and returns at once. The stream is read (upload,
        /// server read) or written (download, server write); the transfer closes it when it ends.
        /// </summary>
        void Start(Stream data);

        /// <summary>
        /// Sends the ERROR packet to the peer and ends the transfer without raising an event.
        /// </summary>
        void Cancel(TftpErrorPacket reason);
    }
}
