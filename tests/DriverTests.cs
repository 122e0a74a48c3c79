/*
 * Exercises the main window's driver actions end to end. These are installing a ticked Windows
 * Update offer, a pasted official ZIP, vendor catalog packages for other machines, and a local INF
 * and folder. The tests also cover backup and restore, a restore point, the list views and the
 * download-only path. Each outcome is checked in the form's report, log and grid fields or in the
 * newest history entry, and often again in the machine file or a fresh Core.Scan.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static FenvaVio.Tests.Harness;

namespace FenvaVio.Tests
{
    /// <summary>The Drivers page and the offline and recovery actions of the window.</summary>
    public class DriverTests
    {
        [Fact]
        public void InstallSelectedMakesTheMissingDeviceWorkAndRecordsIt()
        {
            Pc();
            OnWindow(form =>
            {
                Do(form, () => Call(form, "FindDrivers"));
                var grid = Field<DataGridView>(form, "updates");
                // The first list holds just the two devices that the scan report gives problem
                // code 28.
                Assert.Equal(new[] { "Ethernet Controller", "Network Controller" }, grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value));
                Call(form, "SelectRecommended");
                // SelectRecommended ticks only Network Controller. Ethernet has no verified
                // package, so its tick cell stays null rather than false.
                Assert.Equal(new object[] { null, true }, grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value));
                // Apply with true installs; with false, as in the download test below, it only
                // downloads.
                Do(form, () => Call(form, "Apply", true));
                var report = Field<HardwareReport>(form, "report");
                Assert.Equal(0, report.Devices.Single(d => d.Name == "Network Controller").ProblemCode);
                Assert.Contains("Network Controller: The formerly missing device is now working (driver 3.3.0.908).", Field<TextBox>(form, "logBox").Text);
                var entry = new HistoryStore(HistoryStore.DefaultPath).Load().First();
                Assert.Equal("Installing 1 selected driver package(s)", entry.Operation);
                Assert.Equal("Driver installation reported success — rescan to verify", entry.Outcome);
                Assert.True(Directory.Exists(entry.BackupFolder));
                // The history entry keeps the reports from before and after the install: code 28,
                // then 0.
                Assert.Equal(28, entry.Before.Devices.Single(d => d.Name == "Network Controller").ProblemCode);
                Assert.Equal(0, entry.After.Devices.Single(d => d.Name == "Network Controller").ProblemCode);
                // The driver store gets its first package, named oem1.inf, because
                // Machine.AddToStore numbers packages as the store's count plus one (0 + 1).
                Assert.Contains("\"Published\":\"oem1.inf\",\"Original\":\"update.inf\"", Harness.Machine());
            });
        }

        [Fact]
        public void PastedOfficialZipInstallsOnTheSelectedDevice()
        {
            Pc();
            OnWindow(form =>
            {
                Do(form, () => Call(form, "FindDrivers"));
                var grid = Field<DataGridView>(form, "updates");
                // Row 0 is Ethernet Controller, in the order asserted by the install test above,
                // the device the pasted ZIP is meant for.
                grid.CurrentCell = grid.Rows[0].Cells[1];
                // Every text box in the source dialog gets the MSI LAN ZIP URL, and the device
                // must then work at version 1125.28.1021.2024.
                Do(form, () => Call(form, "SelectedDriverSource"), dialog => { foreach (var box in All(dialog).OfType<TextBox>()) box.Text = "https://download.msi.com/dvr_exe/mb/realtek_pcie_2.5g_lan_w11.zip"; return true; });
                var ethernet = Field<HardwareReport>(form, "report").Devices.Single(d => d.Name == "Ethernet Controller");
                Assert.Equal(0, ethernet.ProblemCode);
                Assert.Equal("1125.28.1021.2024", ethernet.Version);
                Assert.Equal("Installing manufacturer driver for Ethernet Controller", new HistoryStore(HistoryStore.DefaultPath).Load().First().Operation);
            });
        }
    
        /// <summary>
        /// For the given machine name, checks that the first driver row's catalog package has the
        /// expected ID and installs it from its source. It then returns the report's only device,
        /// so Single fails if that machine has more than one device.
        /// </summary>
        static Device InstallCatalogPackage(string pc, string package)
        {
            Pc(pc); Device device = null;
            OnWindow(form =>
            {
                Do(form, () => Call(form, "FindDrivers"));
                var grid = Field<DataGridView>(form, "updates");
                Assert.Equal(package, ((DriverAction)grid.Rows[0].Tag).Vendor.Id);
                grid.CurrentCell = grid.Rows[0].Cells[1];
                Do(form, () => Call(form, "SelectedDriverSource"));
                device = Field<HardwareReport>(form, "report").Devices.Single();
            });
            return device;
        }

        [Fact]
        public void AsusCatalogZipInstallsItsInf()
        {
            Assert.Equal("1125.27.50.919", InstallCatalogPackage("asus", "asus-realtek-lan-1125.27.50.919-win11").Version);
        }

        [Fact]
        public void HpCatalogInstallerRunsAfterItsSignatureIsVerified()
        {
            var device = InstallCatalogPackage("hp", "hp-pro-mini-400-g9-intel-ethernet-sp156586");
            Assert.Equal(0, device.ProblemCode);
            Assert.Equal("13.0.14.0", device.Version);
        }
    
        /// <summary>An extracted official package for the stand-in PC's Ethernet controller.</summary>
        static string EthernetPackage()
        {
            string folder = Temp("package"); Directory.CreateDirectory(Path.Combine(folder, "x64"));
            // DriverVer sets 1125.28.1021.2024, the version the local INF and folder tests expect.
            File.WriteAllText(Path.Combine(folder, "x64", "rt25.inf"), "[Version]\r\nClass=Net\r\nProvider=%Realtek%\r\nDriverVer=10/21/2024,1125.28.1021.2024\r\n[Realtek.NTamd64]\r\n%Lan%=Install, PCI\\VEN_10EC&DEV_8125&SUBSYS_7D781462&REV_05\r\n[Strings]\r\nRealtek=\"Realtek\"\r\nLan=\"Realtek 2.5GbE\"\r\n");
            return folder;
        }
        static Device Ethernet(MainForm form) { return Field<HardwareReport>(form, "report").Devices.Single(d => d.Name == "Ethernet Controller"); }

        [Fact]
        public void LocalInfPackageInstallsThroughPnputil()
        {
            Pc(); string inf = Path.Combine(EthernetPackage(), "x64", "rt25.inf");
            OnWindow(form =>
            {
                Do(form, () => Call(form, "InstallInf"), Choose(inf));
                Assert.Equal(0, Ethernet(form).ProblemCode);
                Assert.Equal("Installing local INF package", new HistoryStore(HistoryStore.DefaultPath).Load().First().Operation);
            });
        }

        [Fact]
        public void DriverFolderBackupIsVerifiedAndRestored()
        {
            string machine = Pc(), package = EthernetPackage(), usb = Temp("usb"); Directory.CreateDirectory(usb);
            OnWindow(form =>
            {
                // Installing the folder must bring Ethernet to the INF's version, so the backup
                // taken next holds exactly that one INF.
                Do(form, () => Call(form, "InstallFolder"), Choose(package));
                Assert.Equal("1125.28.1021.2024", Ethernet(form).Version);
                Do(form, () => Call(form, "BackupDrivers"), Choose(usb));
                string backup = Directory.GetDirectories(usb).Single();
                Assert.Equal("PRO B650-VC WIFI (MS-7D78)", DriverBackup.Verify(backup).BoardProduct);
                Assert.Single(Directory.GetFiles(backup, "*.inf", SearchOption.AllDirectories));
                // After Harness.Device writes 43 as the device's ConfigManagerErrorCode, a rescan
                // must show that failure in the window before the restore runs.
                Harness.Device(machine, "Ethernet Controller", "ConfigManagerErrorCode", 43);
                Do(form, () => Call(form, "Scan"));
                Assert.Equal(43, Ethernet(form).ProblemCode);
                Do(form, () => Call(form, "RestoreBackup"), Choose(backup));
                // The restore is checked with Core.Scan rather than the form's report field.
                Assert.Equal(0, Core.Scan().Devices.Single(d => d.Name == "Ethernet Controller").ProblemCode);
                Assert.Equal("Installing verified backup", new HistoryStore(HistoryStore.DefaultPath).Load().First().Operation);
            });
        }

        [Fact]
        public void CreateRestorePointRecordsOne()
        {
            Pc();
            OnWindow(form => Do(form, () => Call(form, "CreateRestorePoint")));
            Assert.Contains("\"Description\": \"FenvaVio - before driver changes\"", Harness.Machine());
        }
    
        [Fact]
        public void ViewsListMissingOptionalAndOtherCategoryActions()
        {
            Pc();
            OnWindow(form =>
            {
                Do(form, () => Call(form, "FindDrivers"));
                var grid = Field<DataGridView>(form, "updates"); var view = Field<CategoryPicker>(form, "driverView");
                // Each row becomes device/tick/action: the tick is the checkbox value, or "none"
                // when it is null, and the action is column 5.
                Func<string[]> rows = () => grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[1].Value + "/" + (r.Cells[0].Value ?? "none") + "/" + r.Cells[5].Value).ToArray();
                // View 1 lists only the optional NVIDIA offer. View 2, with other devices shown,
                // must list all four actions, including System Firmware, in the asserted order.
                view.SelectedIndex = 1;
                Assert.Equal(new[] { "NVIDIA GeForce RTX 4060/False/Details" }, rows());
                Field<CheckBox>(form, "otherDevices").Checked = true; view.SelectedIndex = 2;
                Assert.Equal(new[] { "Ethernet Controller/none/Official ZIP", "Network Controller/False/Details", "System Firmware/none/Details", "NVIDIA GeForce RTX 4060/False/Details" }, rows());
            });
        }

        [Fact]
        public void ClickedOfferIsDownloadedWithoutInstallingAndAnotherClickUnticksIt()
        {
            Pc();
            OnWindow(form =>
            {
                Do(form, () => Call(form, "FindDrivers"));
                Field<CategoryPicker>(form, "driverView").SelectedIndex = 1;
                var grid = Field<DataGridView>(form, "updates"); var summary = Field<Label>(form, "selectionSummary");
                // Clicking cell 0,0 ticks the only row; the summary counts the selected rows and
                // all driver actions in the view.
                Click(grid, 0, 0);
                Assert.Equal("1 selected  ·  1 driver actions", summary.Text);
                Do(form, () => Call(form, "Apply", false));
                Assert.Contains("RESULT: Downloaded to this PC", Field<TextBox>(form, "logBox").Text);
                Click(grid, 0, 0);
                Assert.Equal("0 selected  ·  1 driver actions", summary.Text);
            });
            // After the window closes, the NVIDIA offer is downloaded but the device still reports
            // 32.0.15.6094, not the offer's 32.0.15.6614, so Apply(false) did not install it.
            Assert.Equal("NVIDIA - Display - 32.0.15.6614", Core.SearchUpdates(s => { }).Single(u => u.Downloaded).Title);
            Assert.Equal("32.0.15.6094", Core.Scan().Devices.Single(d => d.Name == "NVIDIA GeForce RTX 4060").Version);
        }

        [Fact]
        public void SetupNetworkStageTicksOnlyMissingNetworkPackages()
        {
            Pc();
            OnWindow(form =>
            {
                // At priority 1 only the missing network package is ticked; the optional display
                // package is left unticked.
                Do(form, () => Call(form, "FindDriversWithPriority", 1));
                Assert.Equal(new[] { "Network Controller" }, Field<DataGridView>(form, "updates").Rows.Cast<DataGridViewRow>().Where(r => Equals(r.Cells[0].Value, true)).Select(r => (string)r.Cells[1].Value));
            });
        }
    }
}
