// Stand-in for the UClassLibrary library: the file logger behind Utils.Logger (see README).
using System;
using System.IO;
using System.Linq;

namespace UClassLibrary
{
    /// <summary>
    /// Writes timestamped lines to a dated log file in one folder, rolls over to a new file past
    /// MaxLogfileSize MB and keeps the PreservedRecentFiles newest files. Before Start it writes
    /// nowhere.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Levels from the most to the least important. A line is written when its level is at
        /// or below the current Verbosity; smallVerbose and fullVerbose name the two settings.
        /// </summary>
        public enum eVerbosity
        {
            RELEVANT = 0,
            NORMAL = 1,
            DEBUG = 2,
            TEST = 3,
            smallVerbose = DEBUG,
            fullVerbose = TEST
        }

        private const string FilePrefix = "Log_";
        private const string FileExtension = ".log";

        private readonly object m_lock = new object();
        private StreamWriter m_writer;
        private string m_folder;
        private eVerbosity m_verbosity = eVerbosity.smallVerbose;

        public Log()
        {
            PreservedRecentFiles = 10;
            MaxLogfileSize = 10;
        }

        /// <summary>
        /// How many log files are kept, the current one included.
        /// </summary>
        public int PreservedRecentFiles { get; set; }

        /// <summary>
        /// Size in MB past which a new file is started.
        /// </summary>
        public int MaxLogfileSize { get; set; }

        public eVerbosity Verbosity
        {
            get { lock (m_lock) { return m_verbosity; } }
            set { lock (m_lock) { m_verbosity = value; } }
        }

        public void Start(string folder)
        {
            lock (m_lock)
            {
                CloseWriter();
                Directory.CreateDirectory(folder);
                m_folder = folder;
                OpenNewFile();
            }
        }

        public void Stop()
        {
            lock (m_lock)
            {
                CloseWriter();
                m_folder = null;
            }
        }

        public void Append(string text, eVerbosity verbosity)
        {
            try
            {
                lock (m_lock)
                {
                    if (m_writer == null || verbosity > m_verbosity)
                        return;

                    m_writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + verbosity + "] " + text);
                    m_writer.Flush();

                    if (MaxLogfileSize > 0 && m_writer.BaseStream.Length >= (long)MaxLogfileSize * 1024 * 1024)
                    {
                        CloseWriter();
                        OpenNewFile();
                    }
                }
            }
            catch
            {
                // Logging never breaks the caller.
            }
        }

        private void OpenNewFile()
        {
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string path = Path.Combine(m_folder, FilePrefix + stamp + FileExtension);
            for (int i = 1; File.Exists(path); i++)
            {
                path = Path.Combine(m_folder, FilePrefix + stamp + "_" + i + FileExtension);
            }

            m_writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read));
            PruneOldFiles(path);
        }

        private void PruneOldFiles(string current)
        {
            // The names hold the start time, so their order is the age order.
            var old = new DirectoryInfo(m_folder).GetFiles(FilePrefix + "*" + FileExtension)
                .Where(f => f.FullName != Path.GetFullPath(current))
                .OrderByDescending(f => f.Name, StringComparer.Ordinal)
                .Skip(Math.Max(0, PreservedRecentFiles - 1));
            foreach (FileInfo file in old)
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                }
            }
        }

        private void CloseWriter()
        {
            if (m_writer != null)
            {
                try
                {
                    m_writer.Dispose();
                }
                catch
                {
                }
                m_writer = null;
            }
        }
    }
}
