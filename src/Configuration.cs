/*
 * Keeps the list of discovered devices, a model-filtered view of it, a set of system-info bit
 * flags and the current polling mode, and raises change events for bound views. Devices arrive in
 * two steps: AddDevice stages each one in temporary lists, then SetDevices assigns the staged
 * lists as the live ones. Selection helpers check or uncheck devices in the full list or the
 * visible list. Devices in the IPC_SERVER group are treated as one unit that is checked or
 * unchecked together.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DorroVan.Fup;
using UClassLibrary;

namespace DorroVan
{
    public class Configuration : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the current model filter; SetFilter stores the model in upper case so comparisons
        /// with uppercased device models match.
        /// </summary>
        public class Filter
        {
            public Filter()
            {
                Model = NO_FILTER;
            }
            public string Model { get; set; }

            /// <summary>
            /// The sentinel is already upper case, so SetFilter's ToUpper of it still compares
            /// equal and takes the unfiltered path.
            /// </summary>
            public static string NO_FILTER = "ALL MODELS";
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised by OnDeviceDataChanged with the device descriptor, not this object, as the
        /// sender.
        /// </summary>
        public event PropertyChangedEventHandler DeviceDataChanged;

        private ePollingMode m_pollingMode = ePollingMode.FULL;

        /// <summary>
        /// Staging lists filled by AddDevice and moved into Devices and FilteredDevices by
        /// SetDevices, which then resets both to null; null means nothing is staged.
        /// </summary>
        private List<DeviceDescriptor> m_tempDeviceList;
        private List<DeviceDescriptor> m_tempFilterList;

        public Configuration()
        {
            ModelFilter = new Filter();
            Devices = new List<DeviceDescriptor>();
            FilteredDevices = new List<DeviceDescriptor>();
        }


        public void NotifyPropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        private Filter ModelFilter { get; set; }
        private List<DeviceDescriptor> Devices { get; set; }
        private List<DeviceDescriptor> FilteredDevices { get; set; }
        public int DeviceCount { get { return Devices.Count; } }
        public bool Initialized { get; set; }

        /// <summary>
        /// Bit set of SystemInfo flags; each flag other than SYSINFO_RESET occupies its own bit.
        /// </summary>
        private long m_sysInfo { get; set; }
        public enum SystemInfo
        {
            SYSINFO_RESET = 0,
            SYSINFO_OLD_DORROVAN = 1 << 0,
            SYSINFO_IPV_SERVER = 1 << 1,
            SYSINFO_PROTECTED_IPC_VERSION = 1 << 2,
        }

        /// <summary>
        /// Any flag other than reset is ORed into the stored bits, so flags accumulate, while reset
        /// clears them all. Example: setting OLD_DORROVAN (1) then IPV_SERVER (2) gives 3, and
        /// reset then gives 0.
        /// </summary>
        public void SetSystemInfo(SystemInfo flag)
        {
            m_sysInfo = (flag == SystemInfo.SYSINFO_RESET) ? (int)flag : m_sysInfo | (int)flag;
        }

        /// <summary>
        /// Tests one bit; asking for SYSINFO_RESET masks with 0 and so always yields false.
        /// </summary>
        public bool IsSystemInfoSet(SystemInfo flag)
        {
            return (0 != (m_sysInfo & (int)flag));
        }

        /// <summary>
        /// Rebuilds the visible list from the live device list; model matching ignores case because
        /// both sides are uppercased.
        /// </summary>
        public void SetFilter(string model)
        {
            ModelFilter.Model = model.ToUpper();
            if (ModelFilter.Model == Filter.NO_FILTER)
            {
                // A copy of the full list, so later changes to Devices don't alter the visible
                // list.
                FilteredDevices = GetAllDevices();
                return;
            }

            var filtered = new List<DeviceDescriptor>();

            foreach (var device in Devices)
            {
                if (ModelFilter.Model == device.Model.ToUpper())
                {
                    filtered.Add(device);
                }
            }  
            
            FilteredDevices = filtered;
        }
        
        /// <summary>
        /// Produces the choices for a model selector: distinct models in sorted order, with the
        /// no-filter entry first when any device exists. Example: models B, A, B give ALL MODELS,
        /// A, B; an empty device list gives an empty result.
        /// </summary>
        public List<string> GetModelList()
        {
            var modelList = (from o in Devices select o.Model).OrderBy(model => model).Distinct().ToList();
            if (DeviceCount > 0)
                modelList.Insert(0, Filter.NO_FILTER);
            return modelList;
        }

        internal void OnDeviceDataChanged(DeviceDescriptor deviceDescriptor, string propertyName)
        {
            if (DeviceDataChanged != null)
                DeviceDataChanged(deviceDescriptor, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Commits what AddDevice staged. With nothing staged, the live lists are emptied instead,
        /// and Initialized ends true even though ClearDevices set it false.
        /// </summary>
        public void SetDevices()
        {
            if (m_tempDeviceList == null)
            {
                ClearDevices();
                Initialized = true;
            }
            else
            {
                Devices = m_tempDeviceList;
                FilteredDevices = m_tempFilterList;

                foreach (var dev in Devices)
                {
                    dev.Owner = this;
                }

                // IPC servers are kept in one checked state: if any of them came in checked, all
                // of them are checked, otherwise all are unchecked.
                var ipcList = GetGroupDevices(DeviceDescriptor.eGroupSelection.IPC_SERVER);
                if (ipcList.Count > 0)
                {
                    var ipcServerSelecting = ipcList.Any(x => x.Checked);
                    CheckGroup(DeviceDescriptor.eGroupSelection.IPC_SERVER, ipcServerSelecting);
                }
                Initialized = true;
                NotifyPropertyChanged("DeviceCount");
            }

            // Clearing the staging lists makes the next AddDevice start a fresh batch.
            m_tempDeviceList = null;
            m_tempFilterList = null;
        }

        /// <summary>
        /// Stages one device for the next SetDevices; the live lists are not touched until then.
        /// </summary>
        public void AddDevice(DeviceDescriptor dev)
        {
            if (m_tempDeviceList == null)
            {
                m_tempDeviceList = new List<DeviceDescriptor>();
                m_tempFilterList = new List<DeviceDescriptor>();
            }
            
            // Ids are 1-based in staging order, so the third device added in a batch gets Id 3.
            dev.Id = m_tempDeviceList.Count+1;
            // A device already in the live list with the same MAC address passes its checked state
            // on, so a refresh keeps the current selection.
            var prevIndex = Devices.FindIndex(d => d.MacAddr.Equals(dev.MacAddr));
            if (prevIndex >= 0)
            {
                dev.Checked = Devices[prevIndex].Checked;
            }

            // Applies the current filter at staging time so the staged visible list equals what
            // SetFilter would build from the committed list.
            if (ModelFilter.Model == Filter.NO_FILTER || dev.Model.ToUpper() == ModelFilter.Model)
            {
                m_tempFilterList.Add(dev);
            }

            m_tempDeviceList.Add(dev);
        }


        /// <summary>
        /// Refreshes the descriptive fields of the live device with the same MAC address; a null
        /// source or an unknown MAC changes nothing, and fields not copied here, such as Checked,
        /// keep their values.
        /// </summary>
        public void UpdateDevice(DeviceDescriptor src)
        {
            if (src==null)
            {
                return;
            }

            var dev = GetDevice(src.MacAddr);
            if (dev != null)
            {
                dev.Name = src.Name;
                dev.Description = src.Description;
                dev.IpAddr = src.IpAddr;
                dev.Version = src.Version;
                dev.TopologicCode = src.TopologicCode;
                Utils.LogV("Device Descriptor Updated [MAC=" + dev.MacAddr + "]");
            }
            
        }

        /// <summary>
        /// Empties both lists in place and raises DeviceCount so bound views refresh.
        /// </summary>
        public void ClearDevices()
        {
            FilteredDevices.Clear();
            Devices.Clear();
            Initialized = false;
            NotifyPropertyChanged("DeviceCount");
        }

        /// <summary>
        /// Returns a new list on each call, so callers can change the list without affecting this
        /// object, though the descriptors themselves are shared.
        /// </summary>
        public List<DeviceDescriptor> GetAllDevices()
        {
            return new List<DeviceDescriptor>(Devices);
        }

        public List<DeviceDescriptor> GetFilteredDevices()
        {
            return new List<DeviceDescriptor>(FilteredDevices);
        }

        public List<DeviceDescriptor> GetGroupDevices(DeviceDescriptor.eGroupSelection group)
        {
            return Devices.Where(x => x.GroupSelection == group).ToList();
        }

        /// <summary>
        /// Returns the first live device whose MAC address equals the given one, or null if none
        /// does.
        /// </summary>
        internal DeviceDescriptor GetDevice(string macAddress)
        {
            var index = Devices.FindIndex(t=>t.MacAddr.Equals(macAddress));
            if (index < 0)
            {
                return null;
            }
            return Devices[index];
        }
        
        
        /// <summary>
        /// An empty list counts as not all checked.
        /// </summary>
        public bool IsAllChecked()
        {
            if (DeviceCount <= 0)
            {
                return false;
            }

            return !Devices.Any(x => !x.Checked); 
        }

        public bool IsAllVisibleChecked()
        {
            if (FilteredDevices.Count <= 0)
            {
                return false;
            }
            return !FilteredDevices.Any(x => !x.Checked); 
        }

        /// <summary>
        /// OFF stops polling and makes every device inactive; FULL polls every device; PROTECTED
        /// keeps full polling only for IPC servers, models in Models_Flexable and devices with an
        /// obsolete version, and sets every other device to protected and inactive. Any other value
        /// changes no device but is still stored.
        /// </summary>
        public void SetPollingMode(ePollingMode pollingMode)
        {
            switch(pollingMode)
            {
                case ePollingMode.OFF:
                    {
                        foreach (var dev in Devices)
                        {
                            dev.Polling = ePollingMode.OFF;
                            dev.SetInactive(FWUpdateState.IDLE, FWUpdateSubstate.IDLE, "");
                        }
                        break;
                    }
                case ePollingMode.PROTECTED:
                    {
                        foreach (var dev in Devices)
                        {
                            if (dev.GroupSelection == DeviceDescriptor.eGroupSelection.IPC_SERVER)
                            {
                                dev.Polling = ePollingMode.FULL;
                            }
                            else
                            {
                                if (UClassLibrary.FupInfo.Models_Flexable.Contains(dev.Model))
                                {
                                    dev.Polling = ePollingMode.FULL;
                                }
                                else if (dev.VersionMatch == DeviceDescriptor.eVersionMatch.OBSOLETE)
                                {
                                    dev.Polling = ePollingMode.FULL;
                                }
                                else
                                {
                                    dev.Polling = ePollingMode.PROTECTED;
                                    dev.SetInactive(FWUpdateState.IDLE, FWUpdateSubstate.IDLE, "");
                                }
                            }
                        }
                        break;
                    }
                case ePollingMode.FULL:
                    {
                        foreach (var dev in Devices)
                        {
                            dev.Polling = ePollingMode.FULL;
                        }
                        break;
                    }
            }
            m_pollingMode = pollingMode;
        }

        public int GetGroupCount(DeviceDescriptor.eGroupSelection group)
        {
            return Devices.Count(x => x.GroupSelection == group);
        }

        /// <summary>
        /// GroupSelecting is true only while Checked is being set for a group member, and is reset
        /// right after.
        /// </summary>
        public void CheckGroup(DeviceDescriptor.eGroupSelection group, bool check)
        {
            foreach (var dev in Devices)
            {
                if (dev.GroupSelection == group)
                {
                    dev.GroupSelecting = true;
                    dev.Checked = check;
                    dev.GroupSelecting = false;
                }
            }
        }

        public void LockAll(bool locked)
        {
            foreach (var dev in Devices)
                dev.Locked = locked;
        }

        public void CheckAll(bool check)
        {
            foreach (var dev in Devices)
                dev.Checked = check;
        }

        public void CheckVisible(bool check)
        {
            foreach (var dev in FilteredDevices)
                dev.Checked = check;
        }

        public void ToggleCheckVisible()
        {
            foreach (var dev in FilteredDevices)
                dev.Checked = !dev.Checked;
        }

        /// <summary>
        /// Unchecks visible devices whose version already matches. IPC servers are skipped one by
        /// one and unchecked as a group only when every IPC server in the full list is both visible
        /// and matching. Example: with three IPC servers of which two are visible and matching, 2
        /// differs from 3, so the group stays checked.
        /// </summary>
        public void UncheckVisibleUpdated()
        {
            int groupCount = 0;
            foreach (var dev in FilteredDevices)
            {
                if (dev.VersionMatch == DeviceDescriptor.eVersionMatch.MATCH)
                {
                    if(dev.GroupSelection == DeviceDescriptor.eGroupSelection.IPC_SERVER)
                    {
                        groupCount++;
                    }
                    else
                    {
                        dev.Checked = false;
                    }
                }
            }

            // With no IPC servers both counts are 0, and CheckGroup then finds no device to
            // change.
            if (groupCount == GetGroupCount(DeviceDescriptor.eGroupSelection.IPC_SERVER))
                CheckGroup(DeviceDescriptor.eGroupSelection.IPC_SERVER, false);
        }

        /// <summary>
        /// Same rule as UncheckVisibleUpdated, applied to visible devices whose status is anything
        /// but ALIVE.
        /// </summary>
        public void UncheckVisibleNotAlive()
        {
            int groupCount = 0;
            foreach (var dev in FilteredDevices)
            {
                if (dev.Status != DeviceDescriptor.eDeviceStatus.ALIVE)
                {
                    if (dev.GroupSelection == DeviceDescriptor.eGroupSelection.IPC_SERVER)
                    {
                        groupCount++;
                    }
                    else
                    {
                        dev.Checked = false;
                    }
                }
            }

            if (groupCount == GetGroupCount(DeviceDescriptor.eGroupSelection.IPC_SERVER))
                CheckGroup(DeviceDescriptor.eGroupSelection.IPC_SERVER, false);
        }
    }    
}
