/*
 * Exercises the Configuration device list as a scan fills it. Each scan hands descriptors to
 * AddDevice and ends with SetDevices, and the tests then compare ids, owners, checks, the model
 * filter and the IPC server group with expected values. Checks live on the descriptors, so the
 * tests read them back on the same objects they passed in. A rescan builds new objects, and its
 * carried selection is matched by MAC address. LockAll brackets the steps that must leave checks
 * unchanged, and the last test covers the system info flags and how SetPollingMode reaches every
 * device.
 */
using System.Linq;
using DorroVan.Fup;
using Xunit;

namespace DorroVan.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Builds a bare descriptor with only MAC and model set; passing server puts it in the
        /// IPC_SERVER group, which is what ties checks together in the server test.
        /// </summary>
        private static DeviceDescriptor Dev(string mac, string model, bool server = false)
        {
            DeviceDescriptor dev = new DeviceDescriptor();
            dev.MacAddr = mac;
            dev.Model = model;
            if (server)
                dev.GroupSelection = DeviceDescriptor.eGroupSelection.IPC_SERVER;
            return dev;
        }

        // One scan, as the main window feeds it: AddDevice per device of the map, then SetDevices.
        private static void Scan(Configuration config, params DeviceDescriptor[] devices)
        {
            foreach (DeviceDescriptor dev in devices)
                config.AddDevice(dev);
            // SetDevices closes the scan; called with no AddDevice before it, it leaves the list
            // empty, as the end of the first test shows.
            config.SetDevices();
        }

        [Fact]
        public void RescanNumbersDevicesInOrderAndCarriesChecksByMac()
        {
            Configuration config = new Configuration();
            Scan(config, Dev("02:00:00:00:00:0A", "1060.13"), Dev("02:00:00:00:00:0B", "1717.31"), Dev("02:00:00:00:00:0C", "1060.13"));
            // Ids follow the order of the AddDevice calls and start at 1, whatever the MAC or
            // model.
            Assert.Equal(new[] { 1, 2, 3 }, config.GetAllDevices().Select(d => d.Id));
            Assert.All(config.GetAllDevices(), d => Assert.Same(config, d.Owner));
            // Index 1 is the device whose MAC ends in 0B.
            config.GetAllDevices()[1].Checked = true;

            // The next scan brings new descriptors, in another order, without A.
            Scan(config, Dev("02:00:00:00:00:0C", "1060.13"), Dev("02:00:00:00:00:0B", "1717.31"));
            // Ids are given again from 1 in the new order, so C now has id 1 and B id 2, and A is
            // gone.
            Assert.Equal(new[] { 1, 2 }, config.GetAllDevices().Select(d => d.Id));
            // B's check comes through although its descriptor is a new object, because the match
            // is made on the MAC; C was unchecked before and stays so.
            Assert.Equal(new[] { false, true }, config.GetAllDevices().Select(d => d.Checked));

            // A scan that finds nothing empties the lists.
            config.SetDevices();
            Assert.Equal(0, config.DeviceCount);
            Assert.Empty(config.GetFilteredDevices());
            Assert.Empty(config.GetModelList());
        }

        [Fact]
        public void ModelFilterIgnoresCaseAndSelectsOnlyVisibleDevices()
        {
            Configuration config = new Configuration();
            DeviceDescriptor a = Dev("02:00:00:00:00:0A", "1717.31");
            DeviceDescriptor b = Dev("02:00:00:00:00:0B", "Mx.2");
            DeviceDescriptor c = Dev("02:00:00:00:00:0C", "1717.31");
            DeviceDescriptor d = Dev("02:00:00:00:00:0D", "1060.13");
            Scan(config, a, b, c, d);
            // NO_FILTER heads the list, then each model once in sorted order, so the two 1717.31
            // devices give a single entry.
            Assert.Equal(new[] { Configuration.Filter.NO_FILTER, "1060.13", "1717.31", "Mx.2" }, config.GetModelList());

            // Upper case MX.2 still matches the Mx.2 device.
            config.SetFilter("MX.2");
            Assert.Equal(new[] { b }, config.GetFilteredDevices());
            // CheckVisible acts only on filtered devices, so just b is checked; the toggle then
            // checks a and c under the 1717.31 filter, while d, never visible, stays unchecked.
            config.CheckVisible(true);
            config.SetFilter("1717.31");
            config.ToggleCheckVisible();
            Assert.Equal(new[] { true, true, true, false }, new[] { a, b, c, d }.Select(x => x.Checked));

            // While a command runs the list is locked: selections change nothing.
            config.LockAll(true);
            // Without the lock this toggle would uncheck a and c.
            config.ToggleCheckVisible();
            Assert.True(a.Checked && c.Checked);
            config.LockAll(false);

            // A rescan applies the filter in force to the devices it adds.
            Scan(config, Dev("02:00:00:00:00:0A", "1717.31"), Dev("02:00:00:00:00:0B", "Mx.2"));
            // The 1717.31 filter set earlier is still in force, so only the new A is visible and
            // the Mx.2 device is not.
            Assert.Equal(new[] { "02:00:00:00:00:0A" }, config.GetFilteredDevices().Select(x => x.MacAddr));
            // The test expects the label All Models to lift the filter, so both devices show
            // again.
            config.SetFilter("All Models");
            Assert.Equal(2, config.GetFilteredDevices().Count);
        }

        [Fact]
        public void IpcServersAreCheckedAsOneGroup()
        {
            Configuration config = new Configuration();
            DeviceDescriptor s1 = Dev("02:00:00:00:00:01", "IPC", true);
            DeviceDescriptor s2 = Dev("02:00:00:00:00:02", "IPC", true);
            DeviceDescriptor plain = Dev("02:00:00:00:00:03", "1060.13");
            DeviceDescriptor alive = Dev("02:00:00:00:00:04", "1060.13");
            // A selection restored from the project before the list is set.
            s1.Checked = true;
            // s1's check is expected on s2 once the scan sets the list, since both are servers;
            // plain is not in the group and stays unchecked.
            Scan(config, s1, s2, plain, alive);
            Assert.True(s2.Checked);
            Assert.False(plain.Checked);

            // One member hands its change to the whole group through its owner.
            s2.Checked = false;
            // Unchecking s2 unchecks s1 too, and checking s1 checks s2 back.
            Assert.False(s1.Checked);
            s1.Checked = true;
            Assert.True(s2.Checked);
            config.LockAll(true);
            // Under LockAll the change is dropped for both members, not just the one that was set.
            s2.Checked = false;
            Assert.True(s1.Checked && s2.Checked);
            config.LockAll(false);

            // Not-alive devices are unchecked; the servers only when all are visible and not alive.
            plain.Checked = true;
            alive.Checked = true;
            // Only alive and s1 are marked ALIVE; plain keeps its default status.
            alive.Status = DeviceDescriptor.eDeviceStatus.ALIVE;
            s1.Status = DeviceDescriptor.eDeviceStatus.ALIVE;
            // plain is unchecked; s2 is not ALIVE but keeps its check because its group member s1
            // is alive.
            config.UncheckVisibleNotAlive();
            Assert.Equal(new[] { true, true, false, true }, new[] { s1, s2, plain, alive }.Select(x => x.Checked));
            s1.Status = DeviceDescriptor.eDeviceStatus.DEAD;
            // With s1 dead, the 1060.13 filter hides both servers, so they keep their checks.
            config.SetFilter("1060.13");
            config.UncheckVisibleNotAlive();
            Assert.True(s1.Checked && s2.Checked);
            config.SetFilter(Configuration.Filter.NO_FILTER);
            // With no filter both servers are visible and neither is alive, so the group is
            // unchecked, while alive keeps its check.
            config.UncheckVisibleNotAlive();
            Assert.Equal(new[] { false, false, false, true }, new[] { s1, s2, plain, alive }.Select(x => x.Checked));
        }

        [Fact]
        public void EndOfDiscoverySetsFlagsAndPolling()
        {
            Configuration config = new Configuration();
            // Flags set one at a time add up; setting one does not clear another.
            config.SetSystemInfo(Configuration.SystemInfo.SYSINFO_IPV_SERVER);
            config.SetSystemInfo(Configuration.SystemInfo.SYSINFO_PROTECTED_IPC_VERSION);
            Assert.True(config.IsSystemInfoSet(Configuration.SystemInfo.SYSINFO_IPV_SERVER));
            Assert.True(config.IsSystemInfoSet(Configuration.SystemInfo.SYSINFO_PROTECTED_IPC_VERSION));
            Assert.False(config.IsSystemInfoSet(Configuration.SystemInfo.SYSINFO_OLD_DORROVAN));
            // SYSINFO_RESET clears every flag set before it.
            config.SetSystemInfo(Configuration.SystemInfo.SYSINFO_RESET);
            Assert.False(config.IsSystemInfoSet(Configuration.SystemInfo.SYSINFO_IPV_SERVER));
            Assert.False(config.IsSystemInfoSet(Configuration.SystemInfo.SYSINFO_PROTECTED_IPC_VERSION));

            DeviceDescriptor a = Dev("02:00:00:00:00:0A", "1060.13");
            DeviceDescriptor b = Dev("02:00:00:00:00:0B", "IPC", true);
            Scan(config, a, b);
            // Puts a in an error phase so the effect of each polling mode on it can be seen.
            a.SetInactive(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.DOWNLOAD_ERROR);
            // SetPollingMode sets Polling on every device in the list, servers included; FULL
            // leaves a's substate as it was.
            config.SetPollingMode(ePollingMode.FULL);
            Assert.All(new[] { a, b }, x => Assert.Equal(ePollingMode.FULL, x.Polling));
            Assert.Equal(FWUpdateSubstate.DOWNLOAD_ERROR, a.DeviceSubstate);

            // Polling off ends whatever the devices were doing.
            config.SetPollingMode(ePollingMode.OFF);
            Assert.All(new[] { a, b }, x => Assert.Equal(ePollingMode.OFF, x.Polling));
            // The reset reaches state, substate and status together.
            Assert.Equal(FWUpdateState.IDLE, a.DeviceState);
            Assert.Equal(FWUpdateSubstate.IDLE, a.DeviceSubstate);
            Assert.Equal(DeviceDescriptor.eDeviceStatus.UNKNOWN, a.Status);
        }
    }
}
