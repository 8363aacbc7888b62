/*
 * Holds one project's settings as bindable properties: the project file path, dates, local network
 * address, provisioning choice, the expanded state of four tabs, a logging switch, the device
 * polling delay and list ordering. Every settable property follows one pattern: the setter does
 * nothing when the value is unchanged, otherwise it stores the value, sets Dirty to true and
 * raises PropertyChanged for itself and for any computed property that reads it. Name,
 * IsInitialized, LocalNetworkMAC and IsProvisioningSetupValid are recomputed on each read. Init
 * clears Dirty as its last step; Update does not, so its caller decides whether the copied state
 * counts as saved.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Net;
using UClassLibrary;

namespace DorroVan.Projects
{
    public class ProjectData : INotifyPropertyChanged
    {
        /// <summary>
        /// True once any persisted property has changed through its setter; cleared by Init and by
        /// ProjectsManager after a successful save or load.
        /// </summary>
        private bool            m_Dirty;
        private String          m_File;
        private DateTime        m_CreationDate;
        private DateTime        m_LastModifyDate;
        private String          m_FupPathname;
        private String          m_LocalNetworkIP;
        private bool            m_IpervoiceProvisioning;
        private String          m_ProvisioningServer = String.Empty;
        private bool            m_ExpandedTab1;
        private bool            m_ExpandedTab2;
        private bool            m_ExpandedTab3;
        private bool            m_ExpandedTab4;
        private bool            m_uptkLogEnable;
        private int             m_DevicePollingDelay;
        private string          m_OrderingColumn;
        private ListSortDirection m_OrderingDirection;

        /// <summary>
        /// Writes the fields directly, so no change events fire and Dirty stays false. These
        /// defaults differ from Init's: here only the first tab is expanded, m_OrderingColumn stays
        /// null and m_OrderingDirection takes the enum default, Ascending.
        /// </summary>
        public ProjectData()
        {
            m_File = String.Empty;
            m_CreationDate = new DateTime();
            m_LastModifyDate = new DateTime();
            m_FupPathname = String.Empty;
            m_LocalNetworkIP = String.Empty;
            m_IpervoiceProvisioning = false;
            m_ProvisioningServer = String.Empty;
            m_ExpandedTab1 = true;
            m_ExpandedTab2 = false;
            m_ExpandedTab3 = false;
            m_ExpandedTab4 = false;
            m_uptkLogEnable = false;
            m_DevicePollingDelay = 200;
            m_Dirty = false;
        }
        /// <summary>
        /// Resets the object to a fresh project for filename and stamps both dates with the same
        /// current time. It goes through the setters so bound views are notified, then sets Dirty
        /// to false last because every changed setter above it marked it true.
        /// </summary>
        public void Init(String filename)
        {
            File = filename;
            CreationDate = DateTime.Now;
            LastModifyDate = CreationDate;
            FupPathname = String.Empty;
            LocalNetworkIP = String.Empty;
            IpervoiceProvisioning = false;
            ProvisioningServer = String.Empty;
            ExpandedTab1 = true;
            ExpandedTab2 = true;
            ExpandedTab3 = false;
            ExpandedTab4 = false;
            UptkLogEnable = false;
            // The setter clamps values below 200, so this stores 200.
            DevicePollingDelay = 100;
            OrderingColumn = String.Empty;
            OrderingDirection = ListSortDirection.Ascending;
            Dirty = false;
        }


        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every call in this class passes the name explicitly; the CallerMemberName default
        /// applies only to calls that omit it.
        /// </summary>
        protected void NotifyPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Copies every persisted property from src through the setters, so only values that differ
        /// raise events and set Dirty. Dirty itself is not copied.
        /// </summary>
        public void Update(ProjectData src)
        {
            // File goes first; its setter also announces Name and IsInitialized, which derive from
            // it.
            File = src.File;
            CreationDate = src.CreationDate;
            LastModifyDate = src.LastModifyDate;
            FupPathname = src.FupPathname;
            LocalNetworkIP = src.LocalNetworkIP;
            IpervoiceProvisioning = src.IpervoiceProvisioning;
            ProvisioningServer = src.ProvisioningServer;
            ExpandedTab1 = src.ExpandedTab1;
            ExpandedTab2 = src.ExpandedTab2;
            ExpandedTab3 = src.ExpandedTab3;
            ExpandedTab4 = src.ExpandedTab4;
            UptkLogEnable = src.UptkLogEnable;
            DevicePollingDelay = src.DevicePollingDelay;
            OrderingColumn = src.OrderingColumn;
            OrderingDirection = src.OrderingDirection;
        }

        /// <summary>
        /// Raises its own event only when the flag actually flips, so repeated edits do not notify
        /// listeners again.
        /// </summary>
        public bool Dirty 
        {
            get { return m_Dirty; } 
            set 
            {
                if (value != m_Dirty)
                {
                    m_Dirty = value;
                    NotifyPropertyChanged("Dirty");
                }
            } 
        }

        public String File 
        {
            get { return m_File; }
            set 
            {
                if (value != m_File)
                {
                    m_File = value;
                    Dirty = true;
                    // Name and IsInitialized have no setters and are computed from m_File, so
                    // their notifications are raised here.
                    NotifyPropertyChanged("File");
                    NotifyPropertyChanged("Name");
                    NotifyPropertyChanged("IsInitialized");

                }
            }
        }
        /// <summary>
        /// Returns the file name without folder or extension, so a File ending in site.prj gives
        /// site; a null, empty or blank File gives an empty string.
        /// </summary>
        public String Name 
        {
            get 
            {
                if (!String.IsNullOrWhiteSpace(m_File))
                {
                    return System.IO.Path.GetFileNameWithoutExtension(m_File);
                }
                return String.Empty;
            }
        }
        /// <summary>
        /// True when File holds any non-blank text; ProjectsManager.SaveProject writes nothing
        /// unless this holds.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return !String.IsNullOrWhiteSpace(File);
            }
        }
        public DateTime CreationDate 
        { 
            get { return m_CreationDate; }
            set
            {
                if (value != m_CreationDate)
                {
                    m_CreationDate = value;
                    Dirty = true;
                    NotifyPropertyChanged("CreationDate");
                }
            }
        }
        public DateTime LastModifyDate 
        { 
            get { return m_LastModifyDate; }
            set
            {
                if (value != m_LastModifyDate)
                {
                    m_LastModifyDate = value;
                    Dirty = true;
                    NotifyPropertyChanged("LastModifyDate");
                }
            }
        }
        public String FupPathname 
        { 
            get { return m_FupPathname; }
            set 
            {
                if (value != m_FupPathname)
                {
                    m_FupPathname = value;
                    Dirty = true;
                    NotifyPropertyChanged("FupPathname");
                }
            }
        }
        public String LocalNetworkIP 
        {
            get { return m_LocalNetworkIP; }
            set 
            {
                if (value != m_LocalNetworkIP)
                {
                    m_LocalNetworkIP = value;
                    Dirty = true;
                    NotifyPropertyChanged("LocalNetworkIP");
                    NotifyPropertyChanged("IsProvisioningSetupValid");
                }
            }
        }
        /// <summary>
        /// Looks up the MAC address of the local interface bound to m_LocalNetworkIP and formats it
        /// with colon separators. It returns an empty string when no IP is set; otherwise the text
        /// must parse as an IP address, since IPAddress.Parse throws on anything else.
        /// </summary>
        public String LocalNetworkMAC
        {
            get
            {
                if(String.IsNullOrWhiteSpace(m_LocalNetworkIP))
                {
                    return String.Empty;
                }
                return Utils.GetMacAddress(IPAddress.Parse(m_LocalNetworkIP)).ToString(":");
            }
        }
       
        public bool IpervoiceProvisioning
        {
            get { return m_IpervoiceProvisioning; }
            set
            {
                if (value != m_IpervoiceProvisioning)
                {
                    m_IpervoiceProvisioning = value;
                    Dirty = true;
                    NotifyPropertyChanged("IpervoiceProvisioning");
                    NotifyPropertyChanged("IsProvisioningSetupValid");
                }
            }
        }
        public String ProvisioningServer
        {
            get { return m_ProvisioningServer; }
            set
            {
                if (value != m_ProvisioningServer)
                {
                    m_ProvisioningServer = value;
                    Dirty = true;
                    NotifyPropertyChanged("ProvisioningServer");
                    NotifyPropertyChanged("IsProvisioningSetupValid");
                }
            }
        }

        /// <summary>
        /// A valid local IP is required in every case. When provisioning is off, that alone is
        /// enough; when it is on, the provisioning server must also be a valid IP. The three
        /// setters this reads raise IsProvisioningSetupValid so bindings refresh.
        /// </summary>
        public bool IsProvisioningSetupValid
        {
            get
            {
                if (!Utils.IsValidIP(LocalNetworkIP))
                {
                    return false;
                }
                if (!IpervoiceProvisioning)
                {
                    return true;
                }
                if (Utils.IsValidIP(ProvisioningServer))
                {
                    return true;
                }
                return false;
            }
        }

        public bool ExpandedTab1 
        {
            get { return m_ExpandedTab1; }
            set
            {
                if (value != m_ExpandedTab1)
                {
                    m_ExpandedTab1 = value;
                    Dirty = true;
                    NotifyPropertyChanged("ExpandedTab1");
                }
            }
        }
        public bool ExpandedTab2
        {
            get { return m_ExpandedTab2; }
            set
            {
                if (value != m_ExpandedTab2)
                {
                    m_ExpandedTab2 = value;
                    Dirty = true;
                    NotifyPropertyChanged("ExpandedTab2");
                }
            }
        }
        public bool ExpandedTab3
        {
            get { return m_ExpandedTab3; }
            set
            {
                if (value != m_ExpandedTab3)
                {
                    m_ExpandedTab3 = value;
                    Dirty = true;
                    NotifyPropertyChanged("ExpandedTab3");
                }
            }
        }
        public bool ExpandedTab4
        {
            get { return m_ExpandedTab4; }
            set
            {
                if (value != m_ExpandedTab4)
                {
                    m_ExpandedTab4 = value;
                    Dirty = true;
                    NotifyPropertyChanged("ExpandedTab4");
                }
            }
        }

        public bool UptkLogEnable
        {
            get { return m_uptkLogEnable; }
            set
            {
                if (value != m_uptkLogEnable)
                {
                    m_uptkLogEnable = value;
                    Dirty = true;
                    NotifyPropertyChanged("UptkLogEnable");
                }
            }
        }

        /// <summary>
        /// Keeps the stored delay within 200 to 5000 inclusive: 150 is stored as 200, 7000 as 5000
        /// and 1000 as given.
        /// </summary>
        public int DevicePollingDelay
        {
            get { return m_DevicePollingDelay; }
            set
            {
                if (value != m_DevicePollingDelay)
                {
                    if (value < 200)
                    {
                        m_DevicePollingDelay = 200;
                    }
                    else if (value > 5000)
                    {
                        m_DevicePollingDelay = 5000;
                    }
                    else
                    {
                        m_DevicePollingDelay = value;

                    }
                    Dirty = true;
                    NotifyPropertyChanged("DevicePollingDelay");
                }
            }
        }

        /// <summary>
        /// Null after construction until Init or Update sets it.
        /// </summary>
        public string OrderingColumn
        {
            get { return m_OrderingColumn; }
            set
            {
                if (value != m_OrderingColumn)
                {
                    m_OrderingColumn = value;
                    Dirty = true;
                    NotifyPropertyChanged("OrderingColumn");
                }
            }
        }

        /// <summary>
        /// ProjectsManager saves this as the enum's name, Ascending or Descending, and reads it
        /// back by comparing the text with the name of Descending.
        /// </summary>
        public ListSortDirection OrderingDirection
        {
            get { return m_OrderingDirection; }
            set
            {
                if (value != m_OrderingDirection)
                {
                    m_OrderingDirection = value;
                    Dirty = true;
                    NotifyPropertyChanged("OrderingDirection");
                }
            }
        }
    }
}
