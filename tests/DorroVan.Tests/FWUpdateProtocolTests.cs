/*
 * Checks FWUpdateProtocol's command text and reply parsers against literal XML. The format methods
 * must produce exact strings. Each response class's FromXML must return true only for its own root
 * element carrying the attributes it needs. CommandSender.Send is checked for its negative and
 * fixed failure codes.
 */
using System.Xml;
using DorroVan.FileTransfer;
using DorroVan.Fup;
using Xunit;

namespace DorroVan.Tests
{
    public class FWUpdateProtocolTests
    {
        /// <summary>
        /// Parses literal text into an XmlDocument for the FromXML tests; malformed text would
        /// throw here, not in the parser under test.
        /// </summary>
        private static XmlDocument Xml(string text)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(text);
            return xml;
        }

        [Fact]
        public void StartDownloadAndUpdateCommandsCarryTheFileInformation()
        {
            FtpInformation info = new FtpInformation();
            info.Protocol = FtpInformation.ProtocolType.tftp;
            info.LocalIP = "127.0.0.1";
            info.LocalPathname = "/tmp/fw.up";
            info.FileVersion = "2.1.0";
            info.FileSize = 1024;

            Assert.Equal("<command type=\"start_download\" fwVersion=\"2.1.0\" protocol=\"tftp\" url=\"tftp://127.0.0.1/fw.up\" size=\"1024\"/>",
                         FWUpdateProtocol.FormatCmd_StartDownload(info));
            Assert.Equal("<command type=\"start_update\" fwVersion=\"2.1.0\"/>", FWUpdateProtocol.FormatCmd_StartUpdate(info));
            // Without file information no partial command is sent.
            Assert.Equal(string.Empty, FWUpdateProtocol.FormatCmd_StartUpdate(null));
        }

        [Fact]
        public void IpervoiceQueryAddsOnlyTheFiltersGiven()
        {
            // The empty and blank first two arguments and the null fourth add nothing; the
            // expected text holds the DOOR_PHONE device element and the model from the third
            // argument.
            Assert.Equal("<command type=\"get_devices\"><device>DOOR_PHONE</device><model>1060.13</model></command>",
                         FWUpdateProtocol.FormatCmd_IpervoiceGetDevices("", " ", "1060.13", null));
        }

        [Fact]
        public void GetStatusReplyIsParsed()
        {
            FWUpdateProtocol.GetStatusResponse status = new FWUpdateProtocol.GetStatusResponse();
            // One reply with installed, update and mode elements fills every property.
            Assert.True(status.FromXML(Xml("<status><installed fwVersion=\"1.0\" baseVersion=\"5.0\"/>"
                + "<update fwVersion=\"2.0\" download=\"running\" progress=\"42,5\" installationResult=\"installed\"/>"
                + "<mode value=\"smart\" options=\"familykit\"/></status>")));
            Assert.Equal("1.0", status.InstalledVersion);
            Assert.Equal("5.0", status.BaseVersion);
            Assert.Equal("2.0", status.DownloadedVersion);
            Assert.Equal(FWUpdateProtocol.GetStatusResponse.DownloadStatus_RUNNING, status.DownloadStatus);
            // The comma in 42,5 is read as a decimal point.
            Assert.Equal(42.5, status.DownloadProgress);
            // installationResult installed reads as success.
            Assert.True(status.UpdateResultSuccess);
            Assert.Equal("smart", status.ModeValue);
            Assert.Equal("familykit", status.ModeOptions);

            // Another root is refused and clears the earlier values.
            Assert.False(status.FromXML(Xml("<started fwVersion=\"2.0\"/>")));
            Assert.Equal(string.Empty, status.InstalledVersion);
        }

        [Fact]
        public void StartUpdateReplyNeedsItsVersion()
        {
            FWUpdateProtocol.StartUpdateResponse reply = new FWUpdateProtocol.StartUpdateResponse();
            // failed_to_start is accepted and sets ResultFailed together with the version.
            Assert.True(reply.FromXML(Xml("<failed_to_start fwVersion=\"2.0\"/>")));
            Assert.True(reply.ResultFailed);
            Assert.Equal("2.0", reply.UpdatingVersion);

            // A started reply without fwVersion is refused, as is any other root.
            Assert.False(reply.FromXML(Xml("<started/>")));
            Assert.False(reply.FromXML(Xml("<status/>")));
        }

        [Fact]
        public void SetFlexConfReplyIsParsed()
        {
            FWUpdateProtocol.SetFlexConfResponse reply = new FWUpdateProtocol.SetFlexConfResponse();
            Assert.True(reply.FromXML(Xml("<set_flex_conf result=\"success\"/>")));
            Assert.True(reply.ResultSuccess);

            // set_flex_conf without a result attribute is refused, and so is a result attribute on
            // another root.
            Assert.False(reply.FromXML(Xml("<set_flex_conf/>")));
            Assert.False(reply.FromXML(Xml("<status result=\"success\"/>")));
        }

        [Fact]
        public void SendReportsTheLibraryFailure()
        {
            FWUpdateProtocol.CommandSender sender = new FWUpdateProtocol.CommandSender();
            // The target is no IP address, so the library refuses the send.
            Assert.True(sender.Send(FWUpdateProtocol.FormatCmd_GetStatus(), "", "not-an-ip", "00:11:22:33:44:55") < 0);
            // A failure before the library is reached gives the fixed code.
            Assert.Equal(2222, sender.Send(null, "", "127.0.0.1", "00:11:22:33:44:55"));
        }
    }
}
