/*
 * Builds the main form's verification tab, the driver backup and restore steps, the BIOS guide and
 * download dialogs, and the form's shown and closing handlers. Scans and installs run through
 * Work, which takes a step that fills captured locals and a follow-up that reads them to update
 * controls. Verification compares a fresh scan with the first entry of the saved history. A backup
 * is exported, sealed and verified before installation. A restore re-verifies its hashes and
 * checks the model before it installs anything. The BIOS dialogs only open support pages or save a
 * download kit. The busy flag blocks closing and holds back the automatic update check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Windows.Forms;

namespace FenvaVio
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the page around the shared verificationDetails box in row 1, with the buttons in
        /// row 2. "Open history" jumps straight to tab index 8 and does not scan.
        /// </summary>
        private void VerificationTab()
        {
            var page = Page("Verify changes", "Rescan after installation or restart. This view reports observed versions and device errors without assuming an update succeeded.");
            verificationDetails.Dock = DockStyle.Fill; verificationDetails.Multiline = true; verificationDetails.ReadOnly = true;
            verificationDetails.WordWrap = true; verificationDetails.ScrollBars = ScrollBars.Vertical; verificationDetails.BorderStyle = BorderStyle.None;
            verificationDetails.Text = "Choose Verify this PC to compare current hardware with the most recent saved change attempt.";
            page.Controls.Add(verificationDetails, 0, 1);
            var buttons = Bar(); buttons.Controls.Add(ActionButton("Verify this PC", VerifyChanges));
            buttons.Controls.Add(ActionButton("Open history", delegate { tabs.SelectedIndex = 8; }));
            page.Controls.Add(buttons, 0, 2);
        }

        /// <summary>
        /// Always starts with a header of board, BIOS and problem-device count. It then stops early
        /// if there is no earlier report or the model differs. Otherwise it reports boot change,
        /// firmware status and the detailed comparison.
        /// </summary>
        public static string VerificationText(HistoryEntry last, HardwareReport current)
        {
            // A device counts as needing attention when ProblemCode is anything but 0. The
            // trailing empty string gives a blank line before the comparison text.
            var lines = new List<string> { "CURRENT PC · " + current.BoardProduct, "BIOS: " + current.BiosVersion, "Devices needing attention: " + current.Devices.Count(d => d.ProblemCode != 0), "" };
            // Both a missing history entry and an entry with no Before report end here, so only
            // the current-state header is shown.
            if (last == null || last.Before == null) { lines.Add("No earlier change report is available. Current hardware was scanned; no installation outcome is certified."); return string.Join("\r\n", lines); }
            // Either the board product or the system model differing is enough to skip the
            // comparison, since versions across models mean nothing.
            if (last.Before.BoardProduct != current.BoardProduct || last.Before.SystemModel != current.SystemModel) { lines.Add("The saved report is for a different model. A comparison was not performed."); return string.Join("\r\n", lines); }
            // A restart counts only when both boot ids are present and differ. Before "A" and now
            // "B" gives true, but an empty id on either side gives false, so an unknown boot is
            // never read as a restart.
            bool rebooted = !string.IsNullOrEmpty(last.Before.BootId) && !string.IsNullOrEmpty(current.BootId) && last.Before.BootId != current.BootId;
            lines.Add("Last attempt: " + last.Operation + " · " + last.Outcome); lines.Add(rebooted ? "A Windows restart was observed." : "No new boot was verified since that report.");
            // This branch runs only when Operation matches this exact text. The "changed" message
            // needs both a restart and a different BIOS string; any other combination says
            // completion is unverified.
            if (last.Operation == "Downloading and staging firmware") lines.Add(rebooted && last.Before.BiosVersion != current.BiosVersion ? "BIOS version changed after restart. Compare the displayed version with the manufacturer's intended release." : "BIOS completion is not verified. A staged package may still need a restart, may target another device, or may not have applied.");
            lines.Add(CompareReports(last.Before, current)); return string.Join("\r\n", lines);
        }

        private void VerifyChanges()
        {
            if (!Local()) return;
            // The follow-up reads cur and note, so it relies on the first delegate having assigned
            // them. The first history entry is taken as the most recent attempt, and the view then
            // switches to tab index 11.
            HardwareReport cur = null; string note = ""; Work("Verifying current hardware", delegate { cur = Core.Scan(); note = VerificationText(history.Load().FirstOrDefault(), cur); }, delegate { SetReport(cur, false); verificationDetails.Text = note; tabs.SelectedIndex = 11; });
        }

        /// <summary>
        /// Either returns true or throws; no path returns false. Each backup gets its own folder
        /// named by a fresh GUID, so repeated backups never overwrite each other.
        /// </summary>
        private bool PrepareDriverBackup()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriVioStudio", "FenvaVio", "Backups", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder); Log("Backing up third-party driver packages before installation..."); int code;
            Log(Core.ExportDrivers(folder, out code));
            // Throws before any installation starts. The message carries the folder so partial
            // export files can be found.
            if (code != 0) throw new InvalidOperationException("Windows could not complete the backup. Driver installation was not started. Partial files: " + folder);
            // Verify runs right after Seal, so a backup that fails its own check throws before
            // currentOperation records the folder. The folder is only recorded when an operation
            // is in progress.
            Core.Export(Core.Scan(), Path.Combine(folder, "hardware-report.json")); DriverBackup.Seal(folder); DriverBackup.Verify(folder); if (currentOperation != null) currentOperation.BackupFolder = folder; Log("Driver backup verified: " + folder); return true;
        }

        private void RestoreBackup()
        {
            // Stops unless both the Local and Admin checks pass.
            if (!Local() || !Admin()) return;
            using (var dialog = new FolderBrowserDialog { Description = "Choose a FenvaVio driver backup with backup-manifest.json" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return; var folder = dialog.SelectedPath; HardwareReport saved = null;
                // Three checks must pass before anything is offered. The manifest hashes must
                // verify and return the saved report, at least one .inf must exist in any
                // subfolder, and the saved model must match a fresh scan.
                Work("Verifying driver backup", delegate {
                    saved = DriverBackup.Verify(folder);
                    if (!Directory.GetFiles(folder, "*.inf", SearchOption.AllDirectories).Any()) throw new InvalidOperationException("This backup contains no exported third-party drivers to restore.");
                    var current = Core.Scan(); if (saved.BoardProduct != current.BoardProduct || saved.SystemModel != current.SystemModel) throw new InvalidOperationException("This backup's model does not match the current PC.");
                }, delegate { BeginInvoke(new Action(delegate {
                    if (!Confirm("The backup hashes match its manifest. Restore matching drivers for " + saved.BoardProduct + "?\n\nWindows validates compatibility and may keep a preferred installed version. This does not force a downgrade. Your current drivers will be backed up first.")) return;
                    // BeforeInstall returning false ends the step silently. The folder is verified
                    // again right before installing, so files changed after the first check are
                    // caught. Exit code 3010 is treated as success that needs a restart, and any
                    // other non-zero code throws.
                    Work("Installing verified backup", delegate { if (!BeforeInstall()) return; DriverBackup.Verify(folder); int code = Core.InstallDirectory(folder, Log); if (code == 3010) Log("RESTART REQUIRED. Restart manually after saving work."); else if (code != 0) throw new InvalidOperationException("Windows reported an incomplete restore. See Activity."); }, delegate { tabs.SelectedIndex = 11; });
                })); });
            }
        }

        private void VendorBiosGuide()
        {
            // Without a scanned report there is no model to show, so the guide does not open.
            if (report == null) return;
            using (var dialog = new Form { Text = "Manufacturer BIOS update", Size = new Size(900, 740), MinimumSize = new Size(720, 580), AutoScaleDimensions = new SizeF(96, 96), AutoScaleMode = AutoScaleMode.Dpi, Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), StartPosition = FormStartPosition.CenterParent })
            {
                var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(18) };
                // Gives every child the same width so wrapped text reflows: the client width less
                // 58, never below 200. A client width of 884 gives 826, and 220 gives 200. Setting
                // minimum and maximum to that width pins it.
                Action fit = () => { var w = Math.Max(200, body.ClientSize.Width - 58); foreach (Control c in body.Controls) { c.MaximumSize = new Size(w, 0); c.MinimumSize = new Size(w, 0); c.Width = w; } };
                // Runs on resize and on each add, so controls added later are sized too.
                body.SizeChanged += delegate { fit(); }; body.ControlAdded += delegate { fit(); };
                body.Controls.Add(new WrapText { Text = report.BoardProduct + "\nInstalled BIOS: " + report.BiosVersion, Font = new Font("Segoe UI Semibold", 16f) });
                body.Controls.Add(new WrapText { Text = "1 · Choose the exact release\nOpen the official support page. Confirm the PC or board model and physical revision, read release notes and required intermediate versions. A newer date alone does not prove you need the update." });
                // An empty string from BoardUrl means no link is mapped, and a message is shown
                // instead of opening anything.
                body.Controls.Add(ActionButton("Open official support", delegate { var u = Core.BoardUrl(report); if (u != "") Open(u); else MessageBox.Show(dialog, "No verified support link is mapped for this model."); }));
                body.Controls.Add(new WrapText { Text = "2 · Download and prepare\nFor the matched MSI revision, FenvaVio can save a direct official BIOS ZIP into a preparation kit. Release compatibility still requires your confirmation on MSI's page. Extract to a separate folder and follow MSI's USB instructions." });
                // The download button stays disabled unless the report matches the exact MSI
                // profile.
                Button download = ActionButton("Prepare MSI BIOS download", DownloadVendorBios); download.Enabled = VendorFirmware.ExactMsi(report); body.Controls.Add(download);
                body.Controls.Add(new WrapText { Text = "3 · Install with the supported method\nFor MSI M-FLASH, restart into BIOS and follow MSI's instructions to select the exact file. Keep stable power and do not interrupt flashing. FenvaVio does not silently flash an arbitrary vendor file or force a downgrade." });
                body.Controls.Add(ActionButton("Read MSI M-FLASH guide", delegate { Open("https://www.msi.com/support/technical_details/MB_BIOS_Update"); }));
                body.Controls.Add(new WrapText { Text = "4 · Verify after restart\nOpen FenvaVio, refresh the PC report, and compare the BIOS version with the intended release. Keep your recovery key and backups accessible." });
                dialog.Controls.Add(body); theme.Apply(dialog, theme.Light, false); dialog.ShowDialog(this);
            }
        }

        private void DownloadVendorBios()
        {
            // Checked again here as well as through the disabled button, so a mismatched report
            // throws before any dialog opens.
            if (!VendorFirmware.ExactMsi(report)) throw new InvalidOperationException("This preparation profile is only mapped to the exact MSI model and revision shown.");
            using (var dialog = new Form { Text = "Official MSI BIOS download", Size = new Size(860, 500), MinimumSize = new Size(720, 440), AutoScaleDimensions = new SizeF(96, 96), AutoScaleMode = AutoScaleMode.Dpi, Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), StartPosition = FormStartPosition.CenterParent })
            {
                var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 4 };
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                layout.Controls.Add(new WrapText { Text = "Paste the direct MSI BIOS ZIP link from the exact PRO B650-VC WIFI support page." }, 0, 0);
                var link = new TextBox { Dock = DockStyle.Fill }; layout.Controls.Add(link, 0, 1);
                var agree = new CheckBox { Text = "I confirmed this release is for the exact board and revision, including any intermediate-version requirements.", Dock = DockStyle.Fill }; layout.Controls.Add(agree, 0, 2);
                // The OK button stays disabled until the box is ticked, so the dialog can only
                // return OK after confirmation.
                var bar = new AutoBar(); var yes = new Button { Text = "Choose download folder", AutoSize = true, Enabled = false, DialogResult = DialogResult.OK }; agree.CheckedChanged += delegate { yes.Enabled = agree.Checked; }; bar.Controls.Add(yes);
                var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel }; bar.Controls.Add(cancel); layout.Controls.Add(bar, 0, 3); dialog.Controls.Add(layout); dialog.CancelButton = cancel; theme.Apply(dialog, theme.Light, false);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                Uri uri;
                // The pasted text must parse as an absolute URI and pass MsiDownload. Anything
                // else throws before a folder is chosen.
                if (!Uri.TryCreate(link.Text.Trim(), UriKind.Absolute, out uri) || !VendorFirmware.MsiDownload(uri)) throw new InvalidDataException("Use an official MSI motherboard BIOS ZIP URL from download.msi.com or download-2.msi.com.");
                using (var folders = new FolderBrowserDialog { Description = "Choose a folder for the MSI BIOS preparation kit" })
                {
                    if (folders.ShowDialog(this) != DialogResult.OK) return;
                    // A GUID subfolder keeps each kit separate. Target captures the current report
                    // so the Work step uses the report seen when the user confirmed.
                    string destination = Path.Combine(folders.SelectedPath, "FenvaVio-BIOS-" + Guid.NewGuid().ToString("N")); var target = report;
                    // Creates the kit, adds the download, then logs the kit check. The success
                    // message only appears after all three steps.
                    Work("Downloading official MSI BIOS package", delegate { RescueKit.Create(destination, target, Application.ExecutablePath); RescueKit.AddDownload(destination, uri.AbsoluteUri, Log); Log(RescueKit.Verify(destination)); }, delegate { MessageBox.Show(this, "BIOS ZIP downloaded and transfer hashes recorded:\n\n" + destination + "\n\nNo firmware was installed. Extract to a separate folder and follow the exact MSI M-FLASH procedure, then rescan after restart.", "BIOS preparation"); });
                }
            }
        }

        private void BiosAdvanced()
        {
            using (var dialog = new Form { Text="BIOS technical details", Font=Font, Size=new Size(900,680), MinimumSize=new Size(720,560), AutoScaleDimensions=new SizeF(96,96), AutoScaleMode=AutoScaleMode.Dpi, Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath), StartPosition=FormStartPosition.CenterParent })
            {
                var layout = new TableLayoutPanel { Dock=DockStyle.Fill, RowCount=2, ColumnCount=1, Padding=new Padding(16) }; layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                biosDetails.Dock=DockStyle.Fill; biosDetails.ReadOnly=true; biosDetails.Multiline=true; biosDetails.ScrollBars=ScrollBars.Vertical; layout.Controls.Add(biosDetails,0,0);
                // Disposing the dialog disposes its child controls. Removing the shared
                // biosDetails on closing keeps it alive for the next time this dialog opens.
                var bar=new AutoBar(); bar.Controls.Add(ActionButton("Check readiness",FirmwareReadiness)); bar.Controls.Add(ActionButton("Hash a file",HashFirmware)); layout.Controls.Add(bar,0,1); dialog.Controls.Add(layout); dialog.FormClosing += delegate { layout.Controls.Remove(biosDetails); }; theme.Apply(dialog, theme.Light, false); dialog.ShowDialog(this);
            }
        }

        private void ScanAgain() { Scan(); }

        private void MainFormClosing(object s, FormClosingEventArgs e)
        {
            // Closing is refused while busy is set, so a running Work step is never cut off by
            // exiting.
            if (busy) { e.Cancel = true; MessageBox.Show(this, "An operation is running. Wait for it to finish before closing.", "Operation in progress"); }
        }

        private void MainFormShown(object s, EventArgs e)
        {
            // Set before scanning or showing a report, so code checking layoutReady sees the form
            // as laid out.
            layoutReady = true;
            StartRestartReminder();
            // Demo mode shows the demo report and returns, skipping both the real scan and the
            // update check.
            if (demo) { SetReport(Demo(), true); return; } Scan();
            // Polls every 5000 ms and skips ticks while busy. The first idle tick stops and
            // disposes the timer, so at most one automatic check runs per showing. It is marked
            // before the check starts.
            if (AppUpdater.Ready && AppUpdater.Automatic && AppUpdater.ShouldAutomaticCheck()) { var timer = new Timer { Interval = 5000 }; timer.Tick += delegate { if (busy) return; timer.Stop(); timer.Dispose(); AppUpdater.MarkAutomaticCheck(); CheckAppUpdates(true); }; timer.Start(); }
        }
    }
}
