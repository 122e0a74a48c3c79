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
        /// Builds the about page. The notice text fills row 1 and the button bar sits in row 2.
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
            // The initial Checked value is set in the initializer, before the handler is attached,
            // so building the tab does not write the preference.
            var automatic = new CheckBox { Text = "Check automatically for FenvaVio updates", AutoSize = true, Checked = AppUpdater.Automatic, Margin = new Padding(4, 8, 14, 0) };
            // Every toggle is saved at once through SetAutomatic.
            automatic.CheckedChanged += (s, e) => AppUpdater.SetAutomatic(automatic.Checked);
            bar.Controls.Add(automatic);
            // Binds the parameterless overload, so this button always runs a manual check with
            // message boxes.
            bar.Controls.Add(B("Check now", CheckAppUpdates));
            bar.Controls.Add(B("Product & privacy notices", ShowLegalNotices));
            // The exported text repeats the text shown in the notices dialog. Change both together
            // so the export matches what is displayed.
            bar.Controls.Add(B("Export legal notice", () => {
                // Nothing is written when the dialog is cancelled. An existing file at the chosen
                // path is replaced.
                using (var d = new SaveFileDialog { Filter = "Text|*.txt", FileName = "FenvaVio-License-and-Privacy.txt" })
                    if (d.ShowDialog(this) == DialogResult.OK) File.WriteAllText(d.FileName,
                        "FENVAVIO BY TORRIVIO STUDIO — 1.0.4\n\r\n" +
                        "BACKUP STORAGE: Before driver installation, third-party driver packages and a hardware report are saved under LocalAppData/FenraVia/FenvaVio/Backups. Backups are not automatically pruned; clearing history does not delete them. Hashes verify saved bytes, not authenticity or healthy driver state. Personal-file and cloud backup are not included.\n" +
                        "US-oriented legal and privacy notice · September 2026\n\n" +
                        "RELEASE STATUS\nThese notices describe this preview and are not a legal compliance certification. TorriVio Studio is the publishing brand of Jordan Reyes, an independent developer in Lakeview, Oregon, United States; it is not represented as an incorporated company. Support and privacy requests can be submitted at https://fenravia.example/contact/ or sent to contact@fenravia.example. No paid offer or subscription is made by this preview.\n\n" +
                        "FREE-USE LICENSE\nSubject to rights Jordan Reyes holds under the TorriVio Studio publishing brand and applicable law, you may download, install and use FenvaVio without charge for personal or business purposes on computers you own or are authorized to administer. This is not an open-source license and does not grant permission to sell FenvaVio, rebrand it, redistribute modified copies, or redistribute third-party driver, firmware or application packages. No ownership of third-party software, trademarks or services is transferred. Their original licenses continue to apply.\n\n" +
                        "The app assists hardware inspection and selected installation. Windows and vendor services control driver availability and compatibility. A hardware count is not a count of missing or outdated drivers. Optional updates are not automatically required. Offers without a verified match to present hardware are excluded from automatic selection. The app does not promise to find every driver, improve performance by a stated amount, or prevent all installation failures.\n\n" +
                        "You choose whether to download or install and review applicable vendor/Microsoft terms. Installation may require administrator access, restart Windows, alter device behavior or fail. Keep appropriate backups. Restore-point creation may be unavailable or limited and is not a backup of personal files. The preview is provided as available without guaranteed compatibility, recovery, uninterrupted operation or response time. Mandatory consumer rights and liability that cannot lawfully be excluded remain unaffected.\n\n" +
                        "PRIVACY NOTICE — CURRENT IMPLEMENTATION\n" +
                        "FenvaVio performs its hardware scan locally. It reads motherboard/model/revision, BIOS version/date, Windows version/architecture, CPU information, Plug and Play device identifiers, compatible IDs, driver metadata and Windows problem codes. Device identifiers may contain peripheral serial identifiers. Reports omit the Windows user name and computer name as dedicated fields.\n\n" +
                        "Scans and general session logs remain in memory unless exported. For driver installation, firmware staging and optional app-update attempts, this version automatically stores up to 50 local history records, with before/after hardware reports, operation results, timestamps and restart requests, under LocalAppData/FenraVia/FenvaVio/History. Device identifiers and app version output may appear in these records. Use History / Clear history to delete them; older records are removed as new ones exceed the limit. Failed or interrupted records are not proof of an installed update. Exported JSON reports, text logs, driver backups and hashes are saved to the location you choose. You control subsequent sharing. Review exports before sending them to another person. The optional firmware-readiness check reads power and drive-encryption status. It does not retrieve or store BitLocker recovery keys.\n\n" +
                        "An optional app-update check contacts www.fenravia.example for release metadata when you choose Check now or enable automatic checks. Automatic mode checks at most once per day while FenvaVio is open; it does not create a background service or scheduled task. Like other web requests, the website can receive the request IP address, date and time, requested address, and FenvaVio user agent to deliver and secure the service. No hardware report is included. Installer download requires HTTPS on that host, a matching SHA-256, a valid Windows signature and the same verified publisher identity as the running app. Builds without a valid publisher signature keep this feature disabled. FenvaVio asks before downloading an available installer and does not install it automatically.\n\r\n" +
                        "In addition to change history, FenvaVio stores your selected appearance mode, automatic-update preference and last automatic-check time under your current Windows user's LocalAppData/FenraVia/FenvaVio folder. Delete appearance.txt, automatic-updates.txt and last-update-check.txt to reset those preferences. The installed edition also stores ordinary per-user installation metadata and Start menu shortcuts. Windows and vendor components may maintain their own system logs, update caches and history independently of this app.\n\n" +
                        "This build has no TorriVio Studio telemetry endpoint, account system, advertising SDK, analytics SDK, automatic crash upload or automatic hardware-report upload. TorriVio Studio receives no scan data from this build automatically and does not sell or share it through an app telemetry service. Support submissions are voluntary and are handled under the website privacy policy at https://fenravia.example/privacy-policy/. Send only information needed to resolve the request and never send passwords, recovery keys or unrelated personal files.\n\n" +
                        "Online driver checks and downloads contact the Windows Update service configured on the PC, under Microsoft's or the organization's policies. Opening vendor pages uses your default browser. Microsoft, hardware manufacturers and websites process their own network requests under their own terms and privacy notices; FenvaVio cannot promise that those parties collect no data. This app is a system administration utility and does not include a child-directed account or data collection service. It is not a privacy policy for other TorriVio Studio games, Android apps, websites or channels.\n\n" +
                        "Data-retention control: close the app to clear its in-memory report/log; use History / Clear history to remove retained change records; delete files you exported when no longer needed; delete the preference files named above to reset them. Uninstallation does not delete user-created reports or driver backups. Privacy requests can use contact@fenravia.example or https://fenravia.example/contact/.\n\n" +
                        "BIOS / FIRMWARE DISCLOSURE\n" +
                        "Firmware is separate from routine drivers. This release identifies BIOS information, links to official support pages, computes SHA-256 checksums and offers a read-only readiness check. For an exact local UEFI hardware-resource match offered by Windows Update, it can download and stage one firmware package after review and user acknowledgments. Windows and the platform may apply that firmware during restart. It does not offer arbitrary firmware flashing or determine that a chosen upgrade or downgrade is safe. Staging success is not proof that a BIOS flash completed; rescan after restart to verify. A correct checksum demonstrates file identity only; it does not establish model compatibility.\n\n" +
                        "Follow the exact manufacturer's procedure for the PC model and physical board revision, required intermediate releases, power and encryption precautions. Downgrades may remove security protections or CPU support and may be blocked by anti-rollback mechanisms. FenvaVio does not bypass such restrictions or automatically suspend encryption. Firmware failures can leave a PC unable to boot. Windows restore points and exported driver packages cannot roll back a BIOS flash.\n\n" +
                        "THIRD-PARTY AND BRAND NOTICES\n" +
                        "Windows, Microsoft, MSI, AMD, Intel, NVIDIA and other vendor names identify third-party products and sources. They belong to their respective owners. FenvaVio is not represented as endorsed, certified or sponsored by those vendors.\n\n" +
                        "Rescue kits contain a hardware report, a portable app copy, instructions and any official-source downloads the user adds. Direct downloads use an allowlist of vendor HTTPS domains, with redirect and size limits. Package choice remains the responsibility of the user. Kit hashes check transfer integrity against the manifest, not publisher authenticity or hardware compatibility. No kit content runs automatically.\r\n\r\n" +
                        "The app uses Windows/.NET Framework components provided by Microsoft under their applicable terms. Vendor binaries are not bundled in this distribution; driver and firmware downloads retain their original licenses. Optional app updates use the configured default Microsoft WinGet source and selected package IDs after user review. Microsoft and publishers may receive network requests and maintain their own logs. The app checks the WinGet source address before use, and does not bypass hashes, force updates, request automatic reboots, or batch all apps. Package/source terms still apply. If source agreements require interactive setup, the action may fail until the user completes that setup. Links or updates do not transfer ownership of those applications.\n\n" +
                        "The FenvaVio concept, icon and processor artwork were generated using OpenAI's built-in image-generation tool and incorporated into this preview. No claim of trademark registration or exclusive rights in generated imagery is made. The official release executables are signed and timestamped through Microsoft Artifact Signing. Brand clearance, accessibility and distribution checks remain release tasks.\n\n" +
                        "RELEASE READINESS\nVerify these statements against the exact shipped build, complete distribution checks, and obtain qualified legal advice for the countries where the app is offered. Online accounts, payments, telemetry, cloud diagnostics, advertising or child-directed services require updated disclosures before introduction.\n");
            }));
            p.Controls.Add(bar, 0, 2); }

        void UpdateNextStep() {
            // Does nothing until a report exists and the next-step button has been created.
            if (report == null || nextButton == null) return;
            // Only devices reporting problem code 28 are counted as needing a driver. Other
            // problem codes do not affect the next-step text.
            int needed = report.Devices.Count(d => d.ProblemCode == 28);
            // An imported report takes precedence over everything else. The missing-driver count
            // is only shown after an update check has run.
            nextStep.Text = imported ? "OFFLINE REPORT\nUse this PC's official source links on a connected computer." :
                !checkedUpdates ? "YOUR NEXT STEP\nCheck official sources to find available driver packages." :
                needed > 0 ? "NEEDS ATTENTION\n" + needed + " device(s) need a driver. Review these first." : "CHECK COMPLETE\nNo missing drivers detected. Review optional offers if needed.";
            // Uses the same precedence as the text above, but has no separate wording for devices
            // that need a driver.
            nextButton.Text = imported ? "Open offline tools" : (checkedUpdates ? "Review drivers" : "Check for updates"); }

        void ShowPackageDetails() {
            // Null when no row is current or the row's Tag is not a DriverAction. The details then
            // fall back to the prompt below.
            var a = updates.CurrentRow == null ? null : updates.CurrentRow.Tag as DriverAction;
            // Counts rows whose first cell holds a boxed true. Equals tolerates null cell values.
            // The summary is updated before the early return, so it stays current even with no
            // selection.
            selectionSummary.Text = updates.Rows.Count == 0 ? (checkedUpdates ? "No matching driver actions. This does not prove every vendor driver is current." : "Check for updates to find official packages.") :
                updates.Rows.Cast<DataGridViewRow>().Count(r => Equals(r.Cells[0].Value, true)) + " selected  ·  " + updates.Rows.Count + " driver actions";
            // Returns after the summary is set, so the summary still reflects the grid when
            // nothing is selected.
            if (a == null) { packageDetails.Text = "Select a device to see its installed driver, package and matching information."; return; }
            // Missing version or publisher values are shown as placeholders. An action with no
            // Update has no online offer and points to the vendor source instead.
            packageDetails.Text = a.Device.Name + "\r\n" +
                "Installed: " + (a.Device.Version ?? "No version reported") + "  ·  Publisher: " + (a.Device.Provider ?? "Not reported") + "\r\n" +
                (a.Update == null ? "Next step: open Vendor source to obtain the exact driver package." : "Offered: " + a.Update.Title + "\r\nMatched ID: " + a.Update.HardwareId + "\r\nSource: configured Windows Update service. An offer is not necessarily newer than your installed driver.");
        }

        /// <summary>
        /// Compares an earlier report with a later one from the same PC and returns the text for
        /// display. The model check uses case-insensitive matching. Two reports that both lack a
        /// board product and model (null on both sides) count as matching and are compared.
        /// </summary>
        public static string CompareReports(HardwareReport before, HardwareReport after) {
            if (!string.Equals(before.BoardProduct, after.BoardProduct, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(before.SystemModel, after.SystemModel, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("These reports describe different PC or motherboard models. Choose a report for this PC.");
            var lines = new List<string>();
            // Unlike the model check, the BIOS comparison is case-sensitive. A null on either side
            // prints as "Unknown".
            if (before.BiosVersion != after.BiosVersion) lines.Add("BIOS: " + (before.BiosVersion ?? "Unknown") + " -> " + (after.BiosVersion ?? "Unknown"));
            // Devices with a null or empty instance ID are dropped. IDs that differ only by case
            // collapse into one entry that keeps the first device. The GroupBy is needed because
            // ToDictionary throws on a duplicate key. For example, "PCI\VEN_1" and "pci\ven_1" in
            // one report yield a single entry, so changes to the second are never shown.
            var previous = before.Devices.Where(d => !string.IsNullOrEmpty(d.InstanceId)).GroupBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var current = after.Devices.Where(d => !string.IsNullOrEmpty(d.InstanceId)).GroupBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            // New and changed devices are listed before removed ones, because removals are only
            // collected in the second loop.
            foreach (var item in current) {
                Device old;
                if (!previous.TryGetValue(item.Key, out old)) lines.Add("Detected: " + item.Value.Name);
                else {
                    // Versions are compared as exact strings. "1.0" against "1.00" is reported as
                    // a change, and so is a difference only in letter case. Null on both sides
                    // counts as unchanged.
                    if (old.Version != item.Value.Version) lines.Add(item.Value.Name + ": driver " + (old.Version ?? "Unknown") + " -> " + (item.Value.Version ?? "Unknown"));
                    if (old.ProblemCode != item.Value.ProblemCode) lines.Add(item.Value.Name + ": problem code " + old.ProblemCode + " -> " + item.Value.ProblemCode); }}
            // A device missing from the current report only because its instance ID became empty
            // is also reported here as no longer detected.
            foreach (var item in previous) if (!current.ContainsKey(item.Key)) lines.Add("No longer detected: " + item.Value.Name);
            // The caveat paragraph is always appended, even when there are no changes, because the
            // matching rules apply either way.
            return "REPORT COMPARISON\r\nEarlier report: " + before.CreatedUtc + "\r\nCurrent report: " + after.CreatedUtc + "\r\n\r\n" +
                (lines.Count == 0 ? "No changes found in comparable device versions, problem codes or BIOS version." : string.Join("\r\n", lines)) +
                "\r\n\r\nMatching uses device instance IDs, not proof of PC identity. Devices without instance IDs are omitted; disconnected or re-enumerated devices can appear as removed/new. Reports may be incomplete.";
        }

        /// <summary>
        /// Shows the notices in a modal dialog that is disposed when it closes.
        /// </summary>
        void ShowLegalNotices() {
            // With Dpi scaling from a 96 DPI base, the fixed sizes grow with the display. At 144
            // DPI, 900×700 becomes about 1350×1050.
            using (var dialog = new Form { Text = "Product and privacy notices", Size = new Size(900, 700), MinimumSize = new Size(760, 560), AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96, 96), Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), StartPosition = FormStartPosition.CenterParent }) {
                dialog.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10), Text = "FENVAVIO BY TORRIVIO STUDIO — 1.0.4\n\r\n" +
                        "BACKUP STORAGE: Before driver installation, third-party driver packages and a hardware report are saved under LocalAppData/FenraVia/FenvaVio/Backups. Backups are not automatically pruned; clearing history does not delete them. Hashes verify saved bytes, not authenticity or healthy driver state. Personal-file and cloud backup are not included.\n" +
                        "US-oriented legal and privacy notice · September 2026\n\n" +
                        "RELEASE STATUS\nThese notices describe this preview and are not a legal compliance certification. TorriVio Studio is the publishing brand of Jordan Reyes, an independent developer in Lakeview, Oregon, United States; it is not represented as an incorporated company. Support and privacy requests can be submitted at https://fenravia.example/contact/ or sent to contact@fenravia.example. No paid offer or subscription is made by this preview.\n\n" +
                        "FREE-USE LICENSE\nSubject to rights Jordan Reyes holds under the TorriVio Studio publishing brand and applicable law, you may download, install and use FenvaVio without charge for personal or business purposes on computers you own or are authorized to administer. This is not an open-source license and does not grant permission to sell FenvaVio, rebrand it, redistribute modified copies, or redistribute third-party driver, firmware or application packages. No ownership of third-party software, trademarks or services is transferred. Their original licenses continue to apply.\n\n" +
                        "The app assists hardware inspection and selected installation. Windows and vendor services control driver availability and compatibility. A hardware count is not a count of missing or outdated drivers. Optional updates are not automatically required. Offers without a verified match to present hardware are excluded from automatic selection. The app does not promise to find every driver, improve performance by a stated amount, or prevent all installation failures.\n\n" +
                        "You choose whether to download or install and review applicable vendor/Microsoft terms. Installation may require administrator access, restart Windows, alter device behavior or fail. Keep appropriate backups. Restore-point creation may be unavailable or limited and is not a backup of personal files. The preview is provided as available without guaranteed compatibility, recovery, uninterrupted operation or response time. Mandatory consumer rights and liability that cannot lawfully be excluded remain unaffected.\n\n" +
                        "PRIVACY NOTICE — CURRENT IMPLEMENTATION\n" +
                        "FenvaVio performs its hardware scan locally. It reads motherboard/model/revision, BIOS version/date, Windows version/architecture, CPU information, Plug and Play device identifiers, compatible IDs, driver metadata and Windows problem codes. Device identifiers may contain peripheral serial identifiers. Reports omit the Windows user name and computer name as dedicated fields.\n\n" +
                        "Scans and general session logs remain in memory unless exported. For driver installation, firmware staging and optional app-update attempts, this version automatically stores up to 50 local history records, with before/after hardware reports, operation results, timestamps and restart requests, under LocalAppData/FenraVia/FenvaVio/History. Device identifiers and app version output may appear in these records. Use History / Clear history to delete them; older records are removed as new ones exceed the limit. Failed or interrupted records are not proof of an installed update. Exported JSON reports, text logs, driver backups and hashes are saved to the location you choose. You control subsequent sharing. Review exports before sending them to another person. The optional firmware-readiness check reads power and drive-encryption status. It does not retrieve or store BitLocker recovery keys.\n\n" +
                        "An optional app-update check contacts www.fenravia.example for release metadata when you choose Check now or enable automatic checks. Automatic mode checks at most once per day while FenvaVio is open; it does not create a background service or scheduled task. Like other web requests, the website can receive the request IP address, date and time, requested address, and FenvaVio user agent to deliver and secure the service. No hardware report is included. Installer download requires HTTPS on that host, a matching SHA-256, a valid Windows signature and the same verified publisher identity as the running app. Builds without a valid publisher signature keep this feature disabled. FenvaVio asks before downloading an available installer and does not install it automatically.\n\r\n" +
                        "In addition to change history, FenvaVio stores your selected appearance mode, automatic-update preference and last automatic-check time under your current Windows user's LocalAppData/FenraVia/FenvaVio folder. Delete appearance.txt, automatic-updates.txt and last-update-check.txt to reset those preferences. The installed edition also stores ordinary per-user installation metadata and Start menu shortcuts. Windows and vendor components may maintain their own system logs, update caches and history independently of this app.\n\n" +
                        "This build has no TorriVio Studio telemetry endpoint, account system, advertising SDK, analytics SDK, automatic crash upload or automatic hardware-report upload. TorriVio Studio receives no scan data from this build automatically and does not sell or share it through an app telemetry service. Support submissions are voluntary and are handled under the website privacy policy at https://fenravia.example/privacy-policy/. Send only information needed to resolve the request and never send passwords, recovery keys or unrelated personal files.\n\n" +
                        "Online driver checks and downloads contact the Windows Update service configured on the PC, under Microsoft's or the organization's policies. Opening vendor pages uses your default browser. Microsoft, hardware manufacturers and websites process their own network requests under their own terms and privacy notices; FenvaVio cannot promise that those parties collect no data. This app is a system administration utility and does not include a child-directed account or data collection service. It is not a privacy policy for other TorriVio Studio games, Android apps, websites or channels.\n\n" +
                        "Data-retention control: close the app to clear its in-memory report/log; use History / Clear history to remove retained change records; delete files you exported when no longer needed; delete the preference files named above to reset them. Uninstallation does not delete user-created reports or driver backups. Privacy requests can use contact@fenravia.example or https://fenravia.example/contact/.\n\n" +
                        "BIOS / FIRMWARE DISCLOSURE\n" +
                        "Firmware is separate from routine drivers. This release identifies BIOS information, links to official support pages, computes SHA-256 checksums and offers a read-only readiness check. For an exact local UEFI hardware-resource match offered by Windows Update, it can download and stage one firmware package after review and user acknowledgments. Windows and the platform may apply that firmware during restart. It does not offer arbitrary firmware flashing or determine that a chosen upgrade or downgrade is safe. Staging success is not proof that a BIOS flash completed; rescan after restart to verify. A correct checksum demonstrates file identity only; it does not establish model compatibility.\n\n" +
                        "Follow the exact manufacturer's procedure for the PC model and physical board revision, required intermediate releases, power and encryption precautions. Downgrades may remove security protections or CPU support and may be blocked by anti-rollback mechanisms. FenvaVio does not bypass such restrictions or automatically suspend encryption. Firmware failures can leave a PC unable to boot. Windows restore points and exported driver packages cannot roll back a BIOS flash.\n\n" +
                        "THIRD-PARTY AND BRAND NOTICES\n" +
                        "Windows, Microsoft, MSI, AMD, Intel, NVIDIA and other vendor names identify third-party products and sources. They belong to their respective owners. FenvaVio is not represented as endorsed, certified or sponsored by those vendors.\n\n" +
                        "Rescue kits contain a hardware report, a portable app copy, instructions and any official-source downloads the user adds. Direct downloads use an allowlist of vendor HTTPS domains, with redirect and size limits. Package choice remains the responsibility of the user. Kit hashes check transfer integrity against the manifest, not publisher authenticity or hardware compatibility. No kit content runs automatically.\r\n\r\n" +
                        "The app uses Windows/.NET Framework components provided by Microsoft under their applicable terms. Vendor binaries are not bundled in this distribution; driver and firmware downloads retain their original licenses. Optional app updates use the configured default Microsoft WinGet source and selected package IDs after user review. Microsoft and publishers may receive network requests and maintain their own logs. The app checks the WinGet source address before use, and does not bypass hashes, force updates, request automatic reboots, or batch all apps. Package/source terms still apply. If source agreements require interactive setup, the action may fail until the user completes that setup. Links or updates do not transfer ownership of those applications.\n\n" +
                        "The FenvaVio concept, icon and processor artwork were generated using OpenAI's built-in image-generation tool and incorporated into this preview. No claim of trademark registration or exclusive rights in generated imagery is made. The official release executables are signed and timestamped through Microsoft Artifact Signing. Brand clearance, accessibility and distribution checks remain release tasks.\n\n" +
                        "RELEASE READINESS\nVerify these statements against the exact shipped build, complete distribution checks, and obtain qualified legal advice for the countries where the app is offered. Online accounts, payments, telemetry, cloud diagnostics, advertising or child-directed services require updated disclosures before introduction.\n" }); theme.Apply(dialog, theme.Light, false); dialog.ShowDialog(this); }}

        /// <summary>
        /// The chosen file is treated as the earlier report and the current scan as the later one.
        /// Import errors and a model mismatch from CompareReports are not caught here.
        /// </summary>
        void CompareSnapshot() {
            // Without a current scan there is nothing to compare against.
            if (report == null) return;
            using (var d = new OpenFileDialog { Title = "Choose an earlier report from this PC", Filter = "Hardware report|*.json" }) {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // Argument order matters: the imported report goes first, so its values appear on
                // the left of each "->".
                var text = CompareReports(Core.Import(d.FileName), report);
                // Uses the same 96 DPI scaling base as the notices dialog. The using block
                // disposes the form once it closes.
                using (var dialog = new Form { Text = "What changed on this PC", Size = new Size(900, 650), MinimumSize = new Size(760, 560), AutoScaleMode = AutoScaleMode.Dpi, AutoScaleDimensions = new SizeF(96, 96), Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath), StartPosition = FormStartPosition.CenterParent }) {
                    dialog.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Text = text, Font = new Font("Segoe UI", 11) }); theme.Apply(dialog, theme.Light, false); dialog.ShowDialog(this); }}}

        /// <summary>
        /// Manual entry point. Messages are shown for every outcome.
        /// </summary>
        void CheckAppUpdates() { CheckAppUpdates(false); }

        /// <summary>
        /// The automatic flag suppresses every message box in this flow. An unreachable channel is
        /// logged instead of raised, and a not-ready or up-to-date result returns silently.
        /// </summary>
        void CheckAppUpdates(bool automatic) {
            // No network request is made when the updater is not ready. Only a manual check tells
            // the user why.
            if (!AppUpdater.Ready) { if (!automatic) MessageBox.Show(this, "Installed: FenvaVio " + Assembly.GetExecutingAssembly().GetName().Version +
                "\n\nUpdate checks require a valid publisher signature. This build will not download an app update.", "FenvaVio updates"); return; }
            // Stays null when the check fails in automatic mode or returns no release. The
            // completion callback then does nothing.
            AppRelease release = null;
            // Only WebException is handled here. Any other exception from Check leaves this lambda
            // unchanged.
            Work("Checking for FenvaVio updates", () => { try { release = AppUpdater.Check(); } catch (System.Net.WebException) {
                    // In manual mode, the network failure is rethrown with wording meant for the
                    // user. It states that the installed version has not changed, since nothing
                    // was downloaded yet.
                    if (automatic) Log("Automatic app update check could not reach the release channel.");
                    else throw new InvalidOperationException("The TorriVio Studio release channel could not be reached. It may not be published yet, or this PC may be offline. Your installed version has not changed.");
                } }, () => { if (release == null) return;
                if (new Version(release.Version) <= Assembly.GetExecutingAssembly().GetName().Version) { if (!automatic) MessageBox.Show(this, "You have the latest version listed on this release channel.", "FenvaVio updates"); return; }
                // Declining here ends the flow with nothing downloaded.
                if (!Confirm("FenvaVio " + release.Version + " is available.\n\n" + release.Notes + "\n\nDownload and verify the installer? Your drivers will not be changed.")) return;
                // Queues the save dialog to run on the UI thread after this completion callback
                // returns, rather than inside it.
                BeginInvoke(new Action(() => { using (var save = new SaveFileDialog { Title = "Save the verified FenvaVio installer", Filter = "Windows installer|*.exe", FileName = "FenvaVio-" + release.Version + "-Setup.exe" }) {
                        if (save.ShowDialog(this) == DialogResult.OK) { var path = save.FileName;
                            // The chosen path is held in a local so the closure keeps it after the
                            // dialog is disposed. The success message runs only after Download
                            // returns.
                            Work("Downloading and verifying FenvaVio", () => AppUpdater.Download(release, path), () => MessageBox.Show(this, "Verified installer saved:\n\n" + path + "\n\nClose FenvaVio and run this installer to update. The installed version remains unchanged until setup finishes.", "Download complete")); }}})); }); }

        /// <summary>
        /// Decides from a work label whether an operation counts as a change. The prefix tests are
        /// ordinal and case-sensitive, so "installing drivers" returns false.
        /// </summary>
        static bool RecordsChange(string label) {
            // The firmware label must match exactly. "Checking for FenvaVio updates" and
            // "Downloading and verifying FenvaVio", both used in this file, return false.
            return label.StartsWith("Installing", StringComparison.Ordinal) || label.StartsWith("Updating app", StringComparison.Ordinal) || label == "Downloading and staging firmware"; }
    }
}
