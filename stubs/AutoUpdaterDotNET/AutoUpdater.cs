// Stand-in for the AutoUpdater.NET library: reads this stand-in's own plain XML update manifest
// over HTTP, then downloads and starts the installer it names (see README).
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace AutoUpdaterDotNET
{
    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);
    public delegate void ApplicationExitEventHandler();

    /// <summary>
    /// What the manifest offers, next to the version that runs.
    /// </summary>
    public class UpdateInfoEventArgs : EventArgs
    {
        /// <summary>
        /// The version that the manifest offers.
        /// </summary>
        public string CurrentVersion { get; internal set; }

        /// <summary>
        /// The version of the program that runs (its entry assembly).
        /// </summary>
        public Version InstalledVersion { get; internal set; }

        /// <summary>
        /// True when the offered version is newer than the installed one.
        /// </summary>
        public bool IsUpdateAvailable { get; internal set; }

        /// <summary>
        /// From the manifest; false when it does not say.
        /// </summary>
        public bool? Mandatory { get; internal set; }

        /// <summary>
        /// The installer's address, absolute (a relative one in the manifest is taken from the
        /// manifest's address).
        /// </summary>
        public string DownloadURL { get; internal set; }
    }

    /// <summary>
    /// The manifest is a small XML document:
    /// &lt;item&gt;&lt;version&gt;1.2.3.4&lt;/version&gt;&lt;url&gt;https://host/setup.exe&lt;/url&gt;&lt;mandatory&gt;true&lt;/mandatory&gt;&lt;/item&gt;
    /// where version and url are required and mandatory (true or false) may be left out.
    /// </summary>
    public static class AutoUpdater
    {
        /// <summary>
        /// Raised once after each Start, with null when the manifest could not be read.
        /// </summary>
        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        // Kept for the program that subscribes to it. It is never raised: DownloadUpdate returns
        // true when the installer was started, and the caller then ends the program itself.
#pragma warning disable 0067
        public static event ApplicationExitEventHandler ApplicationExitEvent;
#pragma warning restore 0067

        /// <summary>
        /// The folder that DownloadUpdate saves the installer in; the temporary folder when empty.
        /// </summary>
        public static string DownloadPath { get; set; }

        /// <summary>
        /// Reads the manifest at the address in the background and raises CheckForUpdateEvent on
        /// the calling thread's synchronization context when it has one (a window's thread),
        /// otherwise on the background thread.
        /// </summary>
        public static void Start(string url)
        {
            SynchronizationContext context = SynchronizationContext.Current;
            Thread thread = new Thread(() => Check(url, context));
            thread.IsBackground = true;
            thread.Name = "AutoUpdater";
            thread.Start();
        }

        /// <summary>
        /// Downloads the installer into DownloadPath and starts it. True when it was started.
        /// </summary>
        public static bool DownloadUpdate(UpdateInfoEventArgs args)
        {
            if (args == null || string.IsNullOrEmpty(args.DownloadURL))
                return false;

            try
            {
                Uri uri = new Uri(args.DownloadURL);
                string folder = string.IsNullOrEmpty(DownloadPath) ? Path.GetTempPath() : DownloadPath;
                Directory.CreateDirectory(folder);
                string name = Path.GetFileName(uri.LocalPath);
                if (string.IsNullOrEmpty(name))
                    name = "update-" + args.CurrentVersion + ".exe";
                string file = Path.Combine(folder, name);

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(uri, file);
                }

                ProcessStartInfo start = new ProcessStartInfo(file);
                start.UseShellExecute = true;
                Process.Start(start);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine("AutoUpdater: download of " + args.DownloadURL + " failed: " + e.Message);
                return false;
            }
        }

        private static void Check(string url, SynchronizationContext context)
        {
            UpdateInfoEventArgs args;
            try
            {
                args = ReadManifest(url);
            }
            catch (Exception e)
            {
                Trace.WriteLine("AutoUpdater: manifest " + url + " could not be read: " + e.Message);
                args = null;
            }

            CheckForUpdateEventHandler handler = CheckForUpdateEvent;
            if (handler == null)
                return;
            if (context != null)
                context.Post(state => handler(args), null);
            else
                handler(args);
        }

        private static UpdateInfoEventArgs ReadManifest(string url)
        {
            string text;
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                text = client.DownloadString(url);
            }

            XmlDocument manifest = new XmlDocument();
            manifest.LoadXml(text);
            XmlElement item = manifest.DocumentElement;
            if (item.Name != "item")
                throw new FormatException("The manifest's root element is not <item>.");

            Version offered = new Version(ReadElement(item, "version", true));
            Uri download = new Uri(new Uri(url), ReadElement(item, "url", true));
            string mandatory = ReadElement(item, "mandatory", false);

            Assembly entry = Assembly.GetEntryAssembly();
            Version installed = (entry != null) ? entry.GetName().Version : new Version(0, 0, 0, 0);

            UpdateInfoEventArgs args = new UpdateInfoEventArgs();
            args.CurrentVersion = offered.ToString();
            args.InstalledVersion = installed;
            args.IsUpdateAvailable = offered > installed;
            args.Mandatory = (mandatory != null) && bool.Parse(mandatory);
            args.DownloadURL = download.AbsoluteUri;
            return args;
        }

        private static string ReadElement(XmlElement item, string name, bool required)
        {
            XmlNode node = item.SelectSingleNode(name);
            if (node == null || node.InnerText.Trim().Length == 0)
            {
                if (required)
                    throw new FormatException("The manifest has no <" + name + ">.");
                return null;
            }
            return node.InnerText.Trim();
        }
    }
}
