/*
 * Builds the About and legal tab, refreshes the next-step banner and the selected driver action's
 * details, compares two hardware reports and runs the app update check. The tab's buttons open the
 * notices dialog, export LegalContent.Text and start CheckAppUpdates(false). CompareSnapshot
 * imports an earlier report and passes it with the live report to CompareReports. CompareReports
 * matches devices by instance ID and returns plain text, which CompareSnapshot shows in a modal
 * dialog. An update runs as two Work steps: first a check, then a download and verification, after
 * confirmation and a save dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;

namespace FenvaVio {
    public partial class MainForm : Form {

        /// <summary>
        /// Places the notice text in row 1 and the action bar in row 2 of the layout returned by
        /// Page.
        /// </summary>
        void LegalTab() {
            var p = Page("About & legal", "FenvaVio by TorriVio Studio · 1.0.4\nFree to use. Support and privacy requests are handled through TorriVio Studio.");
            var notice = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Text = "FENVAVIO 1.0.4\r\nby TorriVio Studio\r\n\r\nOfficial updates. Clear decisions.\r\n\r\n" +
                    "Windows hardware, drivers and supported firmware updates in one place.\r\n\r\n" +
                    "Website: www.fenravia.example\r\nSupport: www.fenravia.example/contact/\r\nApp updates: signed TorriVio Studio release channel\r\n\r\n" +
                    "Read the product and privacy notices for implementation details and release limitations.\r\n\r\nThe automatic option checks at most once each day while FenvaVio is open. It never installs an app update without asking you." };
            p.Controls.Add(notice, 0, 1);
            var bar = Bar();
            // Checked is set in the initializer, before the handler is attached on the next line,
            // so loading the saved setting does not call SetAutomatic.
            var automatic = new CheckBox { Text = "Check automatically for FenvaVio updates", AutoSize = true, Checked = AppUpdater.Automatic, Margin = new Padding(4, 8, 14, 0) };
            automatic.CheckedChanged += (s, e) => AppUpdater.SetAutomatic(automatic.Checked);
            bar.Controls.Add(automatic);
            bar.Controls.Add(ActionButton("Check now", CheckAppUpdates));
            bar.Controls.Add(ActionButton("Product & privacy notices", ShowLegalNotices));
            // The exported text is the one the notices dialog shows, LegalContent.Text.
            bar.Controls.Add(ActionButton("Export legal notice", () => {
                // The dialog is disposed after use. Cancelling writes nothing, and WriteAllText
                // replaces any existing file at the chosen path.
                using (var d = new SaveFileDialog { Filter = "Text|*.txt", FileName = "FenvaVio-License-and-Privacy.txt" })
                    if (d.ShowDialog(this) == DialogResult.OK) File.WriteAllText(d.FileName, LegalContent.Text);
            }));
            p.Controls.Add(bar, 0, 2); }

        /// <summary>
        /// Returns early until both the report and the button exist. The banner text is picked by
        /// priority: an imported report first, then the unchecked state, then missing drivers. For
        /// example, a checked, non-imported report with three devices at problem code 28 gives
        /// "NEEDS ATTENTION" with "3 device(s) need a driver".
        /// </summary>
        void UpdateNextStep() {
            if (report == null || nextButton == null) return;
            int needed = report.Devices.Count(d => d.ProblemCode == 28);
            nextStep.Text = imported ? "OFFLINE REPORT\nUse this PC's official source links on a connected computer." :
                !checkedUpdates ? "YOUR NEXT STEP\nCheck official sources to find available driver packages." :
                needed > 0 ? "NEEDS ATTENTION\n" + needed + " device(s) need a driver. Review these first." : "CHECK COMPLETE\nNo missing drivers detected. Review optional offers if needed.";
            // The button label uses the same imported and checkedUpdates tests but has no separate
            // case for missing drivers.
            nextButton.Text = imported ? "Open offline tools" : (checkedUpdates ? "Review drivers" : "Check for updates"); }

        void ShowPackageDetails() {
            // a is null when there is no current row or when its Tag is not a DriverAction.
            var a = updates.CurrentRow == null ? null : updates.CurrentRow.Tag as DriverAction;
            // Counts the ticked rows as Apply reads them. The summary is updated before the early
            // return, so it stays current even with no selection.
            selectionSummary.Text = updates.Rows.Count == 0 ? (checkedUpdates ? "No matching driver actions. This does not prove every vendor driver is current." : "Check for updates to find official packages.") :
                Ticked().Count + " selected  ·  " + updates.Rows.Count + " driver actions";
            if (a == null) { packageDetails.Text = "Select a device to see its installed driver, package and matching information."; return; }
            // A missing version or publisher is shown as placeholder text. An action without an
            // Update points to the vendor source instead of listing an offer.
            packageDetails.Text = a.Device.Name + "\r\n" +
                "Installed: " + (a.Device.Version ?? "No version reported") + "  ·  Publisher: " + (a.Device.Provider ?? "Not reported") + "\r\n" +
                (a.Update == null ? "Next step: open Vendor source to obtain the exact driver package." : "Offered: " + a.Update.Title + "\r\nMatched ID: " + a.Update.HardwareId + "\r\nSource: configured Windows Update service. An offer is not necessarily newer than your installed driver.");
        }

        /// <summary>
        /// Treats before as the earlier report. The model check ignores case, and two null values
        /// count as equal, so reports with neither field set pass it.
        /// </summary>
        public static string CompareReports(HardwareReport before, HardwareReport after) {
            if (!string.Equals(before.BoardProduct, after.BoardProduct, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(before.SystemModel, after.SystemModel, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("These reports describe different PC or motherboard models. Choose a report for this PC.");
            var lines = new List<string>();
            // Plain string comparison is case-sensitive, so "F10" against "f10" is listed as a
            // BIOS change.
            if (before.BiosVersion != after.BiosVersion) lines.Add("BIOS: " + (before.BiosVersion ?? "Unknown") + " -> " + (after.BiosVersion ?? "Unknown"));
            // Devices with a null or empty instance ID are dropped. IDs that differ only by case
            // merge, and the first device in list order is kept, so "ABC" and "abc" give one
            // entry.
            var previous = before.Devices.Where(d => !string.IsNullOrEmpty(d.InstanceId)).GroupBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var current = after.Devices.Where(d => !string.IsNullOrEmpty(d.InstanceId)).GroupBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            foreach (var item in current) {
                Device old;
                // IDs found only in the current report are listed as detected. For matched IDs,
                // version and problem code are checked separately, so one device can add two
                // lines.
                if (!previous.TryGetValue(item.Key, out old)) lines.Add("Detected: " + item.Value.Name);
                else {
                    if (old.Version != item.Value.Version) lines.Add(item.Value.Name + ": driver " + (old.Version ?? "Unknown") + " -> " + (item.Value.Version ?? "Unknown"));
                    if (old.ProblemCode != item.Value.ProblemCode) lines.Add(item.Value.Name + ": problem code " + old.ProblemCode + " -> " + item.Value.ProblemCode); }}
            // This reverse pass lists IDs found only in the earlier report.
            foreach (var item in previous) if (!current.ContainsKey(item.Key)) lines.Add("No longer detected: " + item.Value.Name);
            return "REPORT COMPARISON\r\nEarlier report: " + before.CreatedUtc + "\r\nCurrent report: " + after.CreatedUtc + "\r\n\r\n" +
                (lines.Count == 0 ? "No changes found in comparable device versions, problem codes or BIOS version." : string.Join("\r\n", lines)) +
                "\r\n\r\nMatching uses device instance IDs, not proof of PC identity. Devices without instance IDs are omitted; disconnected or re-enumerated devices can appear as removed/new. Reports may be incomplete.";
        }

        void ShowLegalNotices() {
            // The dialog is modal over this form and is disposed by the using block once it
            // closes.
            using (var dialog = new Form { Text = "Product and privacy notices", Size = new Size(900, 700), MinimumSize = new Size(760, 560), AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96, 96), Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), StartPosition = FormStartPosition.CenterParent }) {
                dialog.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10), Text = LegalContent.Text }); theme.Apply(dialog, theme.Light, false); dialog.ShowDialog(this); }}

        void CompareSnapshot() {
            if (report == null) return;
            using (var d = new OpenFileDialog { Title = "Choose an earlier report from this PC", Filter = "Hardware report|*.json" }) {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The chosen file becomes the earlier report and the live report the current one.
                // A failed import or a model mismatch throws here, before any dialog opens.
                var text = CompareReports(Core.Import(d.FileName), report);
                using (var dialog = new Form { Text = "What changed on this PC", Size = new Size(900, 650), MinimumSize = new Size(760, 560), AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96, 96), Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), StartPosition = FormStartPosition.CenterParent }) {
                    dialog.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = text, Font = new Font("Segoe UI", 11) }); theme.Apply(dialog, theme.Light, false); dialog.ShowDialog(this); }}}

        /// <summary>
        /// Parameterless form for ActionButton. Passing false selects the manual path, which shows
        /// messages and turns an unreachable channel into an error.
        /// </summary>
        void CheckAppUpdates() { CheckAppUpdates(false); }

        void CheckAppUpdates(bool automatic) {
            // When the updater is not ready, a manual check explains why and shows the installed
            // assembly version, while an automatic check returns silently.
            if (!AppUpdater.Ready) { if (!automatic) MessageBox.Show(this, "Installed: FenvaVio " + Assembly.GetExecutingAssembly().GetName().Version +
                "\n\nUpdate checks require a valid publisher signature. This build will not download an app update.", "FenvaVio updates"); return; }
            AppRelease release = null;
            // release is written in the first Work delegate and read in the second. Only
            // WebException is handled: an automatic check logs it and leaves release null, so the
            // continuation returns, while a manual check throws it onward as
            // InvalidOperationException.
            Work("Checking for FenvaVio updates", () => { try { release = AppUpdater.Check(); } catch (System.Net.WebException) {
                    if (automatic) Log("Automatic app update check could not reach the release channel.");
                    else throw new InvalidOperationException("The TorriVio Studio release channel could not be reached. It may not be published yet, or this PC may be offline. Your installed version has not changed.");
                } }, () => { if (release == null) return;
                if (new Version(release.Version) <= Assembly.GetExecutingAssembly().GetName().Version) { if (!automatic) MessageBox.Show(this, "You have the latest version listed on this release channel.", "FenvaVio updates"); return; }
                if (!Confirm("FenvaVio " + release.Version + " is available.\n\n" + release.Notes + "\n\nDownload and verify the installer? Your drivers will not be changed.")) return;
                // BeginInvoke queues the save dialog on the form's message loop, so it opens after
                // this continuation returns. The download step starts only if a path was chosen.
                BeginInvoke(new Action(() => { using (var save = new SaveFileDialog { Title = "Save the verified FenvaVio installer", Filter = "Windows installer|*.exe", FileName = "FenvaVio-" + release.Version + "-Setup.exe" }) {
                        if (save.ShowDialog(this) == DialogResult.OK) { var path = save.FileName;
                            Work("Downloading and verifying FenvaVio", () => AppUpdater.Download(release, path), () => MessageBox.Show(this, "Verified installer saved:\n\n" + path + "\n\nClose FenvaVio and run this installer to update. The installed version remains unchanged until setup finishes.", "Download complete")); }}})); }); }

        /// <summary>
        /// Prefix matching is ordinal and case-sensitive: "Installing driver" returns true, but
        /// "installing driver" returns false.
        /// </summary>
        static bool RecordsChange(string label) {
            // The firmware label must match exactly. "Checking for FenvaVio updates" and
            // "Downloading and verifying FenvaVio", both used in this file, return false.
            return label.StartsWith("Installing", StringComparison.Ordinal) || label.StartsWith("Updating app", StringComparison.Ordinal) || label == "Downloading and staging firmware"; }
    }
}
