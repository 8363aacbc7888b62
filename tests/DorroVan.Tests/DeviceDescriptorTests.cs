/*
 * Drives DeviceDescriptor through its firmware update phases without a real device. SetInactive or
 * setDeviceState puts it in a phase, and a get_status sent to loopback over the UPTK library makes
 * it wait for a reply. GetResponseHandling then feeds it reply XML, and the tests check the effect
 * on substate, progress, versions and status. Sends to an IPv6 or unusable address fail in the
 * library, which is how the retry counter and the DEAD status are reached. Other tests cover mode
 * lookup, full polling, TFTP read progress and reboot results, and the tests that need a send to
 * succeed call UPTK_Extension_Wrapper.InitUptk first.
 */
using System;
using DorroVan.FileTransfer;
using DorroVan.Fup;
using UPTK_Extension;
using Xunit;

namespace DorroVan.Tests
{
    public class DeviceDescriptorTests
    {
        /// <summary>
        /// Local MAC passed as the sender of every command in these tests.
        /// </summary>
        private const string LOCAL_MAC = "02:00:00:00:00:FE";

        /// <summary>
        /// Device with fixed MAC and model 1060.13, on loopback unless another address is given;
        /// the address decides whether the library accepts a send.
        /// </summary>
        private static DeviceDescriptor Device(string ip = "127.0.0.1")
        {
            DeviceDescriptor dev = new DeviceDescriptor();
            dev.MacAddr = "02:00:00:00:00:01";
            dev.IpAddr = ip;
            dev.Model = "1060.13";
            return dev;
        }

        // A device in the given phase to which a get_status has just gone out (over the UPTK
        // library, to loopback), so its reply is awaited.
        private static DeviceDescriptor Polled(FWUpdateState state, FWUpdateSubstate substate)
        {
            // The library is initialised before the send, which must succeed for the device to
            // wait for a reply.
            UPTK_Extension_Wrapper.InitUptk();
            DeviceDescriptor dev = Device();
            dev.SetInactive(state, substate);
            // A successful send is what sets the waiting flag that GetResponseHandling later
            // clears.
            Assert.True(dev.sendGetStatus(LOCAL_MAC));
            Assert.True(dev.IsWaitingForResponse);
            return dev;
        }

        [Fact]
        public void SetModeLooksUpTheValueAndItsOption()
        {
            DeviceDescriptor dev = Device();
            // A blank option gives the mode for the key alone; the same key with familykit gives a
            // different mode.
            dev.setMode("smart", " ");
            Assert.Equal("QuanoRenCom", dev.Mode);
            dev.setMode("smart", "familykit");
            Assert.Equal("Kit Villa", dev.Mode);
            // An unknown key keeps the last mode.
            dev.setMode("ipervoice", "familykit");
            Assert.Equal("Kit Villa", dev.Mode);
            // A null key and option are ignored in the same way as an unknown key.
            dev.setMode(null, null);
            Assert.Equal("Kit Villa", dev.Mode);
        }

        [Fact]
        public void StatusFollowsTheSubstateAndTheErrorCounters()
        {
            // An IPv6 address: the library refuses every send to it.
            DeviceDescriptor dev = Device("::1");
            dev.SetInactive(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.UPDATING);
            // An updating substate reads WORKING and a download error reads ERROR, although
            // nothing has been received.
            Assert.Equal(DeviceDescriptor.eDeviceStatus.WORKING, dev.Status);
            dev.SetInactive(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.DOWNLOAD_ERROR);
            Assert.Equal(DeviceDescriptor.eDeviceStatus.ERROR, dev.Status);
            // Never heard from: a working substate reads UNKNOWN.
            dev.SetInactive(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.S_DOWNLOAD_SET);
            Assert.Equal(DeviceDescriptor.eDeviceStatus.UNKNOWN, dev.Status);

            dev.SetInactive(FWUpdateState.IDLE, FWUpdateSubstate.IDLE);
            Assert.True(dev.IsInactive);
            // The third argument is taken as the retry number, and every send to ::1 fails.
            Assert.False(dev.sendGetStatus(LOCAL_MAC, true, 1));
            Assert.False(dev.sendGetStatus(LOCAL_MAC, true, 2));
            // After two failed sends UpdateDeviceStatus still gives UNKNOWN.
            dev.UpdateDeviceStatus();
            Assert.Equal(DeviceDescriptor.eDeviceStatus.UNKNOWN, dev.Status);
            Assert.False(dev.sendGetStatus(LOCAL_MAC, true, 3));
            dev.UpdateDeviceStatus();
            // The third failure brings RetryCounter to 3, and at that count the status turns DEAD.
            Assert.Equal(3, dev.RetryCounter);
            Assert.Equal(DeviceDescriptor.eDeviceStatus.DEAD, dev.Status);

            // SetInactive clears the counters.
            dev.SetInactive(FWUpdateState.IDLE, FWUpdateSubstate.IDLE);
            Assert.Equal(DeviceDescriptor.eDeviceStatus.UNKNOWN, dev.Status);
        }

        [Fact]
        public void SafeDownloadRepliesFollowTheDownloadStatus()
        {
            DeviceDescriptor dev = Polled(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.S_DOWNLOAD_SET);
            // In S_DOWNLOAD_SET a running download keeps the substate and leaves progress at 0;
            // the reply still ends the wait and marks the device WORKING.
            dev.GetResponseHandling("<status><update download=\"running\" progress=\"40\"/></status>");
            Assert.Equal(FWUpdateSubstate.S_DOWNLOAD_SET, dev.DeviceSubstate);
            Assert.Equal(0, dev.ProgressPercentage);
            Assert.Equal(DeviceDescriptor.eDeviceStatus.WORKING, dev.Status);
            Assert.False(dev.IsWaitingForResponse);

            // A completed download moves the substate to S_DOWNLOAD_READY with progress 1, and the
            // same reply fills the installed, base and downloaded versions and the mode from its
            // mode element.
            dev.GetResponseHandling("<status><installed fwVersion=\"1.0\" baseVersion=\"5.0\"/>"
                + "<update fwVersion=\"2.0\" download=\"completed\"/><mode value=\"smart\"/></status>");
            Assert.Equal(FWUpdateSubstate.S_DOWNLOAD_READY, dev.DeviceSubstate);
            Assert.Equal(1, dev.ProgressPercentage);
            Assert.Equal("1.0", dev.Version);
            Assert.Equal("5.0", dev.BaseVersion);
            Assert.Equal("2.0", dev.DownloadedVersion);
            // The mode value smart with no options gives the same result as setMode with a blank
            // option.
            Assert.Equal("QuanoRenCom", dev.Mode);

            DeviceDescriptor failed = Polled(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.S_DOWNLOAD_SET);
            // source_not_found gives DOWNLOAD_ERROR with progress 10 and status ERROR.
            failed.GetResponseHandling("<status><update download=\"source_not_found\"/></status>");
            Assert.Equal(FWUpdateSubstate.DOWNLOAD_ERROR, failed.DeviceSubstate);
            Assert.Equal(10, failed.ProgressPercentage);
            Assert.Equal(DeviceDescriptor.eDeviceStatus.ERROR, failed.Status);

            // From the error only a running download leads on.
            failed.GetResponseHandling("<status><update download=\"starting\"/></status>");
            // starting leaves the error substate in place but drops progress from 10 to 0.
            Assert.Equal(FWUpdateSubstate.DOWNLOAD_ERROR, failed.DeviceSubstate);
            Assert.Equal(0, failed.ProgressPercentage);
            // 42,5 is read as 42.5, as the parser test also shows, and kept as the whole 42; the
            // substate moves to DOWNLOADING.
            failed.GetResponseHandling("<status><update download=\"running\" progress=\"42,5\"/></status>");
            Assert.Equal(FWUpdateSubstate.DOWNLOADING, failed.DeviceSubstate);
            Assert.Equal(42, failed.ProgressPercentage);
            Assert.Equal(DeviceDescriptor.eDeviceStatus.WORKING, failed.Status);
        }

        [Fact]
        public void CommandRepliesEndTheirSetting()
        {
            DeviceDescriptor update = Polled(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.UPDATE_SETTING);
            // A status reply does not end UPDATE_SETTING; the started and failed_to_start replies
            // below do.
            update.GetResponseHandling("<status/>");
            Assert.Equal(FWUpdateSubstate.UPDATE_SETTING, update.DeviceSubstate);
            // started moves to UPDATING and stores the version it names as DownloadedVersion.
            update.GetResponseHandling("<started fwVersion=\"2.0\"/>");
            Assert.Equal(FWUpdateSubstate.UPDATING, update.DeviceSubstate);
            Assert.Equal("2.0", update.DownloadedVersion);
            Assert.Equal(DeviceDescriptor.eDeviceStatus.WORKING, update.Status);

            DeviceDescriptor refused = Polled(FWUpdateState.SMART_UPDATE, FWUpdateSubstate.UPDATE_SETTING);
            // failed_to_start moves to DEVICE_ERROR, which reads as ERROR.
            refused.GetResponseHandling("<failed_to_start fwVersion=\"2.0\"/>");
            Assert.Equal(FWUpdateSubstate.DEVICE_ERROR, refused.DeviceSubstate);
            Assert.Equal(DeviceDescriptor.eDeviceStatus.ERROR, refused.Status);

            // Success or failure both end the flex setting; another result leaves it waiting.
            DeviceDescriptor flex = Polled(FWUpdateState.APPLY_FLEX_OPT, FWUpdateSubstate.FLEXOPTIONS_SETTING);
            // pending is neither success nor failure, so the setting goes on and reads WORKING.
            flex.GetResponseHandling("<set_flex_conf result=\"pending\"/>");
            Assert.Equal(FWUpdateSubstate.FLEXOPTIONS_SETTING, flex.DeviceSubstate);
            Assert.Equal(DeviceDescriptor.eDeviceStatus.WORKING, flex.Status);
            flex.GetResponseHandling("<set_flex_conf result=\"failed\"/>");
            // After failure the substate is FLEXOPTIONS_COMPLETED and the device reads ALIVE, not
            // ERROR.
            Assert.Equal(FWUpdateSubstate.FLEXOPTIONS_COMPLETED, flex.DeviceSubstate);
            Assert.Equal(DeviceDescriptor.eDeviceStatus.ALIVE, flex.Status);

            DeviceDescriptor cancel = Polled(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.CANCEL_SET);
            cancel.DownloadedVersion = "2.0";
            // A running download does not confirm the cancel.
            cancel.GetResponseHandling("<status><update download=\"running\"/></status>");
            Assert.Equal(FWUpdateSubstate.CANCEL_SET, cancel.DeviceSubstate);
            // interrupted confirms the cancel and empties the DownloadedVersion set just above.
            cancel.GetResponseHandling("<status><update download=\"interrupted\"/></status>");
            Assert.Equal(FWUpdateSubstate.CANCEL_CONFIRMED, cancel.DeviceSubstate);
            Assert.Equal(string.Empty, cancel.DownloadedVersion);
        }

        [Fact]
        public void FullPollingSkipsUnfitDevicesAndAsksTheOthersForStatus()
        {
            UPTK_Extension_Wrapper.InitUptk();
            DeviceDescriptor noMac = Device();
            // A blank MAC makes the device unfit even though it is checked and polling is FULL.
            noMac.MacAddr = " ";
            noMac.Polling = ePollingMode.FULL;
            noMac.Checked = true;
            noMac.SetInactive(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.DOWNLOAD_ERROR);
            // The call returns false and resets the device to IDLE and inactive rather than
            // leaving it in the error phase.
            Assert.False(noMac.SendCommandHandling(LOCAL_MAC, FWUpdateState.SAFE_DOWNLOAD));
            Assert.Equal(FWUpdateState.IDLE, noMac.DeviceState);
            Assert.Equal(FWUpdateSubstate.IDLE, noMac.DeviceSubstate);
            Assert.True(noMac.IsInactive);

            // An unchecked device is reset and not polled.
            DeviceDescriptor dev = Device();
            dev.Polling = ePollingMode.FULL;
            // An address that does not parse (a descriptor without one) keeps the last one.
            dev.IpAddr = "";
            Assert.Equal("127.0.0.1", dev.IpAddr);
            dev.SetInactive(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.DOWNLOAD_ERROR);
            // Still unchecked, so the call returns false and resets the substate to IDLE.
            Assert.False(dev.SendCommandHandling(LOCAL_MAC, FWUpdateState.IDLE));
            Assert.Equal(FWUpdateSubstate.IDLE, dev.DeviceSubstate);
            Assert.True(dev.IsInactive);

            // Checked and idle: a get_status goes out, then its reply is awaited without resending.
            dev.Checked = true;
            Assert.True(dev.SendCommandHandling(LOCAL_MAC, FWUpdateState.IDLE));
            Assert.False(dev.IsInactive);
            Assert.True(dev.IsWaitingForResponse);
            // If LastTxTime is unchanged after the second call, nothing was sent again, though
            // that call still returns true.
            DateTime sent = dev.LastTxTime;
            Assert.True(dev.SendCommandHandling(LOCAL_MAC, FWUpdateState.IDLE));
            Assert.Equal(sent, dev.LastTxTime);
        }

        [Fact]
        public void TftpReadProgressFillsOneThirdPerFile()
        {
            DeviceDescriptor dev = Device();
            // Outside S_DOWNLOADING notifications are only logged.
            dev.SetInactive(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.S_UPDATE_SETTING);
            // S_UPDATE_SETTING is not S_DOWNLOADING, so progress stays at 0.
            dev.OnTftpReadOperation(FtpNotification.eTransferState.Started, "", "/tftp/zImage", 0);
            dev.OnTftpReadOperation(FtpNotification.eTransferState.Progress, "", "/tftp/zImage", 60);
            Assert.Equal(0, dev.ProgressPercentage);

            dev.setDeviceState(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.S_DOWNLOADING);
            dev.OnTftpReadOperation(FtpNotification.eTransferState.Started, "", "/tftp/zImage", 0);
            dev.OnTftpReadOperation(FtpNotification.eTransferState.Progress, "", "/tftp/zImage", 60);
            // Each file fills a third: 60 percent of the first file gives 21 and its completion
            // 34, then 60 percent of the second adds 20 for 54.
            Assert.Equal(21, dev.ProgressPercentage);
            dev.OnTftpReadOperation(FtpNotification.eTransferState.Completed, "", "/tftp/zImage", 100);
            Assert.Equal(34, dev.ProgressPercentage);
            dev.OnTftpReadOperation(FtpNotification.eTransferState.Started, "", "/tftp/info.dat", 0);
            dev.OnTftpReadOperation(FtpNotification.eTransferState.Progress, "", "/tftp/info.dat", 60);
            Assert.Equal(54, dev.ProgressPercentage);
            dev.OnTftpReadOperation(FtpNotification.eTransferState.Completed, "", "/tftp/info.dat", 100);
            // After two completed files progress is 67; 90 percent of a third file adds 30 for 97,
            // and the substate stays S_DOWNLOADING.
            Assert.Equal(67, dev.ProgressPercentage);
            dev.OnTftpReadOperation(FtpNotification.eTransferState.Started, "", "/tftp/x", 0);
            dev.OnTftpReadOperation(FtpNotification.eTransferState.Progress, "", "/tftp/x", 90);
            Assert.Equal(97, dev.ProgressPercentage);
            Assert.Equal(FWUpdateSubstate.S_DOWNLOADING, dev.DeviceSubstate);

            // The cramfs file is always the last third.
            DeviceDescriptor cramfs = Device();
            cramfs.setDeviceState(FWUpdateState.SAFE_DOWNLOAD, FWUpdateSubstate.S_DOWNLOADING);
            // The cramfs file starts from 67 even when no file came before it, so 30 percent of it
            // gives 77.
            cramfs.OnTftpReadOperation(FtpNotification.eTransferState.Started, "", "/tftp/cramfs.little", 0);
            cramfs.OnTftpReadOperation(FtpNotification.eTransferState.Progress, "", "/tftp/cramfs.little", 30);
            Assert.Equal(77, cramfs.ProgressPercentage);
        }

        [Fact]
        public void RebootResultsDriveTheDevice()
        {
            DeviceDescriptor dev = Device();
            dev.Checked = true;
            dev.SetInactive(FWUpdateState.CLEAR_WARNING, FWUpdateSubstate.REBOOT_SET);
            // With polling off no reboot is tried.
            Assert.False(dev.sendReboot(LOCAL_MAC, DeviceDescriptor.eRebootMode.NORRERIA_REBOOT, 2));
            Assert.Equal(0, dev.RetryCounter);
            Assert.Equal(DateTime.MinValue, dev.LastRetryTime);

            // The trame reboot needs a standard-interface session (none here): it is not sent,
            // and a later failure report leaves the substate as it is.
            dev.Polling = ePollingMode.FULL;
            // The retry number 2 is stored in RetryCounter although nothing is sent, and the
            // device is left inactive.
            Assert.False(dev.sendReboot(LOCAL_MAC, DeviceDescriptor.eRebootMode.NORRERIA_REBOOT, 2));
            Assert.Equal(2, dev.RetryCounter);
            Assert.True(dev.IsInactive);
            // A failure result leaves REBOOT_SET in place.
            dev.OnRebootCmdResult(false);
            Assert.Equal(FWUpdateSubstate.REBOOT_SET, dev.DeviceSubstate);

            // A reboot that succeeded: the device is reset and left alone while it boots.
            dev.OnRebootCmdResult(true);
            // The state stays CLEAR_WARNING; only the substate, the counter and the Rebooting flag
            // change.
            Assert.Equal(FWUpdateState.CLEAR_WARNING, dev.DeviceState);
            Assert.Equal(FWUpdateSubstate.IDLE, dev.DeviceSubstate);
            Assert.Equal(0, dev.RetryCounter);
            Assert.True(dev.Rebooting);
            // While Rebooting, SendCommandHandling returns false and keeps the device inactive and
            // idle instead of polling it.
            Assert.False(dev.SendCommandHandling(LOCAL_MAC, FWUpdateState.CLEAR_WARNING));
            Assert.True(dev.IsInactive);
            Assert.Equal(FWUpdateSubstate.IDLE, dev.DeviceSubstate);
        }
    }
}
