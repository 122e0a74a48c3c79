/*
 * Drives MainForm on the harness's single STA thread, and each test starts from a fresh machine
 * file and a shown window after its first scan. Private members are reached by reflection through
 * Call and Field. Do pumps messages until the window is idle and answers every dialog, and Choose
 * supplies file or folder paths. Results are read from the form's controls, the machine file, the
 * history store and the settings files under local app data. The preview test instead runs the
 * executable in its own process and samples the PNG files it writes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static FenvaVio.Tests.Harness;

namespace FenvaVio.Tests
{
    /// <summary>The window's own jobs: busy state, history, notices, apps, offline kit, previews.</summary>
    public class WindowTests
    {
        [Fact]
        public void BusyStateBlocksActionsUntilTheWorkEnds()
        {
            Pc();
            OnWindow(form =>
            {
                var actions = Field<System.Collections.Generic.List<Button>>(form, "actions");
                // Call returns as soon as the scan has started, so busy, the disabled buttons and
                // the visible progress bar are checked before Wait pumps messages; after Wait,
                // every button must be enabled again and the bar hidden.
                Call(form, "FindDrivers");
                Assert.True(Field<bool>(form, "busy") && actions.All(b => !b.Enabled) && Field<ProgressBar>(form, "progress").Visible);
                Wait(form);
                Assert.True(actions.All(b => b.Enabled) && !Field<ProgressBar>(form, "progress").Visible);
            });
        }

        [Fact]
        public void HistoryPageComparesExportsAndClearsRecords()
        {
            Pc(); string export = Temp("history.txt"), inf = Path.Combine(Directory.CreateDirectory(Temp("package")).FullName, "lan.inf");
            // The INF's hardware ID is expected to match the Ethernet controller in the machine
            // file, so installing it clears that device's problem code.
            File.WriteAllText(inf, "[Version]\r\nProvider=%R%\r\nDriverVer=01/01/2025,2.0.0.1\r\n[Models]\r\n%D%=Install, PCI\\VEN_10EC&DEV_8125&SUBSYS_7D781462\r\n[Strings]\r\nR=\"Realtek\"\r\nD=\"LAN\"\r\n");
            OnWindow(form =>
            {
                Do(form, () => Call(form, "InstallInf"), Choose(inf));
                var grid = Field<DataGridView>(form, "historyGrid");
                Assert.Equal("Installing local INF package", grid.Rows[0].Cells[1].Value);
                // Selecting the first record fills historyDetails.
                grid.CurrentCell = grid.Rows[0].Cells[0];
                var details = Field<TextBox>(form, "historyDetails").Text;
                Assert.Contains("Ethernet Controller: problem code 28 -> 0", details);
                // Tab 8 shows the history page, and its button bar is found under the grid's
                // grandparent.
                Field<TabControl>(form, "tabs").SelectedIndex = 8; var bar = All(grid.Parent.Parent).OfType<Button>().ToList();
                Do(form, () => bar.Single(b => b.Text == "Export details").PerformClick(), Choose(export));
                // The export must equal the details text exactly.
                Assert.Equal(details, File.ReadAllText(export));
                Do(form, () => bar.Single(b => b.Text == "Clear history").PerformClick());
                Assert.Equal(0, grid.Rows.Count);
                // Clearing must empty both the grid and the store at the default path.
                Assert.Empty(new HistoryStore(HistoryStore.DefaultPath).Load());
            });
        }

        [Fact]
        public void AboutPageKeepsUpdatesOffForAnUnsignedBuildAndExportsTheNotice()
        {
            Pc(); string export = Temp("notice.txt");
            OnWindow(form =>
            {
                // Do records the dialog text in Dialogs as "title: text", and the assertion reads
                // the newest entry.
                Do(form, () => Call(form, "CheckAppUpdates"));
                Assert.Contains("Update checks require a valid publisher signature", Dialogs.Last());
                var automatic = All(form).OfType<CheckBox>().Single(c => c.Text == "Check automatically for FenvaVio updates");
                // Flipping the box must update AppUpdater.Automatic and write "true" or "false" to
                // automatic-updates.txt at once.
                automatic.Checked = !automatic.Checked;
                Assert.Equal(automatic.Checked, AppUpdater.Automatic);
                Assert.Equal(automatic.Checked ? "true" : "false", File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriVioStudio", "FenvaVio", "automatic-updates.txt")));
                // Tab 7 holds the legal notice export.
                Field<TabControl>(form, "tabs").SelectedIndex = 7;
                Do(form, () => All(form).OfType<Button>().Single(b => b.Text == "Export legal notice").PerformClick(), Choose(export));
                Assert.Equal(LegalContent.Text, File.ReadAllText(export));
            });
        }

        [Fact]
        public void AppsPageChecksAndUpdatesThroughWinget()
        {
            Pc();
            OnWindow(form =>
            {
                var grid = Field<DataGridView>(form, "appGrid");
                // The row is picked by the package ID in the second column, not by display name.
                grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[1].Value == "7zip.7zip").Cells[0];
                // With false the app is only checked and the output goes to appDetails; with true
                // it is updated, which changes the version in the machine file and adds the newest
                // history record.
                Do(form, () => Call(form, "CheckOptionalApp", false));
                Assert.Contains("7zip.7zip             24.08", Field<TextBox>(form, "appDetails").Text);
                Do(form, () => Call(form, "CheckOptionalApp", true));
                Assert.Contains("\"7zip.7zip\": \"24.09\"", Harness.Machine());
                Assert.Equal("Updating app · 7-Zip", new HistoryStore(HistoryStore.DefaultPath).Load().First().Operation);
            });
        }

        [Fact]
        public void RescueKitGetsAnOfficialDownloadThatVerifies()
        {
            Pc(); string usb = Temp("usb"); Directory.CreateDirectory(usb);
            OnWindow(form =>
            {
                Do(form, () => Call(form, "CreateRescueKit"), Choose(usb));
                // CreateRescueKit makes exactly one subfolder in the chosen folder, and that
                // subfolder is the kit.
                string kit = Directory.GetDirectories(usb).Single();
                // The URL dialog is filled by hand, and every other dialog, such as the kit folder
                // picker, is passed on to Choose.
                Do(form, () => Call(form, "AddRescueDownload"), dialog => { if (dialog.Text != "Add an official driver download") return Choose(kit)(dialog); All(dialog).OfType<TextBox>().Single().Text = "https://download.msi.com/dvr_exe/mb/realtek_pcie_2.5g_lan_w11.zip"; return true; });
                Do(form, () => Call(form, "VerifyRescueKit"), Choose(kit));
                // Substring strips the "title: " prefix that Answer adds to each dialog entry.
                Assert.StartsWith("4 file(s) match the saved sizes and hashes", Dialogs.Last().Substring("Rescue kit verification: ".Length));
            });
        }

        [Fact]
        public void LightModeIsSavedAndRestored()
        {
            Pc();
            Ui(() =>
            {
                // Two windows open in turn on the same UI job, so the second one reads the theme
                // that the first one saved.
                using (var form = Window()) Do(form, () => Call(form, "ToggleTheme"));
                // Toggling back leaves dark mode saved, so LoadLight is false afterwards and later
                // tests start dark.
                using (var form = Window()) { Assert.True(Field<ThemeManager>(form, "theme").Light); Do(form, () => Call(form, "ToggleTheme")); }
            });
            Assert.False(ThemeManager.LoadLight());
        }

        [Fact]
        public void DeviceManagerOpensThroughTheShell()
        {
            Pc();
            OnWindow(form => Call(form, "Open", "devmgmt.msc"));
            // The shell call finishes outside the window, so the machine file is polled up to 50
            // times at 100 ms, about five seconds in all.
            for (int i = 0; i < 50 && !Harness.Machine().Contains("devmgmt.msc"); i++) System.Threading.Thread.Sleep(100);
            Assert.Contains("\"Tool\": \"devmgmt.msc\"", Harness.Machine());
        }

        /// <summary>
        /// Samples a 40 by 40 grid of 1600 points scaled to the image size; for an 800 px wide
        /// image, i = 41 maps to column 1, x = 1 * 800 / 40 = 20, and to row 1.
        /// </summary>
        static Color[] Pixels(string png) { using (var image = new Bitmap(png)) return Enumerable.Range(0, 1600).Select(i => image.GetPixel(i % 40 * image.Width / 40, i / 40 * image.Height / 40)).ToArray(); }

        [Fact]
        public void PreviewsShowTheirControlsInDarkAndLight()
        {
            string dark = Temp("dark.png"), light = Temp("light.png"), setup = Temp("setup.png"), review = Temp("review.png");
            // Each preview run must exit with 0 before its PNG is read.
            Assert.Equal(0, Program("--preview", dark, "1"));
            Assert.Equal(0, Program("--preview", light, "1", "light"));
            Assert.Equal(0, Program("--setup-preview", setup));
            Assert.Equal(0, Program("--app-review-preview", review));
            Func<Color[], float> brightness = p => p.Average(c => c.GetBrightness());
            // The dark preview must average below 0.3 brightness and the light preview above 0.6.
            Assert.True(brightness(Pixels(dark)) < 0.3f && brightness(Pixels(light)) > 0.6f);
            // More than eight distinct sampled colours shows controls drawn over the background.
            foreach (var png in new[] { dark, light, setup, review }) Assert.True(Pixels(png).Distinct().Count() > 8, png + " shows more than its background");
        }
    }
}
