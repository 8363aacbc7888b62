/*
 * Imports an upgrade file and prepares each of its target products for transfer, keeping one
 * shared singleton that the UI binds to. ImportLocalFup resets state and starts an asynchronous
 * UFReader. OnReadCompleted then runs FupPreprocessing on every loaded FupInfo, which builds
 * FtpInformation entries and uploads files (through SpecialFupTransform for TFTP-client models),
 * and it tests a download for each accepted entry. OnImportFinished deletes the temporary work
 * folder, clears IsRunning and reports the result. The entry list doubles as the lock object for
 * every read and replacement of the imported entries and of the local IP stamped into them.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using UClassLibrary;
using DorroVan.FileTransfer;

namespace DorroVan.Fup
{
    public class FWCheckManager : INotifyPropertyChanged
    {
        #region Members

        /// <summary>
        /// True from the moment an import is accepted until OnImportFinished, which makes
        /// ImportLocalFup ignore overlapping requests.
        /// </summary>
        bool m_isRunning;
        /// <summary>
        /// Gate checked first by ImportLocalFup; only code inside this assembly can change it.
        /// </summary>
        bool m_importAllowed;

        /// <summary>
        /// Scratch folder under App.DataFolder that holds per-model extraction folders, MUP
        /// extraction output and download-test files; OnImportFinished deletes it recursively after
        /// each import.
        /// </summary>
        string m_tempWorkDirectory = string.Empty;
        string m_localNetworkIp = string.Empty;
        string m_LastError = string.Empty;
        string m_selectedFup = string.Empty;

        /// <summary>
        /// Also used as the lock object, so the IP setter, MupReady and FupDetails synchronise on
        /// whichever list instance is current at the time the lock is taken.
        /// </summary>
        List<FtpInformation> m_ftpInfoList = new List<FtpInformation>();

        /// <summary>
        /// Non-null only while the info window is open; OnFupInfoClosing resets it, and error
        /// message boxes are suppressed while it is set.
        /// </summary>
        FupInfoWindow m_FupInfoWindow;

        /// <summary>
        /// Last global progress value reported, so the processing phase in OnReadCompleted starts
        /// where the reading phase left off.
        /// </summary>
        uint m_progress;

        #endregion Members

        #region Constructor

        /// <summary>
        /// Eager singleton: the private constructor runs once, and its Clear call raises
        /// notifications before anyone can subscribe.
        /// </summary>
        static FWCheckManager _instance = new FWCheckManager();

        private FWCheckManager()
        {
            m_tempWorkDirectory = Path.Combine(App.DataFolder, "_tempFup");
            Clear();
        }

        #endregion Constructor

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Progress, from 0 to 100, raised through the application dispatcher by OnImportProgress.
        /// </summary>
        public delegate void ImportProgressEventHandler(uint progress);
        public event ImportProgressEventHandler ImportProgressEvent;

        /// <summary>
        /// Final import outcome, where success equals MupReady and error carries LastError.
        /// </summary>
        public delegate void ImportResultEventHandler(bool success, string error);
        public event ImportResultEventHandler ImportResultEvent;

        /// <summary>
        /// Logs the result, posts ImportResultEvent to the UI dispatcher and, for failures, shows
        /// an error box; all exceptions are swallowed.
        /// </summary>
        private void notifyFupValidatorResult(bool success, string message)
        {
            try
            {
                Utils.LogV(message);

                if (ImportResultEvent != null)
                {
                    App.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, ImportResultEvent, success, message);

                    // The message box only appears when someone listens to ImportResultEvent and
                    // the info window is not open, because the window already shows per-entry
                    // details.
                    if (!success && m_FupInfoWindow == null)
                    {
                        StyledMessageBox message_box = new StyledMessageBox(Application.Current.MainWindow);
                        message_box.ShowFupValidatorError(message);
                    }
                }
            }
            catch { }
        }
        #endregion Events

        #region Properties

        /// <summary>
        /// A static instance of this object
        /// </summary>
        public static FWCheckManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Raised synchronously on the calling thread, unlike the import events, which go through
        /// the dispatcher.
        /// </summary>
        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public bool IsRunning
        {
            get { return m_isRunning; }
            set
            {
                m_isRunning = value;
                NotifyPropertyChanged("IsRunning");
            }
        }

        /// <summary>
        /// Builds one FtpInformation per target product into newInfos and uploads the needed files,
        /// returning false if any entry failed; failed entries stay in newInfos with an error text
        /// in FupDetails. An empty TargetProducts list yields true and no entries.
        /// </summary>
        bool FupPreprocessing(FupInfo fupInfo, List<FtpInformation> newInfos)
        {
            Utils.LogN("Processing the Upgrade file: " + Path.GetFileName(fupInfo.Pathname));

            // A file that failed its own check still produces a single entry that carries only the
            // IP, the path and an error text, so the UI can list it.
            if (fupInfo.Check != eFupCheck.NO_ERROR)
            {
                FtpInformation new_ftp_info = new FtpInformation();
                newInfos.Add(new_ftp_info);

                new_ftp_info.LocalIP = m_localNetworkIp;
                new_ftp_info.LocalPathname = fupInfo.Pathname;
                new_ftp_info.FupDetails = App.Current.Resources["FUPFileNotCorrect"].ToString();

                Utils.LogV("Upgrade file processing FAILED: Error = " + fupInfo.Check.ToString());
                return false;
            }

            bool everything_is_ok = true;
            // Each destination model gets its own entry even though they share the same source
            // file; a failure uses continue, so the other models are still processed.
            foreach (string destination_model in fupInfo.TargetProducts)
            {
                FtpInformation ftp_info = new FtpInformation();
                newInfos.Add(ftp_info);

                ftp_info.LocalIP = m_localNetworkIp;
                ftp_info.LocalPathname = fupInfo.Pathname;
                ftp_info.BuildVersionBase = fupInfo.BaseVersion;
                ftp_info.FileVersion = fupInfo.VersionId;
                ftp_info.FloorVersion = fupInfo.FloorVersion;
                ftp_info.DestinationModel = destination_model;
                ftp_info.ProcessedFilename = string.Empty;
                ftp_info.Protocol = FtpInformation.ProtocolType.ftp;

                // The raw upgrade file is uploaded for every model before any model-specific
                // handling.
                if (!FileTransfer.Agent.UploadOrCopyFile(fupInfo.Pathname, new Uri(ftp_info.UploadUri), false))
                {
                    ftp_info.FupDetails = App.Current.Resources["FUPuploadError"].ToString();
                    everything_is_ok = false;
                    continue;
                }

                // Default size is the raw file length; the 1060.1 branch replaces it with the
                // mup_info length and the TFTP branch resets it to 0.
                ftp_info.FileSize = new FileInfo(fupInfo.Pathname).Length;

                // Requires exactly one file matching mup_info_*.dat beside the upgrade file; zero
                // or several matches fail this entry.
                if (ftp_info.DestinationModel.Equals("1060.1"))
                {
                    // only MUP uses this model
                    if (!ftp_info.IsRegularFUP())
                    {
                        ftp_info.FupDetails = App.Current.Resources["TFUPProcessingError"].ToString();
                        everything_is_ok = false;
                        continue;
                    }

                    // search for MUP info
                    IEnumerable<string> mup_info_list = Directory.EnumerateFiles(Path.GetDirectoryName(fupInfo.Pathname), "mup_info_*.dat");
                    if (mup_info_list.Count() != 1)
                    {
                        ftp_info.FupDetails = App.Current.Resources["MupInfoMissing"].ToString();
                        everything_is_ok = false;
                        continue;
                    }
                    string mup_info = mup_info_list.First();

                    // ProcessedFilename is set before UploadUri is read for this second upload.
                    ftp_info.ProcessedFilename = Path.GetFileName(mup_info);
                    if (!FileTransfer.Agent.UploadOrCopyFile(mup_info, new Uri(ftp_info.UploadUri), false))
                    {
                        ftp_info.FupDetails = App.Current.Resources["FUPuploadError"].ToString();
                        everything_is_ok = false;
                        continue;
                    }

                    ftp_info.FileSize = new FileInfo(mup_info).Length;
                }
                else if (FupInfo.Models_TFTPclient.Any(x => x.Equals(ftp_info.DestinationModel)))
                {
                    // dynamic upgrade

                    if (!ftp_info.IsRegularFUP())
                    {
                        ftp_info.FupDetails = App.Current.Resources["TFUPProcessingError"].ToString();
                        everything_is_ok = false;
                        continue;
                    }

                    // Switching to TFTP happens only after the regular-file check passes; failed
                    // entries keep the ftp protocol.
                    ftp_info.Protocol = FtpInformation.ProtocolType.tftp;

                    // Extracts, renames and uploads the kernel and rootfs parts and a descriptor
                    // file for this model.
                    if (!SpecialFupTransform(ftp_info, fupInfo.VersionDate, ftp_info.DestinationModel))
                    {
                        ftp_info.FupDetails = App.Current.Resources["FUPFileNotCorrect"].ToString();
                        everything_is_ok = false;
                        continue;
                    }
                }
                // Only reached on success, so RawInfo replaces any default details and error texts
                // are never overwritten.
                ftp_info.FupDetails = fupInfo.RawInfo;
            }
            Utils.LogV(everything_is_ok ? "Upgrade file processing: DONE" : "Upgrade file processing: FAILED");
            // Logs and returns the aggregate result; callers skip download tests for the whole
            // file when it is false.
            return everything_is_ok;
        }

        /// <summary>
        /// Maps a model string to the descriptor name used for the TFTP descriptor file and the
        /// component file prefixes; unknown models return "XXX", and only 1060.23 also gets an
        /// alternative name.
        /// </summary>
        String getFirmwareDescriptorCode(string model, out string altFwDesc)
        {
            string ret = "XXX";
            altFwDesc = String.Empty;

            // Models are compared with ordinal Equals, so the match is exact and case-sensitive.
            if (model.Equals("1039.72") || model.Equals("1060.74"))
                ret = "262";
            else if (model.Equals("1039.14") || model.Equals("1060.18")) 
                ret = "257";
            else if (model.Equals("1060.23"))
            {
                ret = "257";
                altFwDesc = "257_norvidor";
            }
            else if (model.Equals("1039.13") || model.Equals("1060.13"))
                ret = "277";

            return ret;
        }

        /// <summary>
        /// Turns one extracted upgrade file into the component files and the descriptor a
        /// TFTP-client device downloads, uploading each as it is produced. It returns false as soon
        /// as a required file is missing or an upload fails, with ProcessedFilename cleared; on
        /// success ProcessedFilename holds the main descriptor name and FileSize is 0.
        /// </summary>
        bool SpecialFupTransform(FtpInformation ftpInfo, string versionDate, string model)
        {
            Utils.LogV("Special processing for device type " + model);

            ftpInfo.ProcessedFilename = string.Empty;
            ftpInfo.FileSize = 0;

            // Each model works in its own subfolder, so several TFTP models from the same upgrade
            // file do not overwrite each other's extracted files.
            String dirModel = Path.Combine(m_tempWorkDirectory, model);
            if (!Directory.Exists(dirModel))
                Directory.CreateDirectory(dirModel);            

            //extrae UF
            Utils.ZipExtract(ftpInfo.LocalPathname, dirModel, "");

            //extrae fichero de producto autenticado
            string ipercAuthenticFile = "";
            // The inner archive is found by the suffix "_v" plus the file version; the
            // password-protected extraction inside it must produce info.dat, cramfs.little and
            // zImage.
            var prodkeyFiles = new List<String>(Directory.EnumerateFiles(dirModel, "*_v" + ftpInfo.FileVersion));
            if (prodkeyFiles.Count == 1)
                ipercAuthenticFile = prodkeyFiles.ElementAt(0);
            Utils.ZipExtract(ipercAuthenticFile, dirModel, "ZIP_PASSWORD_PLACEHOLDER");

            //comprueba existencia de ficheros fuente obligatorios
            String infoFile = Path.Combine(dirModel, "info.dat");
            String cramFsLittle = Path.Combine(dirModel, "cramfs.little");
            String zImage = Path.Combine(dirModel, "zImage");

            if (!File.Exists(infoFile) || !File.Exists(cramFsLittle) || !File.Exists(zImage))
                return false;

            string altFwDesc;
            // Descriptor code, for example "262" for 1039.72, which prefixes both component names
            // and is the descriptor file name.
            String fwDesc = getFirmwareDescriptorCode(model, out altFwDesc);

            //obtiene md5sum de fichero zImage y lo añade a su nombre
            string zImageMd5 = string.Empty;
            long fileSize;
            using (StreamReader sr = new StreamReader(zImage))
            {
                zImageMd5 = Utils.GetMd5String(sr.BaseStream, out fileSize);
            }

            // The component name embeds the byte count that GetMd5String returns through fileSize;
            // for example code 262 and a 1843200-byte kernel give "262_zImage_1843200". Any stale
            // file with that name is deleted first so File.Move cannot fail on an existing target.
            String zImageFw = Path.Combine(dirModel, fwDesc + "_zImage_" + fileSize.ToString());
            if (File.Exists(zImageFw))
                File.Delete(zImageFw);
            File.Move(zImage, zImageFw);

            //sube "XXX_zImage_yyyyyyy"
            ftpInfo.ProcessedFilename = Path.GetFileName(zImageFw);
            // DownloadUri is read while ProcessedFilename holds the renamed kernel name, and this
            // value is written later as the kernel path in the descriptor.
            string zImageUrl = ftpInfo.DownloadUri;
            if (!FileTransfer.Agent.UploadOrCopyFile(zImageFw, new Uri(ftpInfo.UploadUri), false))
            {
                ftpInfo.ProcessedFilename = string.Empty;
                return false;
            }
            // The local component is removed only after a successful upload; on failure it stays
            // until OnImportFinished deletes the work folder.
            File.Delete(zImageFw);

            //obtiene md5sum de fichero cramfs.little y lo añade a su nombre
            string cramFsLittleMd5 = string.Empty;
            using (StreamReader sr = new StreamReader(cramFsLittle))
            {
                cramFsLittleMd5 = Utils.GetMd5String(sr.BaseStream, out fileSize);
            }

            // Same naming scheme as the kernel, using the rootfs byte count just measured.
            String cramFsLittleFw = Path.Combine(dirModel, fwDesc + "_cramfs_" + fileSize.ToString());
            if (File.Exists(cramFsLittleFw))
                File.Delete(cramFsLittleFw);
            File.Move(cramFsLittle, cramFsLittleFw);

            //sube "XXX_cramfs_yyyyyyy"
            ftpInfo.ProcessedFilename = Path.GetFileName(cramFsLittleFw);
            // Captured while ProcessedFilename holds the rootfs name, and used as
            // SubComponent1-Path.
            string cramfsUrl = ftpInfo.DownloadUri;
            if (!FileTransfer.Agent.UploadOrCopyFile(cramFsLittleFw, new Uri(ftpInfo.UploadUri), false))
            {
                ftpInfo.ProcessedFilename = string.Empty;
                return false;
            }
            File.Delete(cramFsLittleFw);

            //obtiene md5sum de fichero info.dat
            string infoDatMd5 = string.Empty;
            using (StreamReader sr = new StreamReader(infoFile))
            {
                infoDatMd5 = Utils.GetMd5String(sr.BaseStream, out fileSize);
            }

            //crea fichero XXX 
            String fwFile = Path.Combine(dirModel, fwDesc);

            // The descriptor is plain ASCII text with LF line endings; the false argument
            // truncates any earlier file of the same name.
            using (StreamWriter sw = new StreamWriter(fwFile, false, Encoding.ASCII))
            {
                sw.NewLine = "\n";  //binary mode
                sw.AutoFlush = false;
                sw.WriteLine("DeviceTypeId " + fwDesc);
                sw.WriteLine("Version " + ftpInfo.FileVersion);
                sw.WriteLine("Date " + versionDate);
                sw.WriteLine("DeviceType multipart-device");
                sw.WriteLine("NumComponents 2");
                sw.WriteLine("SubComponent0 kernel");
                sw.WriteLine("SubComponent0-Version " + ftpInfo.FileVersion);
                sw.WriteLine("SubComponent0-Path " + zImageUrl);
                sw.WriteLine("SubComponent0-MD5 " + zImageMd5);
                sw.WriteLine("SubComponent1 rootfs");
                sw.WriteLine("SubComponent1-Version " + ftpInfo.FileVersion);
                sw.WriteLine("SubComponent1-Path " + cramfsUrl);
                sw.WriteLine("SubComponent1-MD5 " + cramFsLittleMd5);
                sw.WriteLine();
                // The explicit Flush is needed because AutoFlush is off; without it
                // BaseStream.Length would not count buffered text and the parity test would be
                // wrong. For example, 401 bytes get one space to reach 402, and appending the
                // 32-character hash keeps the total even at 434.
                sw.Flush();

                //size must be multiple of 2
                if (sw.BaseStream.Length % 2 == 1)
                    sw.Write(" ");

                sw.Close();
            }

            //añade 32-valores hexa md5sum de "XXX" como último campo en definitivo
            using (StreamReader sr = new StreamReader(fwFile))
            {
                // Hashes the padded descriptor as written so far; the result replaces the earlier
                // info.dat hash in the same variable.
                infoDatMd5 = Utils.GetMd5String(sr.BaseStream);
            }

            // Opened in append mode so the hash becomes the last field after the padded text, with
            // no newline.
            using (StreamWriter sw = new StreamWriter(fwFile, true, Encoding.ASCII))
            {
                sw.NewLine = "\n";  //binary mode
                sw.Write(infoDatMd5);
                sw.Close();
            }

            //sube "XXX" con nombre alternativo, si procede
            if (!String.IsNullOrEmpty(altFwDesc))
            {
                ftpInfo.ProcessedFilename = altFwDesc;
                // For models with an alternative name, the same descriptor is uploaded under that
                // name first, and then under its main name.
                if (!FileTransfer.Agent.UploadOrCopyFile(fwFile, new Uri(ftpInfo.UploadUri), true))
                {
                    ftpInfo.ProcessedFilename = string.Empty;
                    return false;
                }
            }

            //sube "XXX"
            ftpInfo.ProcessedFilename = fwDesc;
            if (!FileTransfer.Agent.UploadOrCopyFile(fwFile, new Uri(ftpInfo.UploadUri), true))
            {
                ftpInfo.ProcessedFilename = string.Empty;
                return false;
            }
            
            // Deleted only after both uploads succeed.
            File.Delete(fwFile);            

            //informa filesize como 0
            ftpInfo.FileSize = 0;

            return true;
        }

        /// <summary>
        /// Local network Ip (FileTransfer.LocalIP)
        /// </summary>
        public string LocalNetworkIp
        {
            get { return m_localNetworkIp; }
            set
            {
                // Skipping an unchanged value avoids taking the lock and rewriting every entry.
                if (m_localNetworkIp != value)
                {
                    // Changing the IP restamps every current entry so that URIs built from LocalIP
                    // follow the new address; no property notification is raised.
                    lock (m_ftpInfoList)
                    {
                        m_localNetworkIp = value;
                        foreach (FtpInformation fup in m_ftpInfoList)
                        {
                            fup.LocalIP = m_localNetworkIp;
                        }
                    }
                }
            }
        }
        #endregion Properties

        #region Public Methods
        /// <summary>
        /// Clear last import
        /// </summary>
        public void Clear()
        {
            // Resets m_progress to 0 and reports it, so a new import starts its bar from zero.
            OnImportProgress("Start", 0);
            SelectedFup = string.Empty;
            LastError = string.Empty;
            // Null goes through the FupDetails setter, which installs a fresh empty list.
            FupDetails = null;

            // clear UP file generated
            App.ClearFtpStore(false);
            // clear TFUP file generated
            App.ClearTftpStore(false);
        }

        /// <summary>
        /// Indica si hay entradas importadas y todas han superado la prueba de descarga
        /// </summary>
        public bool MupReady
        {
            get
            {
                lock (m_ftpInfoList)
                {
                    // True only when at least one entry exists and every entry passed the download
                    // test; a single failed, duplicated or placeholder entry, none of which this
                    // class marks as tested, makes it false.
                    return (!m_ftpInfoList.Any(x => x.Tested == false) && m_ftpInfoList.Count > 0);
                }
            }
        }

        /// <summary>
        /// Last error
        /// </summary>
        public string LastError
        {
            get { return m_LastError; }
            set
            {
                m_LastError = value;
                NotifyPropertyChanged("LastError");
            }
        }

        /// <summary>
        /// Selected .up file
        /// </summary>
        public string SelectedFup
        {
            get { return m_selectedFup; }
            set
            {
                m_selectedFup = value;
                NotifyPropertyChanged("SelectedFup");
            }
        }

        /// <summary>
        /// Details of the imported upgrade files, ordered by destination model
        /// </summary>
        public List<FtpInformation> FupDetails
        {
            get
            {
                lock (m_ftpInfoList)
                {
                    // Returns a new list sorted case-insensitively by model, so callers can
                    // enumerate it without holding the lock; the entries themselves are shared.
                    return m_ftpInfoList.OrderBy(f => f.DestinationModel, StringComparer.InvariantCultureIgnoreCase).ToList();
                }
            }
            set
            {
                lock (m_ftpInfoList)
                {
                    // Each incoming entry gets the current IP before the list is adopted by
                    // reference.
                    if (value != null)
                    {
                        foreach (FtpInformation fup in value)
                        {
                            fup.LocalIP = LocalNetworkIp;
                        }
                        m_ftpInfoList = value;
                    }
                    else
                    {
                        m_ftpInfoList = new List<FtpInformation>();
                    }

                    // Raised while the lock is still held, so handlers that read FupDetails
                    // re-enter the same lock on the same thread.
                    NotifyPropertyChanged("FupDetails");
                }
            }
        }

        public bool ImportAllowed
        {
            get { return m_importAllowed; }
            internal set
            {
                m_importAllowed = value;
                NotifyPropertyChanged("ImportAllowed");
            }
        }

        /// <summary>
        /// Show upload/file info window
        /// </summary>
        /// <param name="owner"></param>
        public void ShowFupInfo(Window owner)
        {
            try
            {
                // The window is created lazily and reused while open; after it closes the field is
                // null and the next call builds a new one.
                if (m_FupInfoWindow == null)
                {
                    m_FupInfoWindow = new FupInfoWindow();
                    m_FupInfoWindow.Owner = owner;
                    m_FupInfoWindow.Closing += OnFupInfoClosing;
                }
                m_FupInfoWindow.Show();
            }
            catch { }
        }

        /// <summary>
        /// Hide FupInfo Window
        /// </summary>
        public void CloseFupInfo()
        {
            try
            {
                if (m_FupInfoWindow != null)
                {
                    m_FupInfoWindow.Close();
                }
            }
            catch { }
        }

        private void OnFupInfoClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The owner is activated before hiding, and dropping the reference lets the error
            // message box appear again.
            m_FupInfoWindow.Owner.Activate();
            m_FupInfoWindow.Hide();
            m_FupInfoWindow = null;
        }

        /// <summary>
        /// Import a upgrade file
        /// </summary>
        /// <param name="fupPathname">MUP/MIP upgrade file</param>
        public void ImportLocalFup(string fupPathname)
        {
            // Silently ignores the request when imports are disabled or one is already running.
            if (!ImportAllowed) return;
            if (IsRunning) return;

            // IsRunning is set before Clear so a second call arriving during the reset is
            // rejected.
            IsRunning = true;
            Clear();

            UFReader reader = new UFReader(Path.Combine(m_tempWorkDirectory, "mup_extraction"));
            PhaseProgressNotifier progress = null;

            // The extension test ignores case. A .mup file gets 0 to 70 of the bar for reading,
            // because it also needs extraction, while other files get 0 to 50; processing later
            // fills the rest up to 100.
            if (Path.GetExtension(fupPathname).ToLower() == ".mup")
            {
                // for MUP file (NC only) then we lost a bit of time in extracting MIP file from MUP
                progress = new PhaseProgressNotifier("Reading Upgrade File", 0, 70);
            }
            else
            {
                // no extraction (NC only) => we can inform that Fup processing is later
                progress = new PhaseProgressNotifier("Reading Upgrade File", 0, 50);
            }
            // The reader's progress reaches OnImportProgress, which records it in m_progress for
            // the next phase.
            progress.GlobalProgress += OnImportProgress;

            // start MUP phase
            reader.ReadAsync(fupPathname, progress, OnReadCompleted);
        }

        private void OnImportProgress(string phaseId, uint globalProgress)
        {
            try
            {
                m_progress = globalProgress;
                if (ImportProgressEvent != null)
                {
                    App.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, ImportProgressEvent, m_progress);
                }
            }
            catch { }
        }

        private void OnReadCompleted(object sender, eUFResult result)
        {
            try
            {
                // Early returns still pass through finally, so OnImportFinished always runs and
                // IsRunning is always cleared.
                if (result != eUFResult.NO_ERROR)
                {
                    LastError = "Cannot open selected upgrade file";
                    return;
                }

                List<FupInfo> fups = ((UFReader)sender).LoadedFup;
                if (fups.Count == 0)
                {
                    LastError = "Not any valid Upgrade File was found";
                    return;
                }

                // The second phase covers the range from the progress reached so far up to 100.
                PhaseProgressNotifier progress = new PhaseProgressNotifier("Fup Processing", m_progress, 100);
                progress.GlobalProgress += OnImportProgress;

                // Each loaded file gets an equal share, and each of its entries an equal part of
                // that share; for example, 4 files give 25, and 2 entries give 12.5 each, added as
                // 12 for a duplicate or as 6 plus 6 when tested, since the ulong casts truncate.
                double progressPerMIP = (100.0 / fups.Count);
                List<FtpInformation> importedInfos = new List<FtpInformation>();
                foreach (FupInfo fup in fups)
                {
                    List<FtpInformation> newInfos = new List<FtpInformation>();
                    if (FupPreprocessing(fup, newInfos))
                    {
                        foreach (FtpInformation ftpInfo in newInfos)
                        {
                            double FTPprogressWeight = progressPerMIP / newInfos.Count;

                            // check duplicated destination model
                            if (importedInfos.Any(x => { return x.DestinationModel.Equals(ftpInfo.DestinationModel) && x.FloorVersion.Equals(ftpInfo.FloorVersion);}))
                            {
                                // Duplicates are keyed on model plus floor version and compared
                                // only with entries from earlier files, not with siblings from the
                                // same file; a duplicate is kept with an error text and is never
                                // download-tested.
                                ftpInfo.FupDetails = App.Current.Resources["FUPDuplicatedDevice"].ToString();
                                Utils.LogV("Upgrade file processing: DUPLICATED FUP");
                                progress.PhaseProgress += (ulong)FTPprogressWeight;
                                continue;
                            }
                            progress.PhaseProgress += (ulong)(FTPprogressWeight * 0.5);

                            // check download
                            string fupFile = Path.Combine(m_tempWorkDirectory, Path.GetFileName(ftpInfo.UpdateFilename));
                            // The test downloads the entry back into the work folder under its
                            // update file name, and it counts as passed only if the call succeeds
                            // and the file exists afterwards.
                            Uri downloadUri = new Uri(ftpInfo.DownloadUri);

                            Utils.LogV("Download test: " + ftpInfo.DownloadUri);

                            if (FileTransfer.Agent.DownloadFile(downloadUri, fupFile) && File.Exists(fupFile))
                            {
                                ftpInfo.Tested = true;
                                Utils.LogV("Download test: SUCCESS");
                            }
                            else
                            {
                                ftpInfo.FupDetails = "Download test failed";
                                ftpInfo.Tested = false;
                                Utils.LogV("Download test: FAILED");
                            }
                            progress.PhaseProgress += (ulong)(FTPprogressWeight * 0.5);
                        }
                    }
                    else
                    {
                        // When preprocessing fails, no entry from that file is download-tested,
                        // including entries whose uploads succeeded.
                        progress.PhaseProgress += (ulong)progressPerMIP;
                    }
                    // Every entry is kept, failed ones included, so the detail list shows why an
                    // import is not ready.
                    importedInfos.AddRange(newInfos);
                }
                // Entries are published only once, after all files are processed, which replaces
                // the list Clear installed.
                FupDetails = importedInfos;
                SelectedFup = ((UFReader)sender).InputFile;
                // The final status text depends on MupReady, which reads the list just assigned.
                LastError = (MupReady) ? "Upgrade file imported successfully" : "Imported Upgrade file contains errors";
            }
            catch (Exception ex)
            {
                // Any exception becomes the status text, and finally still reports the result.
                LastError = ex.Message;
            }
            finally
            {
                OnImportFinished();
            }
        }

        private void OnImportFinished()
        {
            try
            {
                // Deletion errors are ignored so that a locked file cannot keep IsRunning true.
                if (Directory.Exists(m_tempWorkDirectory))
                {
                    Directory.Delete(m_tempWorkDirectory, true);
                }
            }
            catch { }

            // The running flag is cleared before progress reaches 100 and before the result is
            // sent.
            IsRunning = false;
            OnImportProgress("End Import", 100);
            
            // open modal window
            Thread.Sleep(100);
            // The result is computed again from the published entries, so it matches the final
            // status text.
            notifyFupValidatorResult(MupReady, LastError);
        }

        #endregion Public Methods
    }
}
