// The program's own FTP server: a passive-mode FTP server (RFC 959 subset) that serves Agent's
// FTP working path to the devices and to FtpWebRequest. Nested in Agent, whose
// StartFtpServer/StopFtpServer/RemoveFtpClient drive it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DorroVan.FileTransfer
{
    internal partial class Agent
    {
        /// <summary>Listens on all interfaces and runs one FTPClient per accepted connection.</summary>
        internal class FTPServer
        {
            // Sessions still connected, guarded by m_syncFtpServer. A session removes itself
            // through Agent.RemoveFtpClient when it ends.
            public List<FTPClient> FTPClients = new List<FTPClient>();

            private TcpListener m_listener = null;
            private bool m_stopped = false;

            public bool Start(int port)
            {
                try
                {
                    m_listener = new TcpListener(IPAddress.Any, port);
                    m_listener.Start();
                }
                catch (Exception ex)
                {
                    UClassLibrary.Utils.LogException(ex);
                    m_listener = null;
                    return false;
                }

                new Thread(AcceptLoop) { IsBackground = true }.Start();
                return true;
            } //Start

            public void Stop()
            {
                lock (m_syncFtpServer)
                {
                    // The flag turns away a connection that AcceptLoop took just before the stop.
                    m_stopped = true;
                    if (m_listener != null)
                        m_listener.Stop();

                    foreach (FTPClient client in FTPClients.ToArray())
                        client.Close();
                    FTPClients.Clear();
                }
            } //Stop

            private void AcceptLoop()
            {
                TcpListener listener = m_listener;
                while (true)
                {
                    TcpClient connection;
                    try
                    {
                        connection = listener.AcceptTcpClient();
                    }
                    catch
                    {
                        return; // listener stopped
                    }

                    lock (m_syncFtpServer)
                    {
                        if (m_stopped)
                        {
                            connection.Close();
                            return;
                        }

                        // Added before its thread starts, so the session's removal always finds it.
                        FTPClient client = new FTPClient(connection);
                        FTPClients.Add(client);
                        new Thread(client.Run) { IsBackground = true }.Start();
                    }
                }
            } //AcceptLoop
        } //class FTPServer


        /// <summary>One FTP control connection, served on its own background thread.</summary>
        internal class FTPClient
        {
            // Commands answered before login; every other one gets 530 until PASS succeeds.
            private static readonly string[] m_openCommands = { "USER", "PASS", "QUIT", "SYST", "FEAT", "OPTS", "NOOP" };

            private TcpClient m_control;
            private string m_remote;
            private string m_workingPath;
            private string m_basePath;          // full working path ending with a separator
            private string m_cwd = string.Empty; // current directory, relative to the working path, '/' separated
            private string m_user = null;
            private bool m_loggedIn = false;
            private bool m_closed = false;
            private TcpListener m_passive = null;
            private TcpClient m_data = null;

            public FTPClient(TcpClient control)
            {
                m_control = control;
                // Read while FTPServer holds m_syncFtpServer, so StopFtpServer clearing it later
                // does not affect a running session.
                m_workingPath = m_FtpWorkingPath;
            } //CTOR

            // Closes the control connection and any data connection; the session thread then ends.
            public void Close()
            {
                m_closed = true;
                ClosePassive();
                TcpClient data = m_data;
                if (data != null)
                    data.Close();
                m_control.Close();
            } //Close

            public void Run()
            {
                try
                {
                    m_remote = m_control.Client.RemoteEndPoint.ToString();
                    UClassLibrary.Utils.LogV("FTP session from " + m_remote);
                    m_basePath = Path.GetFullPath(m_workingPath);
                    if (!m_basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        m_basePath += Path.DirectorySeparatorChar;

                    m_control.ReceiveTimeout = 5 * 60 * 1000; // a silent client does not hold its session forever
                    StreamReader reader = new StreamReader(m_control.GetStream(), new UTF8Encoding(false));
                    Reply("220 DorroVan FTP server ready");

                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int space = line.IndexOf(' ');
                        string verb = ((space < 0) ? line : line.Substring(0, space)).ToUpperInvariant();
                        string arg = (space < 0) ? string.Empty : line.Substring(space + 1);
                        UClassLibrary.Utils.LogV("FTP " + m_remote + " > " + ((verb == "PASS") ? "PASS ****" : line));

                        if (!Execute(verb, arg))
                            break;
                    }
                }
                catch (Exception ex)
                {
                    if (!m_closed)
                        UClassLibrary.Utils.LogException(ex);
                }
                finally
                {
                    Close();
                    UClassLibrary.Utils.LogV("FTP session ended: " + m_remote);
                    Agent.RemoveFtpClient(this);
                }
            } //Run

            // Answers one command. Returns false when the session ends (QUIT).
            private bool Execute(string verb, string arg)
            {
                if (!m_loggedIn && Array.IndexOf(m_openCommands, verb) < 0)
                {
                    Reply("530 Please login with USER and PASS");
                    return true;
                }

                string path;
                switch (verb)
                {
                    case "USER":
                        m_user = arg;
                        m_loggedIn = false;
                        Reply("331 Password required");
                        break;
                    case "PASS":
                        m_loggedIn = (m_user == FtpInformation.GetLocalServerUsername(FtpInformation.ProtocolType.ftp))
                            && (arg == FtpInformation.GetLocalServerPassword(FtpInformation.ProtocolType.ftp));
                        UClassLibrary.Utils.LogV("FTP login " + (m_loggedIn ? "accepted" : "refused") + " for " + m_remote);
                        Reply(m_loggedIn ? "230 Logged in" : "530 Login incorrect");
                        break;
                    case "SYST":
                        Reply("215 UNIX Type: L8");
                        break;
                    case "FEAT":
                        Reply("211-Features:\r\n SIZE\r\n PASV\r\n EPSV\r\n211 End");
                        break;
                    case "OPTS":
                        // Commands are always read as UTF-8, so "OPTS UTF8 ON" needs no change.
                        Reply(arg.ToUpperInvariant().StartsWith("UTF8") ? "200 UTF8 mode on" : "501 Option not supported");
                        break;
                    case "NOOP":
                        Reply("200 OK");
                        break;
                    case "QUIT":
                        Reply("221 Goodbye");
                        return false;
                    case "PWD":
                        Reply("257 \"/" + m_cwd + "\" is the current directory");
                        break;
                    case "CWD":
                        path = LocalPath(arg);
                        if (path != null && Directory.Exists(path))
                        {
                            m_cwd = (path + Path.DirectorySeparatorChar).Substring(m_basePath.Length)
                                .TrimEnd(Path.DirectorySeparatorChar).Replace('\\', '/');
                            Reply("250 Directory changed to /" + m_cwd);
                        }
                        else
                            Reply("550 No such directory");
                        break;
                    case "TYPE":
                        // Files are always sent byte for byte; ASCII is accepted for clients that ask.
                        bool known = arg.ToUpperInvariant().StartsWith("I") || arg.ToUpperInvariant().StartsWith("A");
                        Reply(known ? "200 Type set to " + arg : "504 Type not supported");
                        break;
                    case "PASV":
                        // The address is the local end of the control connection, e.g. 127,0,0,1 for loopback.
                        IPEndPoint passive = OpenPassive();
                        Reply("227 Entering Passive Mode (" + passive.Address.ToString().Replace('.', ',') + "," + (passive.Port >> 8) + "," + (passive.Port & 255) + ")");
                        break;
                    case "EPSV":
                        Reply("229 Entering Extended Passive Mode (|||" + OpenPassive().Port + "|)");
                        break;
                    case "SIZE":
                        path = LocalPath(arg);
                        if (path != null && File.Exists(path))
                            Reply("213 " + new FileInfo(path).Length);
                        else
                            Reply("550 File not found");
                        break;
                    case "RETR":
                        path = LocalPath(arg);
                        if (path != null && File.Exists(path))
                            Transfer(path, false);
                        else
                            Reply("550 File not found");
                        break;
                    case "STOR":
                        path = LocalPath(arg);
                        if (path != null)
                            Transfer(path, true);
                        else
                            Reply("550 Permission denied");
                        break;
                    default:
                        Reply("502 Command not implemented");
                        break;
                }
                return true;
            } //Execute

            // Full local path of an FTP path, or null when it resolves outside the working path
            // ("..", rooted paths, drive letters). "/" names the working path itself.
            private string LocalPath(string ftpPath)
            {
                if (string.IsNullOrEmpty(ftpPath))
                    return null;

                try
                {
                    string relative = ftpPath.StartsWith("/") ? ftpPath.TrimStart('/') : Path.Combine(m_cwd, ftpPath);
                    string fullPath = Path.GetFullPath(Path.Combine(m_basePath, relative));
                    // Same whole-folder prefix test as IsInsideTftpWorkingPath; the added separator
                    // lets the working path itself pass.
                    if ((fullPath + Path.DirectorySeparatorChar).StartsWith(m_basePath, StringComparison.OrdinalIgnoreCase))
                        return fullPath;
                }
                catch
                {
                }
                return null; // outside, or invalid characters in the name
            } //LocalPath

            // Listens for one data connection on the local address of the control connection.
            private IPEndPoint OpenPassive()
            {
                ClosePassive();
                m_passive = new TcpListener(((IPEndPoint)m_control.Client.LocalEndPoint).Address, 0);
                m_passive.Start(1);
                return (IPEndPoint)m_passive.LocalEndpoint;
            } //OpenPassive

            private void ClosePassive()
            {
                TcpListener passive = m_passive;
                m_passive = null;
                if (passive != null)
                    passive.Stop();
            } //ClosePassive

            // Sends (RETR) or receives (STOR, overwriting) one file over the passive data connection.
            private void Transfer(string path, bool store)
            {
                if (m_passive == null)
                {
                    Reply("425 Use PASV or EPSV first");
                    return;
                }

                bool opened = false;
                try
                {
                    using (FileStream file = store ? new FileStream(path, FileMode.Create, FileAccess.Write)
                                                   : new FileStream(path, FileMode.Open, FileAccess.Read))
                    {
                        opened = true;
                        Reply("150 Opening binary mode data connection");
                        if (!m_passive.Server.Poll(10 * 1000 * 1000, SelectMode.SelectRead))
                            throw new TimeoutException("FTP data connection not opened by " + m_remote);

                        using (m_data = m_passive.AcceptTcpClient())
                        {
                            ClosePassive();
                            m_data.ReceiveTimeout = 30 * 1000;
                            m_data.SendTimeout = 30 * 1000;
                            if (store)
                                m_data.GetStream().CopyTo(file);
                            else
                                file.CopyTo(m_data.GetStream());
                        }
                    }
                    UClassLibrary.Utils.LogV("FTP " + m_remote + (store ? " stored " : " read ") + path);
                    Reply("226 Transfer complete");
                }
                catch (Exception ex)
                {
                    if (!m_closed)
                        UClassLibrary.Utils.LogException(ex);
                    Reply(opened ? "426 Transfer aborted" : "550 Cannot open file");
                }
                finally
                {
                    m_data = null;
                    ClosePassive();
                }
            } //Transfer

            private void Reply(string text)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text + "\r\n");
                m_control.GetStream().Write(bytes, 0, bytes.Length);
            } //Reply
        } //class FTPClient
    } //class Agent
}
