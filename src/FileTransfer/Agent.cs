/*
 * Moves files to and from remote hosts over FTP or TFTP as a client, and runs local FTP and TFTP
 * servers that accept incoming transfers. Client calls enter through DownloadFile, UploadFile or
 * UploadOrCopyFile and pick a protocol from the URI scheme. Each transfer reports its outcome
 * through the shared m_errorMsg, m_transferOk and TransferFinishedEvent, so only one runs at a
 * time, under m_syncTransfer. The TFTP server maps each request to a file under its working path
 * and tracks it in m_tProgressMap, keyed by the string stored in the transfer's UserContext. It
 * reports every state change through TftpTransferUpdate or the log. Both servers are static
 * singletons: a start fails while one is running, and the in-progress properties return false when
 * none is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;

using Tftp.Net;
using Tftp.Net.Trace;




namespace DorroVan.FileTransfer
{
    internal partial class Agent
    {

        public Agent()
        {
        } //CTOR

        /// <summary>
        /// Download file from remote server.
        /// Supported: FTP/TFTP
        /// </summary>
        static public bool DownloadFile(Uri remoteUri, string localFile)
        {
            bool result = false;

            lock (m_syncTransfer) //always single threaded transfers
            {
                // Both shared results are reset first because the helpers only write them on their
                // own paths; a scheme other than ftp or tftp calls no helper, so m_transferOk
                // stays false and the call fails.
                m_errorMsg = string.Empty;
                m_transferOk = false;
                if (remoteUri.Scheme.ToLower().Equals("ftp"))
                    FtpDownloadFile(remoteUri, localFile);

                else if (remoteUri.Scheme.ToLower().Equals("tftp"))
                    TftpDownloadFile(remoteUri, localFile);

                // Read only after the helper returns: each helper blocks on TransferFinishedEvent
                // until m_transferOk has been written, inline for FTP and from a library callback
                // for TFTP.
                result = m_transferOk; // success
            
                if (!result)
                    UClassLibrary.Utils.LogN(m_errorMsg);
            
            } //lock

            return result;

        } //DownloadFile



        /// <summary>
        /// Upload file to remote server.
        /// Supported: FTP/TFTP
        /// </summary>
        static public bool UploadFile(string localFile, Uri remoteUri)
        {
            bool result = false;
            
            lock (m_syncTransfer) //always single threaded transfers
            {
                // Same reset and dispatch as DownloadFile, so an unsupported scheme also ends as
                // false.
                m_errorMsg = string.Empty;
                m_transferOk = false;
                
                if (remoteUri.Scheme.ToLower().Equals("ftp"))
                    FtpUploadFile(localFile, remoteUri);

                else if (remoteUri.Scheme.ToLower().Equals("tftp"))
                    TftpUploadFile(localFile, remoteUri);
        
                result = m_transferOk; // success
            
                if (!result)
                    UClassLibrary.Utils.LogN(m_errorMsg);
            
            } //lock

            return result;
            
        } //UploadFile


        /// <summary>
        /// If the remote Uri is loopback, copy locally.
        /// Otherwise call standard uploader
        /// </summary>
        static public bool UploadOrCopyFile(string sourceFile, Uri uploadUri, bool forceCopy = false)
        {
            if (!uploadUri.IsLoopback)
                return UploadFile(sourceFile, uploadUri);
            
            // copy the file to FTP/TFTP transfer directory
            string serverPath = string.Empty;
            // Only ftp and tftp have a local server directory; any other loopback scheme returns
            // false without copying.
            if (uploadUri.Scheme.ToLower().Equals("ftp"))
                serverPath = FtpInformation.GetLocalServerPath(FtpInformation.ProtocolType.ftp);
            else if (uploadUri.Scheme.ToLower().Equals("tftp"))
                serverPath = FtpInformation.GetLocalServerPath(FtpInformation.ProtocolType.tftp);
            else
                return false;

            // server location
            string localDeviceFile = Path.Combine(serverPath, Uri.UnescapeDataString(uploadUri.AbsolutePath.Substring(1)));

            try
            {
                // Without forceCopy an existing target is left untouched and the method still
                // returns true; with it the target is replaced.
                if (forceCopy)
                    File.Copy(sourceFile, localDeviceFile, true); // always overwrite
                else if (!File.Exists(localDeviceFile)) //file already sent
                    File.Copy(sourceFile, localDeviceFile);
                
                return true;
            }
            catch
            {
                // Any copy failure, such as a missing source, a missing target directory or denied
                // access, ends as false without logging.
                return false;
            }

        } //UploadOrCopyFile




        #region FTP

        /// <summary>
        /// Start FTP server that accepts incoming transfers.
        /// </summary>
        static public bool StartFtpServer(int port, string workingPath)
        {
            // The same lock guards FtpTransferInProgress and RemoveFtpClient, so the server
            // reference can't change while they use it.
            lock (m_syncFtpServer)
            {
                if (string.IsNullOrWhiteSpace(workingPath))
                    return false;
                
                // The path is stored before the running check, so a call made while the server
                // runs still replaces the path and then returns false.
                m_FtpWorkingPath = workingPath;

                if (m_FtpServer != null)
                    return false;

                m_FtpServer = new FTPServer();
                // When Start fails, the reference is reset to null, so a later call can try again
                // instead of hitting the running check.
                if (m_FtpServer.Start(port))
                    UClassLibrary.Utils.LogN("FTP server listening on port " + port.ToString());
                else
                {
                    UClassLibrary.Utils.LogN("FTP server could not start on port" + port.ToString());
                    m_FtpServer = null;
                    return false;
                }
            }

            return true;
        } //StartFtpServer

        static public bool FtpTransferInProgress
        {
            get
            {
                lock (m_syncFtpServer)
                {
                    if (m_FtpServer == null)
                        return false;
                    // Each connected client sits in FTPClients until RemoveFtpClient takes it out.
                    return m_FtpServer.FTPClients.Count > 0;
                }
            }
        } //FtpTransferInProgress



        /// <summary>
        /// Stop the server.
        /// </summary>
        static public bool StopFtpServer()
        {
            lock (m_syncFtpServer)
            {
                // Stopping a server that isn't running returns false and logs nothing.
                if (m_FtpServer == null)
                    return false;

                m_FtpServer.Stop();
                m_FtpServer = null;
                m_FtpWorkingPath = string.Empty;

                UClassLibrary.Utils.LogN("FTP server stopped");
            }

            return true;
        } //StopFtpServer



        /// <summary>
        /// Remove FTP client from list.
        /// </summary>
        static public void RemoveFtpClient(FTPClient client)
        {
            lock (m_syncFtpServer)
            {
                // After StopFtpServer this is a no-op, because the reference is already null.
                if (m_FtpServer != null)
                    m_FtpServer.FTPClients.Remove(client);
            }
        } //RemoveFtpClient







        /// <summary>
        /// Download a file using FTP.
        /// </summary>
        static void FtpDownloadFile(Uri remoteUri, string localFile)
        {
            FtpWebResponse response = null;
            try
            {
                // Binary mode keeps bytes unchanged, passive mode has the client open the data
                // connection, the address-less WebProxy replaces any default proxy, and KeepAlive
                // false closes the control connection afterwards; Timeout bounds the wait in
                // GetResponse.
                FtpWebRequest rqst = (FtpWebRequest)WebRequest.Create(remoteUri);

                rqst.UseBinary = true;
                rqst.UsePassive = true;
                rqst.Proxy = new WebProxy();
                rqst.KeepAlive = false;
                rqst.Timeout = 10 * 1000;
                rqst.Method = WebRequestMethods.Ftp.DownloadFile;

                response = (FtpWebResponse)rqst.GetResponse();
                Stream strm = response.GetResponseStream();
                // The local file is created only after the server has answered, so a refused
                // request leaves an existing local file untouched; once reached, FileMode.Create
                // replaces it.
                using (FileStream fs = new FileStream(localFile, FileMode.Create))
                {
                    byte[] buffer = new byte[2048];
                    // Each Read below may wait up to 10 s for data.
                    strm.ReadTimeout = 10 * 1000;
                    int readCount = strm.Read(buffer, 0, 2048);

                    // This inner catch keeps a read or write failure from skipping the stream,
                    // response and request cleanup that follows.
                    try
                    {
                        // Read returns 0 only at end of data, so success is set only after the
                        // whole file is written; a 5000-byte file reads 2048, 2048, 904, then 0.
                        while (readCount > 0)
                        {
                            fs.Write(buffer, 0, readCount);
                            readCount = strm.Read(buffer, 0, 2048);
                        }

                        m_transferOk = true; // success

                    }
                    catch (Exception ex1)
                    {
                        m_errorMsg = UClassLibrary.Utils.LogException(ex1);
                        m_transferOk = false;
                    }
                } //using


                if (strm != null)
                {
                    strm.Flush();
                    strm.Close();
                    strm.Dispose();
                    strm = null;
                }

                if (response != null)
                {
                    response.Close();
                    response = null;
                }

                if (rqst != null)
                {
                    rqst.Abort();
                    rqst = null;
                }

            }
            catch (Exception ex2)
            {
                // Reached for failures before or around the copy loop, such as a refused or
                // timed-out request.
                m_errorMsg = UClassLibrary.Utils.LogException(ex2);
                m_transferOk = false;
                // e.g. the local file could not be created: the response and its data connection
                // are still open.
                if (response != null)
                    response.Close();
            }

            finally
            {
                Thread.Sleep(50);//finish processes
                TransferFinishedEvent.Set(); // Notify waiting thread
            }

            // TransferFinishedEvent is an AutoResetEvent that the finally block has just set, so
            // this WaitOne returns at once and consumes that signal, leaving the event unsignalled
            // for the next transfer.
            TransferFinishedEvent.WaitOne(); // Wait for notification
            
        } //FtpDownloadFile





        /// <summary>
        /// Upload file using FTP.
        /// </summary>
        static void FtpUploadFile(string localFile, Uri remoteUri)
        {
            FtpWebRequest rqst = null;
            try
            {
                // Same request settings as FtpDownloadFile; here Timeout bounds the wait in
                // GetRequestStream.
                rqst = (FtpWebRequest)WebRequest.Create(remoteUri);

                rqst.UseBinary = true;
                rqst.UsePassive = true;
                rqst.Proxy = new WebProxy();
                rqst.KeepAlive = false;
                rqst.Timeout = 10 * 1000;
                rqst.Method = WebRequestMethods.Ftp.UploadFile;

                Stream str = rqst.GetRequestStream();

                // FileMode.Open throws for a missing file, which lands in the outer catch.
                using (FileStream fs = new FileStream(localFile, FileMode.Open))
                {
                    byte[] buffer = new byte[2048];
                    int readCount = fs.Read(buffer, 0, 2048);
                    try
                    {
                        // The loop ends when fs.Read returns 0 at end of file.
                        while (readCount != 0)
                        {
                            str.Write(buffer, 0, readCount);
                            readCount = fs.Read(buffer, 0, 2048);
                        }

                        m_transferOk = true; //success

                    }
                    catch (Exception ex)
                    {
                        m_errorMsg = UClassLibrary.Utils.LogException(ex);
                        m_transferOk = false;
                    }
                } //using


                if (str != null)
                {
                    str.Flush();
                    str.Close();
                    str.Dispose();
                    str = null;
                }

                if (rqst != null)
                {
                    rqst.Abort();
                    rqst = null;
                }
            }

            catch (Exception wex)
            {
                m_errorMsg = UClassLibrary.Utils.LogException(wex);
                m_transferOk = false;
                // e.g. the local file is missing: the request and its data connection are still
                // open.
                if (rqst != null)
                    rqst.Abort();
            }

            finally
            {
                Thread.Sleep(50); //finish processes
                TransferFinishedEvent.Set(); // Notify waiting thread
            }

            // As in FtpDownloadFile, this wait consumes the signal set just above.
            TransferFinishedEvent.WaitOne(); // Wait for notification
           
        } //FtpUploadFile


        #endregion FTP



        #region TFTP

        /// <summary>
        /// TFTP transfer status report event: Client, Transferred, TotalBytes, [HasPercentage, Percentage]
        /// </summary>
        static public event ServerNotificationHandler TftpTransferUpdate;


        /// <summary>
        /// Start TFTP server that accepts incoming transfers.
        /// </summary>
        static public bool StartTftpServer(int port, string workingPath, bool traceOn = false)
        {
            lock (m_syncTftpServer)
            {
                // The running check comes before the path is stored, so a second call keeps the
                // running server's path.
                if (m_TftpServer != null)
                    return false;

                if (string.IsNullOrWhiteSpace(workingPath))
                    return false;
                
                m_TftpWorkingPath = workingPath;
                
                // TftpTrace.Enabled is a library-wide switch, not tied to this server instance.
                TftpTrace.Enabled = traceOn;
                
                // A port of zero or below picks the library's default-port constructor, though the
                // log line below still prints the number passed in.
                m_TftpServer = (port <= 0) ? new TftpServer() : new TftpServer(port);
                m_TftpServer.OnReadRequest += new TftpServerEventHandler(OnTftpServerReadRequest);
                m_TftpServer.OnWriteRequest += new TftpServerEventHandler(OnTftpServerWriteRequest);
               
                // A fresh map on each start discards entries left over from an earlier run.
                m_tProgressMap = new Dictionary<string, FtpNotification>();
                
                // Started only after the handlers and the map exist, so the first request finds
                // both.
                m_TftpServer.Start();
                UClassLibrary.Utils.LogN("TFTP server listening on port " + port.ToString());
            }

            return true;
        } //StartTftpServer


        static public bool TftpTransferInProgress
        {
            get
            {
                lock (m_syncTftpServer)
                {
                    if (m_TftpServer == null)
                        return false;
                    // An entry is added per request and removed on finish, error or cancel, so a
                    // nonzero count means at least one accepted transfer hasn't ended.
                    return m_tProgressMap.Count > 0;
                }
            }
        } //TftpTransferInProgress


        static void OnTftpServerReadRequest(ITftpTransfer transfer, System.Net.EndPoint client)
        {
            lock (m_syncTftpServer)
            {
                // Track the transfer progress. The key is stored in the transfer's user context
                // so that progress callbacks can link back to the progress entry.
                
                // User context is generic context object that is application specific
                FtpNotification ftpStatus = new FtpNotification(client.ToString(), transfer.Filename, FtpNotification.eOperation.RD);
                string key = ftpStatus.Key;
                // Assignment through the indexer replaces an entry with the same key instead of
                // throwing.
                m_tProgressMap[key] = ftpStatus;
                // The callbacks and StartTransfer receive only the transfer, so they find the
                // progress entry through this key.
                transfer.UserContext = key;

                try
                {
                    // A rooted name loses its first character because Path.Combine would otherwise
                    // discard the working path; "/boot/img.bin" under "D:\tftp" becomes
                    // "D:\tftp\boot\img.bin".
                    string requestedFile = (Path.IsPathRooted(transfer.Filename)) ? transfer.Filename.Substring(1) : transfer.Filename;
                    requestedFile = Path.Combine(m_TftpWorkingPath, requestedFile);

                    // Check if this file exists on the local machine
                    FileInfo localFile = new FileInfo(requestedFile);
                    // FileInfo.FullName resolves ".." segments, so the check sees the real target
                    // path.
                    if (!IsInsideTftpWorkingPath(localFile.FullName)) // Do not allow file system probing, eg. read "../../../Windows/System32/clr.dll"
                    {
                        CancelTransfer(transfer, TftpErrorPacket.AccessViolation); // disallow access
                    }
                    else if (!localFile.Exists)
                    {
                        CancelTransfer(transfer, TftpErrorPacket.FileNotFound);
                    }
                    else // All OK!
                    {
                        StartTransfer(transfer, new FileStream(localFile.FullName, FileMode.Open, FileAccess.Read)); 
                    }
                    return; // done
                }
                catch
                {
                    // Any exception while building the path or opening the file, such as invalid
                    // characters or a file that can't be opened, is answered as an access
                    // violation.
                    CancelTransfer(transfer, TftpErrorPacket.AccessViolation); // disallow access
                    return; // error
                }
            } //lock

        } //OnTftpServerReadRequest



        static void OnTftpServerWriteRequest(ITftpTransfer transfer, System.Net.EndPoint client)
        {
            lock (m_syncTftpServer)
            {
                // Track the transfer progress. The key is stored in the transfer's user context
                // so that progress callbacks can link back to the progress entry.
                
                // User context is generic context object that is application specific
                FtpNotification ftpStatus = new FtpNotification(client.ToString(), transfer.Filename, FtpNotification.eOperation.WR);
                string key = ftpStatus.Key;
                m_tProgressMap[key] = ftpStatus;
                transfer.UserContext = key;

                try
                {
                    // Same name mapping and containment check as OnTftpServerReadRequest.
                    string requestedFile = (Path.IsPathRooted(transfer.Filename)) ? transfer.Filename.Substring(1) : transfer.Filename;
                    requestedFile = Path.Combine(m_TftpWorkingPath, requestedFile);
                    
                    // Check if this file exists on the local machine
                    FileInfo localFile = new FileInfo(requestedFile);
                    if (!IsInsideTftpWorkingPath(localFile.FullName)) // Do not allow writing outside the working path
                    {
                        CancelTransfer(transfer, TftpErrorPacket.AccessViolation); // disallow access
                    }
                    else if (localFile.Exists)
                    {
                        // Uploads never overwrite an existing file.
                        CancelTransfer(transfer, TftpErrorPacket.FileAlreadyExists);
                    }
                    else // All OK!
                    {
                        // CreateNew throws if the file appeared after the Exists check; the catch
                        // below turns that into an access violation.
                        StartTransfer(transfer, new FileStream(localFile.FullName, FileMode.CreateNew));
                    }
                    return;
                }
                catch
                {
                    CancelTransfer(transfer, TftpErrorPacket.AccessViolation); // disallow access
                }
            } //lock
        } //OnTftpServerWriteRequest

        static private bool IsInsideTftpWorkingPath(string fullPath)
        {
            // The separator is appended so a sibling with a longer name doesn't match: with base
            // "C:\tftp\", "C:\tftp2\x" fails while "C:\tftp\x" passes.
            string basePath = Path.GetFullPath(m_TftpWorkingPath);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) && !basePath.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;
            // The comparison ignores case, and the working directory's own path without a trailing
            // separator doesn't pass.
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        } //IsInsideTftpWorkingPath

        static void StartTransfer(ITftpTransfer transfer, Stream stream)
        {
            // Handlers are attached before Start so no early callback is missed; this runs with
            // the caller's m_syncTftpServer lock held.
            transfer.OnProgress += new TftpProgressHandler(OnServerTransferProgress);
            transfer.OnError += new TftpErrorHandler(OnServerTransferError);
            transfer.OnFinished += new TftpEventHandler(OnServerTransferFinished);

            // Transfers are always processed asynchronously in the background, 
            // so this call will return immediately.
            transfer.Start(stream);
            // Callbacks on other threads block on m_syncTftpServer until the request handler
            // returns, so they come after this Started report.
            string key = transfer.UserContext.ToString();
            FtpNotification transferData = m_tProgressMap[key];
            transferData.SetState(FtpNotification.eTransferState.Started, "");
            OutputTransferStatus(transferData);
        } //StartTransfer



        static void OnServerTransferProgress(ITftpTransfer transfer, TftpTransferProgress progress)
        {
            lock (m_syncTftpServer)
            {
                string key = transfer.UserContext.ToString();
                FtpNotification transferData = m_tProgressMap[key];
                // The stored state is updated on every callback; only the output below is
                // throttled.
                transferData.SetState(FtpNotification.eTransferState.Progress, progress.ToString());

                // Report every 8%, or every 2048 bytes when no percentage is known
                int percentage = Convert.ToInt32(progress.GetPercentage() * 100);
                // A negative value means the total size is unknown, which switches to the
                // byte-count branch.
                if (percentage >= 0)
                {
                    // With 16 last reported, 23 is skipped and 24 is reported; Convert.ToInt32
                    // rounds to nearest, so 0.235 becomes 24.
                    if (percentage >= transferData.progressPercentage + 8)
                    {
                        transferData.progressBytes = progress.TransferredBytes;
                        transferData.progressPercentage = percentage;
                        OutputTransferStatus(transferData);
                    }
                }
                else if (progress.TransferredBytes >= transferData.progressBytes + 2048)
                {
                    // With 4096 bytes last reported, 6000 is skipped and 6144 or more is reported.
                    transferData.progressBytes = progress.TransferredBytes;
                    transferData.progressPercentage = percentage;
                    OutputTransferStatus(transferData);
                }
            } //lock
        } //OnServerTransferProgress





        /// <summary>
        /// Report failed transfer and stop tracking it.
        /// </summary>
        static void OnServerTransferError(ITftpTransfer transfer, TftpTransferError error)
        {
            lock (m_syncTftpServer)
            {
                string key = transfer.UserContext.ToString();
                FtpNotification transferData = m_tProgressMap[key];
                transferData.SetState(FtpNotification.eTransferState.Error, error.ToString());
                OutputTransferStatus(transferData);
                // The entry is removed only after reporting, so the final Error state reaches the
                // output.
                m_tProgressMap.Remove(key);
            } //lock
        } //OnServerTransferError


        static void OnServerTransferFinished(ITftpTransfer transfer)
        {
            lock (m_syncTftpServer)
            {
                string key = transfer.UserContext.ToString();
                FtpNotification transferData = m_tProgressMap[key];
                transferData.SetState(FtpNotification.eTransferState.Completed, "");
                OutputTransferStatus(transferData);
                // Removal after the Completed report lets TftpTransferInProgress drop to false
                // once no other transfer remains.
                m_tProgressMap.Remove(key);
            } //lock
        } //OnServerTransferFinished


        static void CancelTransfer(ITftpTransfer transfer, TftpErrorPacket reason)
        {
            // Takes no lock of its own; the request handlers call it while holding
            // m_syncTftpServer.
            string key = transfer.UserContext.ToString();
            FtpNotification transferData = m_tProgressMap[key];
            transferData.SetState(FtpNotification.eTransferState.Cancelled, reason.ErrorMessage);
            // The library sends the reason to the client as an error packet.
            transfer.Cancel(reason);
            OutputTransferStatus(transferData);
            // In the refusal branches StartTransfer was never called, so no progress, error or
            // finish callback will look up this removed key.
            m_tProgressMap.Remove(key);
        } //CancelTransfer

        static void OutputTransferStatus(FtpNotification transferData)
        {
            // Without a subscriber the status goes to the log instead of the event.
            if (TftpTransferUpdate == null)
            {
                string transferInfo = transferData.ClientIP + " [" + transferData.Operation.ToString() + "] " + transferData.TargetPath + ", Status=" + transferData.StatusInfo;
                UClassLibrary.Utils.LogV("TFTP transfer: Client=" + transferInfo);
            }
            else
                TftpTransferUpdate(transferData);
        } //OutputTransferStatus

        /// <summary>
        /// Stop the server.
        /// </summary>
        static public bool StopTftpServer()
        {
            lock (m_syncTftpServer)
            {
                if (m_TftpServer == null)
                    return false;

                // m_tProgressMap is left as is, but TftpTransferInProgress returns false once the
                // server reference is null.
                m_TftpServer.Dispose();
                m_TftpServer = null;
                m_TftpWorkingPath = string.Empty;

                UClassLibrary.Utils.LogN("TFTP server stopped");
            }

            return true;
        } //StopTftpServer





        /// <summary>
        /// Download a file using TFTP.
        /// </summary>
        static void TftpDownloadFile(Uri remoteUri, string localFile)
        {
            TftpClient tftpClient = null;
            // Uri.Port is -1 when the URI names no port and the scheme has no registered default,
            // so the client's own default port is used.
            if (remoteUri.Port <= 0)
                tftpClient = new TftpClient(remoteUri.Host);
            else
                tftpClient = new TftpClient(remoteUri.Host, remoteUri.Port);

            string remoteRelativeFile = Uri.UnescapeDataString(remoteUri.AbsolutePath.Substring(1));

            // The transfer is disposed only after the wait below has been released.
            using (ITftpTransfer transfer = tftpClient.Download(remoteRelativeFile))
            {

                // Set up an event handler to notify when the transfer finishes
                transfer.OnFinished += new TftpEventHandler(OnTransferFinished);
                // Both handlers are static and write the shared result fields read by DownloadFile
                // and UploadFile.
                transfer.OnError += new TftpErrorHandler(OnTransferError);

                // FileMode.Create replaces any existing local file before any data arrives.
                using (FileStream fileStream = new FileStream(localFile, FileMode.Create))
                {
                    transfer.Start(fileStream);

                    // Waits without a timeout until OnTransferFinished or OnTransferError signals;
                    // those callbacks don't take m_syncTransfer, so they can run while the caller
                    // holds it.
                    TransferFinishedEvent.WaitOne(); //wait
                    
                    //sync'ed callback will release event
              
                } //using file


            } //using transfer

        } //TftpDownloadFile



        /// <summary>
        /// Upload a file to remote server.
        /// </summary>
        static void TftpUploadFile(string localFile, Uri remoteUri)
        {
            TftpClient tftpClient = null;
            if (remoteUri.Port <= 0)
                tftpClient = new TftpClient(remoteUri.Host);
            else
                tftpClient = new TftpClient(remoteUri.Host, remoteUri.Port);

            string remoteRelativeFile = Uri.UnescapeDataString(remoteUri.AbsolutePath.Substring(1));

            using (ITftpTransfer transfer = tftpClient.Upload(remoteRelativeFile))
            {

                // Set up an event handler to notify when the transfer finishes
                transfer.OnFinished += new TftpEventHandler(OnTransferFinished);
                transfer.OnError += new TftpErrorHandler(OnTransferError);

                // FileMode.Open throws for a missing file before the transfer starts; nothing here
                // catches it, so it leaves UploadFile as an exception rather than a false result.
                using (FileStream fileStream = new FileStream(localFile, FileMode.Open))
                {
                    transfer.Start(fileStream);

                    TransferFinishedEvent.WaitOne(); //wait

                    //sync'ed callback will release event

                } //using file

            } //using transfer
        } //TftpUploadFile





        static void OnTransferError(ITftpTransfer transfer, TftpTransferError error)
        {
            // The message is written before the signal, so the woken caller sees it when it logs
            // the failure.
            m_errorMsg = "Transfer failed: " + error;
            m_transferOk = false;
            TransferFinishedEvent.Set(); //release
        } //OnTransferError

        /// <summary>
        /// Callback for completed transfer.
        /// </summary>
        static void OnTransferFinished(ITftpTransfer transfer)
        {
            // m_errorMsg keeps the empty value set by the caller's reset.
            m_transferOk = true;
            TransferFinishedEvent.Set(); //release
        } //OnTransferFinished


        #endregion TFTP




        


        /// <summary>
        /// Client transfers share one result slot and one event, so this lock admits a single
        /// transfer at a time.
        /// </summary>
        static private object m_syncTransfer = new Object();
        /// <summary>
        /// Starts unsignalled, and each Set releases exactly one WaitOne before the event resets
        /// itself.
        /// </summary>
        static private AutoResetEvent TransferFinishedEvent = new AutoResetEvent(false);
        
        static private string m_errorMsg = string.Empty;
        static private bool m_transferOk = false;

        /// <summary>
        /// Guards m_FtpServer and m_FtpWorkingPath.
        /// </summary>
        static private Object m_syncFtpServer = new Object();
        static private FTPServer m_FtpServer = null;
        static private string m_FtpWorkingPath = string.Empty;

        /// <summary>
        /// Guards the TFTP server, its working path and m_tProgressMap, and is taken by every TFTP
        /// server callback.
        /// </summary>
        static private Object m_syncTftpServer = new Object();
        static private TftpServer m_TftpServer = null;
        static private string m_TftpWorkingPath = string.Empty;
        /// <summary>
        /// Null until the first StartTftpServer call creates it.
        /// </summary>
        static private Dictionary<string, FtpNotification> m_tProgressMap = null;


    } //class Agent



}
