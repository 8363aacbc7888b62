/*
 * Saves and loads a project as one compressed archive with two entries: a device maps file written
 * and read by UPTK_Extension_Wrapper, and an XML info file whose INFO root holds a PLANT element
 * carrying the ProjectData settings as attributes, plus one DEVICE element per device. SaveProject
 * writes both files beside the project file, zips them into it and deletes them. LoadProject
 * extracts the archive into a temporary folder, builds a separate ProjectData from PLANT, reloads
 * the maps and then copies the result into Data. DEVICE options read during a load wait per MAC in
 * m_savedDeviceOptions until GetSavedDeviceOptions hands them to a matching device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using UClassLibrary;


namespace DorroVan.Projects
{
    public class ProjectsManager : INotifyPropertyChanged
    {
        /// <summary>
        /// These are the XML element and attribute names of the info file. Saved projects are read
        /// back by these exact strings, so renaming one stops that value from loading out of
        /// existing files.
        /// </summary>
        private const string XNODE_INFO = "INFO";
        private const string XNODE_PLANT = "PLANT";
        private const string XNODE_DEVICE = "DEVICE";
        private const string XATTRIB_MAC = "Mac";
        private const string XATTRIB_CHECKED = "Checked";
        private const string XATTRIB_NAME = "Name";
        private const string XATTRIB_LOCALIP = "Nic";
        private const string XATTRIB_LOCALNET = "LocalMAC";
        private const string XATTRIB_PROVISMODE = "ProvisioningMode";
        private const string XATTRIB_PROVISSRV = "ProvisioningServer";
        private const string XATTRIB_EXP1 = "Exp1";
        private const string XATTRIB_EXP2 = "Exp2";
        private const string XATTRIB_EXP3 = "Exp3";
        private const string XATTRIB_EXP4 = "Exp4";
        private const string XATTRIB_UPTKLOG = "UptkLog";
        private const string XATTRIB_DEV_POLLING_DELAY = "DevPollingDelay";
        private const string XATTRIB_ORDERING_COL = "OrderingColumn";
        private const string XATTRIB_ORDERING_DIR = "OrderingDirection";
        private const string XATTRIB_LOCALUPGRADEFILE = "LocalUpgradeFile";
        private const string XATTRIB_CREATIONDATE = "CreationDate";
        private const string XATTRIB_LASTMODIFIEDDATE = "LastModifiedDate";
        private const string XATTRIB_LOGVERBOSITY = "LogVerbosity";
        
        /// <summary>
        /// Entry names of the two files inside the project archive, also used as temporary file
        /// names during save and load.
        /// </summary>
        private const string FILENAME_MAPS = "M";
        private const string FILENAME_INFO = "I";

        private ProjectData m_Data = new ProjectData();
        /// <summary>
        /// DEVICE attributes read during a load, keyed by MAC in lower case with surrounding blanks
        /// trimmed, with the Mac attribute itself removed; each entry is used up once by
        /// GetSavedDeviceOptions.
        /// </summary>
        private Dictionary<string, XmlAttributeCollection> m_savedDeviceOptions = new Dictionary<string, XmlAttributeCollection>();

        public ProjectsManager()
        {
        }

        
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        /// <summary>
        /// Replaces the object outright and raises Data; NewProject and LoadProject instead change
        /// the existing instance in place.
        /// </summary>
        public ProjectData Data 
        { 
            get { return m_Data; }
            set
            {
                m_Data = value;
                NotifyPropertyChanged("Data");
            }
        }
        /// <summary>
        /// Applies the options stored for this device by the last load. The MAC is normalised the
        /// same way as the stored keys, so AA:BB and aa:bb with surrounding spaces match. Only the
        /// Checked attribute is applied, and a value BooleanConverter cannot read is skipped. The
        /// entry is removed afterwards, so a second call for the same MAC changes nothing.
        /// </summary>
        public void GetSavedDeviceOptions(DeviceDescriptor device)
        {
            if(String.IsNullOrWhiteSpace(device.MacAddr))
            {
                return;
            }
            string mac = device.MacAddr.ToLower().Trim();
            if(!m_savedDeviceOptions.ContainsKey(mac))
            {
                return;
            }
            foreach (XmlAttribute attrib in m_savedDeviceOptions[mac])
            {
                try
                {
                    if (attrib.Name == XATTRIB_CHECKED)
                    {
                        String s = attrib.InnerText.Trim();
                        BooleanConverter converter = new BooleanConverter();
                        device.Checked = (bool)converter.ConvertFrom(s);
                    }
                }
                catch
                {
                }
            }
            m_savedDeviceOptions.Remove(mac);
             
        }
        /// <summary>
        /// Stores one DEVICE element's attributes under its MAC. The Mac attribute is removed from
        /// the node's collection first so only the options remain. An element with a missing or
        /// blank MAC is ignored, and a later element with the same MAC replaces an earlier one.
        /// </summary>
        private void SetSavedDeviceOptions(XmlNode node)
        {
            try
            {
                XmlAttribute nmac = node.Attributes[XATTRIB_MAC];
                if (nmac == null)
                {
                    return;
                }
                string sMac = nmac.InnerText.ToLower().Trim();
                if (String.IsNullOrWhiteSpace(sMac))
                {
                    return;
                }
                node.Attributes.Remove(nmac);

                m_savedDeviceOptions[sMac] = node.Attributes;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts a project at fileName: it resets Data, forgets stored device options and at once
        /// writes the archive without DEVICE elements, so the file exists on disk. It returns
        /// SaveProject's result, or false if anything throws.
        /// </summary>
        public bool NewProject(String fileName)
        {
            bool bRes = false;
            try
            {
                Data.Init(fileName);
                m_savedDeviceOptions.Clear();
                bRes = SaveProject(null);
            }
            catch
            { 
            }
            return bRes;
        }

        /// <summary>
        /// Returns true only when both archive entries exist, the info root is INFO, a valid local
        /// IP comes out of PLANT and the maps file loads with a non-negative result; an exception
        /// inside the try also yields false.
        /// </summary>
        public bool LoadProject(String fileName)
        {
            bool bRes = false;
            // Data is reset to an empty project for fileName before anything is read, and it is
            // left in that state whenever the load fails.
            Data.Init(fileName);
            
            // Collects loaded values. Any attribute that is missing or unreadable keeps the
            // constructor default, not Init's: first tab expanded, the others collapsed, delay
            // 200.
            ProjectData pd = new ProjectData();
            pd.File = fileName;

            // A fixed folder under App.DataFolder, created when absent and deleted with all its
            // contents in the finally block, even after the early return.
            String tmpDir = Path.Combine(App.DataFolder, "TmpProjectData");
            try
            {
                if (!Directory.Exists(tmpDir))
                {
                    Directory.CreateDirectory(tmpDir);
                }

                Utils.ZipExtract(fileName, tmpDir, "");
                String mapsPathname = Path.Combine(tmpDir, FILENAME_MAPS);
                String infoPathname = Path.Combine(tmpDir, FILENAME_INFO);
                
                // Both entries must be present; otherwise nothing more happens and the result
                // stays false.
                if (File.Exists(mapsPathname) && File.Exists(infoPathname))
                {
                    // Init has just cleared LocalNetworkIP, so LocalNetworkMAC passes an empty
                    // string here.
                    UPTK_Extension.UPTK_Extension_Wrapper.EraseDevicesMaps(Data.LocalNetworkMAC);

                    XmlDocument doc = new XmlDocument();
                    doc.Load(infoPathname);
                    if (doc.DocumentElement.Name != XNODE_INFO)
                    {
                        return false;
                    }
                    // Stored options are cleared only after the root check, so a file with another
                    // root leaves the previous ones in place.
                    m_savedDeviceOptions.Clear();

                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        if (node.Name == XNODE_PLANT)
                        {
                            XmlAttribute xatt = null;
                            string sLocalMac = String.Empty;
                            try
                            {
                                // The saved MAC of the local interface takes precedence over the
                                // saved IP, so the interface is found by its hardware address even
                                // if its IP has changed.
                                xatt = node.Attributes[XATTRIB_LOCALNET];
                                if (xatt != null)
                                { 
                                    sLocalMac = xatt.InnerText.ToUpper().Trim();
                                }
                            }
                            catch
                            {
                            }
                            // The Nic attribute's IP is used only when LocalMAC is absent or
                            // blank. When LocalMAC is set but no active interface has that MAC,
                            // pd.LocalNetworkIP stays empty.
                            if (String.IsNullOrWhiteSpace(sLocalMac))
                            {
                                try
                                {
                                    xatt = node.Attributes[XATTRIB_LOCALIP];
                                    if (xatt != null)
                                    {
                                        pd.LocalNetworkIP = xatt.InnerText.Trim();
                                    }
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                foreach (Utils.NetworkInterfaceData nic in Utils.GetActiveNetworkInterfaces())
                                {
                                    // The upper-cased saved MAC must equal this formatted text
                                    // exactly, and the first matching interface wins.
                                    string mac = nic.MacAddress.ToString(":");
                                    if (sLocalMac.Equals(mac))
                                    {
                                        pd.LocalNetworkIP = nic.IpAddress.ToString();
                                        break;
                                    }
                                }
                            }
                            try
                            {
                                String s = String.Empty;
                                xatt = node.Attributes[XATTRIB_PROVISMODE];
                                if (xatt != null)
                                {
                                    s = xatt.InnerText.ToUpper().Trim();
                                }
                                // Any text other than IPERVOICE, ignoring case, and a missing
                                // attribute both mean provisioning is off; SaveProject writes
                                // IPERVOICE or MCAST.
                                pd.IpervoiceProvisioning = (s == "IPERVOICE");
                            }
                            catch
                            {
                            }
                            try
                            {
                                xatt = node.Attributes[XATTRIB_PROVISSRV];
                                if (xatt != null)
                                {
                                    pd.ProvisioningServer = xatt.InnerText.Trim();
                                }
                            }
                            catch
                            {
                            }
                            // Each attribute has its own try block, so one unreadable value leaves
                            // only that property at pd's default and reading carries on.
                            // BooleanConverter accepts the True and False text that bool.ToString
                            // writes on save.
                            try
                            {
                                xatt = node.Attributes[XATTRIB_EXP1];
                                if (xatt != null)
                                {
                                    BooleanConverter converter = new BooleanConverter();
                                    String s = xatt.InnerText.Trim();
                                    pd.ExpandedTab1 = (bool)converter.ConvertFrom(s);
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                xatt = node.Attributes[XATTRIB_EXP2];
                                if (xatt != null)
                                {
                                    BooleanConverter converter = new BooleanConverter();
                                    String s = xatt.InnerText.Trim();
                                    pd.ExpandedTab2 = (bool)converter.ConvertFrom(s);
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                xatt = node.Attributes[XATTRIB_EXP3];
                                if (xatt != null)
                                {
                                    BooleanConverter converter = new BooleanConverter();
                                    String s = xatt.InnerText.Trim();
                                    pd.ExpandedTab3 = (bool)converter.ConvertFrom(s);
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                xatt = node.Attributes[XATTRIB_EXP4];
                                if (xatt != null)
                                {
                                    BooleanConverter converter = new BooleanConverter();
                                    String s = xatt.InnerText.Trim();
                                    pd.ExpandedTab4 = (bool)converter.ConvertFrom(s);
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                xatt = node.Attributes[XATTRIB_UPTKLOG];
                                if (xatt != null)
                                {
                                    BooleanConverter converter = new BooleanConverter();
                                    String s = xatt.InnerText.Trim();
                                    pd.UptkLogEnable = (bool)converter.ConvertFrom(s);
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                xatt = node.Attributes[XATTRIB_DEV_POLLING_DELAY];
                                if (xatt != null)
                                {
                                    Int32Converter converter = new Int32Converter();
                                    String s = xatt.InnerText.Trim();
                                    // Int32Converter parses the text and the DevicePollingDelay
                                    // setter clamps it, so a saved 50 loads as 200 and 9000 as
                                    // 5000.
                                    pd.DevicePollingDelay = (int)converter.ConvertFrom(s);
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                xatt = node.Attributes[XATTRIB_ORDERING_COL];
                                if (xatt != null)
                                {
                                    pd.OrderingColumn = xatt.InnerText.Trim();
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                xatt = node.Attributes[XATTRIB_ORDERING_DIR];
                                if (xatt != null)
                                {
                                    // Only the exact text Descending selects descending order;
                                    // anything else, including descending in lower case, gives
                                    // ascending.
                                    pd.OrderingDirection = xatt.InnerText.Trim().Equals(ListSortDirection.Descending.ToString()) ?
                                        ListSortDirection.Descending : ListSortDirection.Ascending;
                                    
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                xatt = node.Attributes[XATTRIB_LOCALUPGRADEFILE];
                                if (xatt != null)
                                {
                                    pd.FupPathname = xatt.InnerText.Trim();
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                // Sets the shared logger's verbosity as a side effect of reading:
                                // small by default, full only when the attribute is exactly 1.
                                // This happens before the load is known to succeed.
                                Utils.Logger.Verbosity = Log.eVerbosity.smallVerbose;
                                xatt = node.Attributes[XATTRIB_LOGVERBOSITY];
                                if (xatt != null)
                                {
                                    if (node.Attributes[XATTRIB_LOGVERBOSITY].InnerText.Trim() == "1")
                                    {
                                        Utils.Logger.Verbosity = Log.eVerbosity.fullVerbose;
                                    }
                                }
                            }
                            catch
                            {
                            }
                            try
                            {
                                // A missing or unreadable attribute keeps the current time. The
                                // date is written with DateTime.ToString and parsed with TryParse,
                                // both in the current culture.
                                pd.CreationDate = DateTime.Now;
                                xatt = node.Attributes[XATTRIB_CREATIONDATE];
                                if (xatt != null)
                                {
                                    DateTime time = pd.CreationDate;
                                    if (DateTime.TryParse(xatt.InnerText.Trim(), out time))
                                        pd.CreationDate = time;
                                }
                            }
                            catch
                            {
                            }
                        }
                        // DEVICE elements may come before or after PLANT; each is stored by MAC
                        // for GetSavedDeviceOptions.
                        if (node.Name == XNODE_DEVICE)
                        {
                            SetSavedDeviceOptions(node);
                        }
                    }
                    // Without a valid local IP the project is rejected, and Data keeps the state
                    // set by Init.
                    if (Utils.IsValidIP(pd.LocalNetworkIP))
                    {
                        // Clears the maps for the interface of the loaded IP before the maps file
                        // is loaded.
                        UPTK_Extension.UPTK_Extension_Wrapper.EraseDevicesMaps(pd.LocalNetworkMAC);
                        // A negative result from LoadMapsFromFile counts as failure.
                        if (UPTK_Extension.UPTK_Extension_Wrapper.LoadMapsFromFile(
                            mapsPathname, 
                            String.Empty) >= 0)
                        {
                            // Update raises events only for values that differ and marks Dirty, so
                            // Dirty is reset afterwards to show the loaded project as saved.
                            Data.Update(pd);
                            Data.Dirty = false;
                            bRes = true;
                        }
                    }
                }
                
            }
            catch
            {
            }
            finally
            {
                if (Directory.Exists(tmpDir))
                {
                    Directory.Delete(tmpDir, true);
                }
            }
            return bRes;
        }
        /// <summary>
        /// Writes the maps and info files into the folder of Data.File under the names M and I,
        /// then zips them into Data.File. devices may be null, in which case no DEVICE elements are
        /// written; devices with a blank MAC are skipped. Returns true only when the maps save is
        /// non-negative, Data is initialized and every later step completes.
        /// </summary>
        public bool SaveProject(List<DeviceDescriptor> devices)
        {
            bool bRes = false;

            String mapsPathname = Path.Combine(Path.GetDirectoryName(Data.File), FILENAME_MAPS);
            String infoPathname = Path.Combine(Path.GetDirectoryName(Data.File), FILENAME_INFO);

            try
            {
                // Runs before the IsInitialized check, so the maps file is written even when no
                // project is set; the finally block removes it.
                Int32 cRes = UPTK_Extension.UPTK_Extension_Wrapper.SaveMapsToFile(mapsPathname);

                if (Data.IsInitialized && (cRes >= 0))
                {
                    // Updating the modification time marks Dirty; it is cleared again only after
                    // the archive is written.
                    Data.LastModifyDate = DateTime.Now;

                    XmlDocument doc = new XmlDocument();
                    doc.AppendChild(doc.CreateXmlDeclaration("1.0","UTF-8", null));

                    XmlNode root = doc.CreateElement(XNODE_INFO);
                    doc.AppendChild(root);

                    XmlNode info = doc.CreateElement(XNODE_PLANT);
                    XmlAttribute info_Name = doc.CreateAttribute(XATTRIB_NAME);
                    info_Name.Value = Data.Name;
                    info.Attributes.Append(info_Name);
                    XmlAttribute info_Ip = doc.CreateAttribute(XATTRIB_LOCALIP);
                    info_Ip.Value = Data.LocalNetworkIP;
                    info.Attributes.Append(info_Ip);
                    IPAddress laddr = null;
                    // LocalMAC is written only when the IP text parses, so a blank IP produces
                    // just an empty Nic. On load, LocalMAC is then absent and Nic is used.
                    if(IPAddress.TryParse(Data.LocalNetworkIP, out laddr))
                    {
                        XmlAttribute localNet = doc.CreateAttribute(XATTRIB_LOCALNET);
                        System.Net.NetworkInformation.PhysicalAddress mac = Utils.GetMacAddress(laddr);
                        localNet.Value = mac.ToString(":");
                        info.Attributes.Append(localNet);
                    }
                    XmlAttribute info_IpProvMode = doc.CreateAttribute(XATTRIB_PROVISMODE);
                    info_IpProvMode.Value = Data.IpervoiceProvisioning? "IPERVOICE" : "MCAST";
                    info.Attributes.Append(info_IpProvMode);
                    XmlAttribute info_IpProvSrv = doc.CreateAttribute(XATTRIB_PROVISSRV);
                    info_IpProvSrv.Value = Data.ProvisioningServer;
                    info.Attributes.Append(info_IpProvSrv);
                    XmlAttribute info_Exp1 = doc.CreateAttribute(XATTRIB_EXP1);
                    info_Exp1.Value = Data.ExpandedTab1.ToString();
                    info.Attributes.Append(info_Exp1);
                    XmlAttribute info_Exp2 = doc.CreateAttribute(XATTRIB_EXP2);
                    info_Exp2.Value = Data.ExpandedTab2.ToString();
                    info.Attributes.Append(info_Exp2);
                    XmlAttribute info_Exp3 = doc.CreateAttribute(XATTRIB_EXP3);
                    info_Exp3.Value = Data.ExpandedTab3.ToString();
                    info.Attributes.Append(info_Exp3);
                    XmlAttribute info_Exp4 = doc.CreateAttribute(XATTRIB_EXP4);
                    info_Exp4.Value = Data.ExpandedTab4.ToString();
                    info.Attributes.Append(info_Exp4);

                    XmlAttribute info_UptkLog = doc.CreateAttribute(XATTRIB_UPTKLOG);
                    info_UptkLog.Value = Data.UptkLogEnable.ToString();
                    info.Attributes.Append(info_UptkLog);

                    XmlAttribute info_DevPollingDelay = doc.CreateAttribute(XATTRIB_DEV_POLLING_DELAY);
                    info_DevPollingDelay.Value = Data.DevicePollingDelay.ToString();
                    info.Attributes.Append(info_DevPollingDelay);

                    XmlAttribute info_OrderingCol = doc.CreateAttribute(XATTRIB_ORDERING_COL);
                    info_OrderingCol.Value = Data.OrderingColumn;
                    info.Attributes.Append(info_OrderingCol);

                    XmlAttribute info_OrderingDir = doc.CreateAttribute(XATTRIB_ORDERING_DIR);
                    info_OrderingDir.Value = Data.OrderingDirection.ToString();
                    info.Attributes.Append(info_OrderingDir);

                    XmlAttribute info_UpFile = doc.CreateAttribute(XATTRIB_LOCALUPGRADEFILE);
                    info_UpFile.Value = Data.FupPathname;
                    info.Attributes.Append(info_UpFile);

                    XmlAttribute info_LogVerbosity = doc.CreateAttribute(XATTRIB_LOGVERBOSITY);
                    // Stores the logger's current global verbosity rather than a ProjectData
                    // value; LoadProject turns a 1 back into full verbosity.
                    if (Utils.Logger.Verbosity == Log.eVerbosity.fullVerbose)
                    {
                        info_LogVerbosity.Value = "1";
                    }
                    else
                    {
                        info_LogVerbosity.Value = "0";
                    }
                    info.Attributes.Append(info_LogVerbosity);

                    XmlAttribute info_CreationDate = doc.CreateAttribute(XATTRIB_CREATIONDATE);
                    info_CreationDate.Value = Data.CreationDate.ToString();
                    info.Attributes.Append(info_CreationDate);
                    XmlAttribute info_LastModifiedDate = doc.CreateAttribute(XATTRIB_LASTMODIFIEDDATE);
                    info_LastModifiedDate.Value = Data.LastModifyDate.ToString();
                    info.Attributes.Append(info_LastModifiedDate);

                    root.AppendChild(info);

                    if (devices != null)
                    {
                        foreach (DeviceDescriptor device in devices)
                        {
                            string mac = device.MacAddr;
                            bool bChecked = device.Checked;
                            if (!String.IsNullOrWhiteSpace(mac))
                            {

                                XmlNode xdev = doc.CreateElement(XNODE_DEVICE);
                                XmlAttribute dev_Mac = doc.CreateAttribute(XATTRIB_MAC);
                                // Written as given; LoadProject lower-cases and trims it before
                                // using it as a key.
                                dev_Mac.Value = mac;
                                xdev.Attributes.Append(dev_Mac);
                                XmlAttribute dev_Checked = doc.CreateAttribute(XATTRIB_CHECKED);
                                dev_Checked.Value = bChecked.ToString();
                                xdev.Attributes.Append(dev_Checked);

                                root.AppendChild(xdev);
                            }
                        }
                    }

                    doc.Save(infoPathname);


                    Utils.ZipCompress(new List<string> { mapsPathname, infoPathname }, Data.File);
                    
                    // Dirty is cleared only after the archive exists, so a failure after the date
                    // update leaves the project marked as changed.
                    Data.Dirty = false;
                    bRes = true;
                }
            }
            catch
            {
            }
            finally
            {
                if (File.Exists(mapsPathname))
                {
                    File.Delete(mapsPathname);
                }
                if (File.Exists(infoPathname))
                {
                    File.Delete(infoPathname);
                }
            }
            return bRes;
        }
    }
}
