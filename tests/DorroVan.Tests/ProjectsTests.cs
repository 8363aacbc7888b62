using System.Collections.Generic;
using System.IO;
using System.Xml;
using DorroVan.Projects;
using UClassLibrary;
using Xunit;

namespace DorroVan.Tests
{
    public class ProjectsTests
    {
        [Fact]
        public void PollingDelayIsClampedAndOnlyAChangeMarksTheProjectDirty()
        {
            ProjectData data = new ProjectData();
            // 50 is below the lower bound, so the stored value becomes 200, and that change sets
            // Dirty.
            data.DevicePollingDelay = 50;
            Assert.Equal(200, data.DevicePollingDelay);
            Assert.True(data.Dirty);

            data.Dirty = false;
            // Assigning the value already held leaves Dirty false, so marking follows a real
            // change rather than any assignment.
            data.DevicePollingDelay = 200;
            Assert.False(data.Dirty);
            // 9000 is above the upper bound and reads back as 5000.
            data.DevicePollingDelay = 9000;
            Assert.Equal(5000, data.DevicePollingDelay);
        }

        [Fact]
        public void ProvisioningSetupNeedsALocalIpAndInIpervoiceModeAServer()
        {
            ProjectData data = new ProjectData();
            // A new project has no local IP yet, so setup is invalid.
            Assert.False(data.IsProvisioningSetupValid);
            data.LocalNetworkIP = "127.0.0.1";
            Assert.True(data.IsProvisioningSetupValid);
            data.IpervoiceProvisioning = true;
            // Ipervoice mode adds the server requirement, so setup stays invalid until a server is
            // set.
            Assert.False(data.IsProvisioningSetupValid);
            data.ProvisioningServer = "127.0.0.1";
            Assert.True(data.IsProvisioningSetupValid);
        }

        [Fact]
        public void SavedProjectHoldsThePlantSettingsAndEachDeviceSelection()
        {
            string dir = Path.Combine(Path.GetTempPath(), "DorroVanProjectTest");
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "Site.dvp");
                ProjectsManager projects = new ProjectsManager();
                // NewProject is expected to create the project file on disk at once.
                Assert.True(projects.NewProject(file));
                Assert.True(File.Exists(file));

                projects.Data.LocalNetworkIP = "127.0.0.1";
                projects.Data.IpervoiceProvisioning = true;
                projects.Data.DevicePollingDelay = 700;
                DeviceDescriptor selected = new DeviceDescriptor();
                selected.MacAddr = "00:11:22:33:44:55";
                selected.Checked = true;
                DeviceDescriptor other = new DeviceDescriptor();
                other.MacAddr = "00:11:22:33:44:66";
                // A device without a MAC is not saved.
                Assert.True(projects.SaveProject(new List<DeviceDescriptor> { selected, other, new DeviceDescriptor() }));
                // A successful save clears Dirty.
                Assert.False(projects.Data.Dirty);

                string content = Path.Combine(dir, "content");
                // The project file is a zip archive, so its entries are extracted beside it for
                // inspection.
                Assert.True(Utils.ZipExtract(file, content, ""));
                Assert.True(File.Exists(Path.Combine(content, "M")));
                XmlDocument info = new XmlDocument();
                info.Load(Path.Combine(content, "I"));
                XmlNode plant = info.DocumentElement.SelectSingleNode("PLANT");
                Assert.Equal("127.0.0.1", plant.Attributes["Nic"].Value);
                Assert.Equal("IPERVOICE", plant.Attributes["ProvisioningMode"].Value);
                Assert.Equal("700", plant.Attributes["DevPollingDelay"].Value);
                XmlNodeList devices = info.DocumentElement.SelectNodes("DEVICE");
                // Only the two devices with a MAC are written, in list order, and Checked is
                // written as the text of the bool.
                Assert.Equal(2, devices.Count);
                Assert.Equal("00:11:22:33:44:55", devices[0].Attributes["Mac"].Value);
                Assert.Equal("True", devices[0].Attributes["Checked"].Value);
                Assert.Equal("False", devices[1].Attributes["Checked"].Value);
            }
            finally
            {
                // The recursive delete removes the project file and the extracted entries even
                // when an assert fails.
                Directory.Delete(dir, true);
            }
        }
    }
}
