/*
 * Drives the main window through its BIOS actions and checks the results. Staging the single
 * firmware offer must record a history entry and a restart notice, and after the restart tool
 * runs, verification must report the new BIOS version. The readiness check and a file hash must
 * fill the technical details. The MSI guide must download a kit into a chosen folder that then
 * verifies. All work on the form runs inside the OnWindow callback.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static FenvaVio.Tests.Harness;

namespace FenvaVio.Tests
{
    /// <summary>The BIOS page: firmware offers, staging, the manufacturer guide and the details.</summary>
    public class BiosTests
    {
        [Fact]
        public void StagedFirmwareIsRecordedAndVerifiedAfterARestart()
        {
            Pc();
            OnWindow(form =>
            {
                Do(form, () => Call(form, "FindDrivers"));
                var offers = Field<DataGridView>(form, "firmwareGrid");
                // Single fails if the search gives no firmware offer or more than one; the 1.A1 in
                // this title is the version that verification must later report.
                Assert.Equal("Micro-Star International Co., Ltd. - Firmware - 1.A1", offers.Rows.Cast<DataGridViewRow>().Single().Cells[0].Value);
                offers.CurrentCell = offers.Rows[0].Cells[0];
                Do(form, () => Call(form, "StageSelectedFirmware"));
                var entry = new HistoryStore(HistoryStore.DefaultPath).Load().First();
                Assert.Equal("Downloading and staging firmware", entry.Operation);
                Assert.Equal("Firmware staged — flash not verified", entry.Outcome);
                Assert.True(entry.RestartRequested);
                Assert.StartsWith("Restart needed", Field<WrapText>(form, "restartNotice").Text);
                // The restart tool must exit with 0 before verification, because a staged firmware
                // offer only changes the BIOS version after a restart; verifying first would not
                // show 1.A1.
                Assert.Equal(0, Run(Path.Combine(Root, "stubs", "bin", "restart-windows"), ""));
                Do(form, () => Call(form, "VerifyChanges"));
                var text = Field<TextBox>(form, "verificationDetails").Text;
                Assert.Contains("BIOS: 1.A1", text);
                Assert.Contains("BIOS version changed after restart", text);
            });
        }

        [Fact]
        public void ReadinessAndHashFillTheTechnicalDetails()
        {
            Pc(); string file = Path.Combine(Root, "stubs", "sites", "download.msi.com", "bios", "mb", "7D78v1A1.zip");
            OnWindow(form =>
            {
                var details = Field<TextBox>(form, "biosDetails");
                Do(form, () => Call(form, "FirmwareReadiness"));
                Assert.Contains("Power: Battery 100% · on external power", details.Text);
                Assert.Contains("Drive encryption: C: protection on", details.Text);
                Assert.Contains("Verdict: no blocking condition found.", details.Text);
                Do(form, () => Call(form, "HashFirmware"), Choose(file));
                Assert.Contains(RescueKit.Hash(file), details.Text);
                Assert.Contains("identity only", details.Text);
            });
        }

        [Fact]
        public void MsiGuideDownloadsAVerifiedPreparationKit()
        {
            Pc(); string usb = Temp("usb"); Directory.CreateDirectory(usb); bool prepared = false, enabled = false;
            OnWindow(form =>
            {
                // One callback handles each dialog in turn. The guide's prepare button is recorded
                // and clicked the first time, and the guide is answered with true when it shows
                // again. The download dialog is filled in, and any other dialog gets the USB
                // folder chosen.
                Do(form, () => Call(form, "VendorBiosGuide"), dialog =>
                {
                    if (dialog.Text == "Manufacturer BIOS update")
                    {
                        if (prepared) return true;
                        var button = All(dialog).OfType<Button>().Single(b => b.Text == "Prepare MSI BIOS download");
                        // BeginInvoke queues the click so it runs after this callback has
                        // returned, not inside it.
                        enabled = button.Enabled; prepared = true; dialog.BeginInvoke(new Action(button.PerformClick)); return null;
                    }
                    if (dialog.Text != "Official MSI BIOS download") return Choose(usb)(dialog);
                    // This URL passes VendorFirmware.MsiDownload: HTTPS on download.msi.com, with
                    // a path under /bios/mb/ ending in .zip.
                    All(dialog).OfType<TextBox>().Single().Text = "https://download.msi.com/bios/mb/7D78v1A1.zip";
                    All(dialog).OfType<CheckBox>().Single().Checked = true;
                    return true;
                });
            });
            Assert.True(enabled);
            // The prepare button must have been enabled, and the one folder created under the USB
            // directory must verify with four matching files.
            Assert.StartsWith("4 file(s) match", RescueKit.Verify(Directory.GetDirectories(usb).Single()));
        }
    }
}
