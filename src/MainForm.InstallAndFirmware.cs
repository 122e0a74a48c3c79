/*
 * Builds the install, backup and firmware parts of the main window: a sample report, the
 * driver-plan grid, and the actions that download, install, back up and stage packages. Each long
 * action is handed to Work as a body delegate plus a completion delegate. Install bodies call
 * BeforeInstall first, so a verified driver backup exists before anything changes, and they end
 * with Observe or a rescan whose report goes to SetReport. SetBusy opens a history entry for
 * labels that record a change and closes it with the After report and an outcome. ShowOffers
 * rebuilds driverPlan, which feeds the Drivers grid and the BIOS page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows.Forms;

namespace FenvaVio
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The sample report of demo mode and the self-test: the exact MSI PRO B650-VC WIFI board
        /// with five devices; device 0 is a missing network controller and device 1 an NVIDIA GPU.
        /// </summary>
        public static HardwareReport Demo()
        {
            // The Windows string ends in "(10.0.22631)", so DriverPlanner.Target reads build
            // 22631, and "64-bit" gives x64. Device 0 has problem code 28 and no driver fields, so
            // the plan lists it as missing. The other four carry driver versions and count as
            // working.
            return new HardwareReport
            {
                CreatedUtc = "2026-09-01T09:00:00.0000000Z", BootId = "20260901085500.500000+000", Windows = "Microsoft Windows 11 Pro (10.0.22631)", Architecture = "64-bit",
                BoardManufacturer = "Micro-Star International Co., Ltd.", BoardProduct = "PRO B650-VC WIFI (MS-7D78)", BoardRevision = "1.0",
                SystemManufacturer = "Micro-Star International Co., Ltd.", SystemModel = "MS-7D78", SystemProductName = "MS-7D78", Cpu = "AMD Ryzen 7 7700 8-Core Processor",
                BiosVersion = "1.A0", BiosDate = "2025-03-18", BiosManufacturer = "American Megatrends International, LLC.",
                Devices = new List<Device>
                {
                    new Device { Name = "Ethernet Controller", Category = "Network", Manufacturer = "", InstanceId = @"PCI\VEN_10EC&DEV_8125&SUBSYS_7D781462&REV_05\01000000684CE00000", HardwareIds = new[] { @"PCI\VEN_10EC&DEV_8125&SUBSYS_7D781462&REV_05", @"PCI\VEN_10EC&DEV_8125&SUBSYS_7D781462" }, CompatibleIds = new[] { @"PCI\VEN_10EC&DEV_8125&REV_05", @"PCI\CC_020000" }, ProblemCode = 28 },
                    new Device { Name = "NVIDIA GeForce RTX 4060", Category = "Graphics", Manufacturer = "NVIDIA", InstanceId = @"PCI\VEN_10DE&DEV_2882&SUBSYS_51611462&REV_A1\4&2283F625&0&0019", HardwareIds = new[] { @"PCI\VEN_10DE&DEV_2882&SUBSYS_51611462&REV_A1" }, Version = "32.0.15.6094", DriverDate = "2024-08-14", Provider = "NVIDIA", Inf = "oem12.inf" },
                    new Device { Name = "Realtek High Definition Audio", Category = "Audio", Manufacturer = "Realtek", InstanceId = @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0897&SUBSYS_14627D78&REV_1000\5&1A2B3C4D&0&0001", HardwareIds = new[] { @"HDAUDIO\FUNC_01&VEN_10EC&DEV_0897&SUBSYS_14627D78&REV_1000" }, Version = "6.0.9600.1", DriverDate = "2024-01-10", Provider = "Realtek Semiconductor Corp.", Inf = "oem7.inf" },
                    new Device { Name = "Standard NVM Express Controller", Category = "Storage", Manufacturer = "Standard NVM Express Controller", InstanceId = @"PCI\VEN_144D&DEV_A80C&SUBSYS_A801144D&REV_00\4&1C3D2A9&0&0009", HardwareIds = new[] { @"PCI\VEN_144D&DEV_A80C&SUBSYS_A801144D&REV_00" }, Version = "10.0.22621.3374", DriverDate = "2006-06-21", Provider = "Microsoft", Inf = "stornvme.inf" },
                    new Device { Name = "AMD GPIO Controller", Category = "Chipset / system", Manufacturer = "Advanced Micro Devices, Inc", InstanceId = @"ACPI\AMDI0030\0", HardwareIds = new[] { @"ACPI\AMDI0030" }, Version = "2.2.0.130", DriverDate = "2023-05-10", Provider = "Advanced Micro Devices, Inc", Inf = "oem3.inf" }
                }
            };
        }

        /// <summary>
        /// The in-app download flow shows the vendor's terms first, so it needs an HTTPS terms page
        /// on an official vendor host.
        /// </summary>
        public static bool VendorTermsAvailable(VendorPackage package)
        {
            Uri terms;
            // Only a TermsUrl that parses as an absolute URI and passes RescueKit.Official counts.
            // A null package, or a relative or malformed URL, gives false.
            return package != null && Uri.TryCreate(package.TermsUrl, UriKind.Absolute, out terms) && RescueKit.Official(terms);
        }

        /// <summary>
        /// Control.DrawToBitmap draws no child controls under Mono, so the shown window is copied
        /// from the screen, which works on Windows and under Mono alike.
        /// </summary>
        internal static void SaveWindow(Form form, string path)
        {
            // A hidden form is first shown at the top-left of the screen, because only what is on
            // screen can be copied.
            if (!form.Visible) { form.StartPosition = FormStartPosition.Manual; form.Location = Point.Empty; form.Show(); }
            form.Activate(); form.BringToFront();
            // About 300 ms of message pumping (ten DoEvents rounds with 30 ms sleeps) lets the
            // window paint before the copy. Anything covering the window at that moment ends up in
            // the image.
            for (int i = 0; i < 10; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(30); }
            var bounds = form.Bounds;
            using (var shot = new Bitmap(bounds.Width, bounds.Height))
            {
                // Bounds is the outer rectangle, so the copy includes the window frame. It is
                // drawn at the bitmap's origin.
                using (var g = Graphics.FromImage(shot)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                shot.Save(path, ImageFormat.Png);
            }
        }

        public void SavePreview(string path, int page, bool light)
        {
            // Light mode is applied without being saved, and the device list is refilled after the
            // change. When light is false, no theme is applied, so the window keeps whatever look
            // it has.
            tabs.SelectedIndex = page;
            if (light) { theme.Apply(this, true, false); themeButton.Text = "Dark mode"; FillDevices(); }
            SaveWindow(this, path);
        }

        /// <summary>
        /// Shows progress and blocks the other action buttons while busy. A label that records a
        /// change starts a history entry that Log keeps current; the end of the work records the
        /// After report and the outcome.
        /// </summary>
        void SetBusy(bool on, string label)
        {
            // The action buttons are copied with ToList before the loop. Each is disabled while
            // busy and enabled again when the work ends.
            busy = on; progress.Visible = on; UseWaitCursor = on;
            foreach (var b in actions.ToList()) b.Enabled = !on;
            if (on)
            {
                state.Text = label + "…";
                // Only labels that RecordsChange accepts start a history entry. It is saved at
                // once with Outcome "Started" and the current report as Before, so an interrupted
                // run still leaves a record.
                if (RecordsChange(label)) { currentOperation = new HistoryEntry { Operation = label, Outcome = "Started", Before = report }; SaveOperation(); }
                return;
            }
            // A run that never opened an entry ends here with nothing recorded.
            if (currentOperation == null) return;
            currentOperation.After = report;
            // The outcome is read from the status text: one ending in " failed." marks the entry
            // failed. An entry still at "Started" gets the "no result reported" outcome. Any
            // outcome set during the run is kept.
            if (state.Text.EndsWith(" failed.", StringComparison.Ordinal)) currentOperation.Outcome = "Failed or incomplete";
            else if (currentOperation.Outcome == "Started") currentOperation.Outcome = "Finished · no result reported, verify the PC";
            // The entry is saved and then dropped, so the next run starts with none. History is
            // then reloaded and RefreshRestart runs.
            SaveOperation(); currentOperation = null; LoadHistory(); RefreshRestart();
        }

        /// <summary>
        /// Opens a URL, a file or a Windows tool the way Windows does.
        /// </summary>
        void Open(string target)
        {
            // UseShellExecute lets Windows choose the handler, so a URL opens in the default
            // browser and a file in its associated program.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            Log("Opened: " + target);
        }

        void Vendor(bool board)
        {
            if (report == null) { MessageBox.Show(this, "Scan a PC first."); return; }
            Device d = SelectedDevice();
            if (!board && d == null) { MessageBox.Show(this, "Select a device first."); return; }
            // board picks the board or PC page from the report; otherwise the selected device's
            // page is used. An empty string means no verified page is known, and that is reported
            // instead of opening anything.
            string url = board ? Core.BoardUrl(report) : Core.VendorUrl(d, report);
            if (url == "") { MessageBox.Show(this, "No verified official page is known for this " + (board ? "PC or board" : "device") + ". Use the manufacturer's own support site and the exact model name.", "Official source"); return; }
            Open(url);
        }

        void ToggleTheme()
        {
            // Flips the current mode and saves it to the settings file. The device list is
            // refilled after the colors change.
            theme.Apply(this, !theme.Light, true);
            themeButton.Text = theme.Light ? "Dark mode" : "Light mode";
            FillDevices();
        }

        void ShowOffers(List<DriverUpdate> found)
        {
            // A null result is stored as an empty list. checkedUpdates records that a check has
            // run, and UpdateBios uses it to choose its status message.
            offers = found ?? new List<DriverUpdate>(); checkedUpdates = true;
            // The plan is rebuilt from scratch for the current report, so each page that shows it
            // is refreshed on the next line.
            driverPlan = DriverPlanner.Build(report, offers, Log);
            FillUpdates(); FillDevices(); UpdateHome(); UpdateBios();
        }

        /// <summary>
        /// The button label for each row: Details for a Windows Update offer, Install for a
        /// verified manufacturer package, and Official ZIP when neither exists and a link must be
        /// pasted.
        /// </summary>
        static string NextStep(DriverAction a) { return a.Update != null ? "Details" : a.Vendor != null ? "Install" : "Official ZIP"; }

        /// <summary>
        /// One row per plan action in the chosen view: missing drivers, optional updates or all.
        /// A row that cannot be ticked shows an empty box.
        /// </summary>
        void FillUpdates()
        {
            updates.Rows.Clear();
            foreach (var a in driverPlan)
            {
                // View 0 keeps only missing devices (problem code 28), view 1 only the others, and
                // any other view keeps all rows. && binds tighter than ||, so each pair forms one
                // condition.
                if (driverView.SelectedIndex == 0 && a.Device.ProblemCode != 28 || driverView.SelectedIndex == 1 && a.Device.ProblemCode == 28) continue;
                // Unless other devices are shown, only rows whose category is in Essential stay. A
                // null category is treated as empty and hidden.
                if (!otherDevices.Checked && !DriverPlanner.Essential.Contains(a.Category ?? "")) continue;
                // A selectable row gets an unticked box (false); any other row gets null, so its
                // cell shows empty and is made read-only on the next line. The Tag keeps the
                // action so later steps can read it back from the row.
                int n = updates.Rows.Add(a.CanSelect ? (object)false : null, a.Device.Name, a.Category, a.Reason, a.Update != null ? a.Update.Title : a.Vendor != null ? a.Vendor.Title : "No verified package", NextStep(a));
                updates.Rows[n].Tag = a; updates.Rows[n].Cells[0].ReadOnly = !a.CanSelect;
            }
            ShowPackageDetails();
        }

        void SelectRecommended()
        {
            // Only selectable rows are touched. A row is ticked when it is recommended and comes
            // from Windows Update, so a recommended manufacturer package stays unticked: Selected
            // rejects those.
            foreach (DataGridViewRow row in updates.Rows) { var a = row.Tag as DriverAction; if (a != null && a.CanSelect) row.Cells[0].Value = a.Recommended && a.Update != null; }
            ShowPackageDetails();
        }

        // A ticked box holds the column's TrueValue on Windows, but CheckState.Checked after a click under Mono.
        List<DriverAction> Ticked() { return updates.Rows.Cast<DataGridViewRow>().Where(r => Equals(r.Cells[0].Value, true) || Equals(r.Cells[0].Value, CheckState.Checked)).Select(r => r.Tag as DriverAction).Where(a => a != null).ToList(); }

        bool ReviewTerms(string title, string terms)
        {
            // Empty terms need no confirmation. Terms longer than 3000 characters are cut there
            // and end in an ellipsis. Declining returns false.
            return string.IsNullOrWhiteSpace(terms) || Confirm("License terms for " + title + ":\n\n" + (terms.Length > 3000 ? terms.Substring(0, 3000) + "…" : terms) + "\n\nAccept these terms?");
        }

        /// <summary>
        /// The ticked Windows Update packages, after the user reviews each licence, are downloaded
        /// or installed. An install backs up first and ends with a rescan whose observed result for
        /// each device goes to Activity.
        /// </summary>
        void Apply(bool install)
        {
            // Installing also needs administrator rights; downloading only needs Local to pass.
            if (!Local() || (install && !Admin())) return;
            // Selected throws when a ticked row is a manufacturer package or firmware, or when two
            // ticked offers share a device. This happens before any licence is shown.
            var chosen = Ticked(); var selected = DriverPlanner.Selected(chosen);
            if (selected.Count == 0) { MessageBox.Show(this, "Tick at least one Windows Update package."); return; }
            // Declining any single licence cancels the whole batch before anything is downloaded.
            foreach (var u in selected) if (!ReviewTerms(u.Title, u.Eula)) return;
            // The window handle is read here, before Work, so the body only uses the stored
            // number.
            int window = Handle.ToInt32(); HardwareReport next = null;
            Work((install ? "Installing " : "Downloading ") + selected.Count + " selected driver package(s)", delegate
            {
                // If the driver backup fails, the install stops. next stays null, so the
                // completion leaves the report unchanged.
                if (install && !BeforeInstall()) return;
                Core.ApplyUpdates(selected, install, window, Log);
                // Only an install rescans; a download keeps the current report.
                if (install) next = Observe(chosen.Select(a => a.Device));
            }, delegate { if (next != null) SetReport(next, false); });
        }

        /// <summary>
        /// Rescans and logs what the scan shows for each device that was worked on.
        /// </summary>
        HardwareReport Observe(IEnumerable<Device> devices)
        {
            // A restart counts as pending when Windows' markers say so or when the open history
            // entry requested one. ObservedOutcome then reports the result as unconfirmed, unless
            // the device has gone from a problem code to working.
            var next = Core.Scan(); bool pending = FirmwarePolicy.RestartPending() || (currentOperation != null && currentOperation.RestartRequested);
            // Devices are matched by instance ID, ignoring case. A device missing from the new
            // scan gets null, which ObservedOutcome reports as not found.
            foreach (var d in devices) Log(d.Name + ": " + DriverPlanner.ObservedOutcome(d, next.Devices.FirstOrDefault(x => string.Equals(x.InstanceId, d.InstanceId, StringComparison.OrdinalIgnoreCase)), pending));
            return next;
        }

        /// <summary>
        /// A restore point is attempted; the driver backup must succeed, as the Recovery page
        /// promises, or the install stops.
        /// </summary>
        bool BeforeInstall()
        {
            // A failed restore point is only logged. The result is that of PrepareDriverBackup,
            // and false stops the caller's install.
            if (!Core.CreateRestorePoint(Log)) Log("No restore point was created. The verified driver backup still protects this change.");
            return PrepareDriverBackup();
        }

        /// <summary>
        /// pnputil is run by its full path in the system directory, not found through the search
        /// path.
        /// </summary>
        static string Pnputil { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "pnputil.exe"); } }

        void InstallResult(int code)
        {
            // 3010 means the change succeeded but needs a restart, and 0 means success. Any other
            // code throws, so the run ends as failed.
            if (code == 3010) Log("RESTART REQUIRED. Restart manually after saving work.");
            else if (code != 0) throw new InvalidOperationException("Windows did not complete the driver installation (exit code " + code + "). See Activity.");
            Log(code == 3010 ? "RESULT: Driver package processed — restart required" : "RESULT: Driver package processed — rescan to verify");
        }

        string AskLink(string text)
        {
            // The dialog is disposed on return. OK yields the trimmed text, which may be empty;
            // Cancel or closing yields null. It takes the current theme without saving it.
            using (var panel = new Form { Text = "Official driver ZIP", Size = new Size(840, 320), MinimumSize = new Size(720, 300), AutoScaleDimensions = new SizeF(96F, 96F), AutoScaleMode = AutoScaleMode.Dpi, StartPosition = FormStartPosition.CenterParent })
            {
                var page = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(18) };
                page.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); page.RowStyles.Add(new RowStyle(SizeType.Absolute, 40)); page.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
                page.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, UseMnemonic = false }, 0, 0);
                var box = new TextBox { Dock = DockStyle.Fill }; page.Controls.Add(box, 0, 1);
                var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill }; var ok = new Button { Text = "Download and install", AutoSize = true, DialogResult = DialogResult.OK }; var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(ok); buttons.Controls.Add(cancel); page.Controls.Add(buttons, 0, 2); panel.Controls.Add(page); panel.AcceptButton = ok; panel.CancelButton = cancel; theme.Apply(panel, theme.Light, false);
                return panel.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
            }
        }

        /// <summary>
        /// Installs the selected row's verified manufacturer package, or a pasted direct official
        /// ZIP for the selected device: downloaded and checked, its INFs chosen for the Windows
        /// build the plan used, then installed with pnputil; a signed installer is launched only
        /// after its publisher signature is verified.
        /// </summary>
        void SelectedDriverSource()
        {
            if (!Local()) return;
            // The action comes from the Tag of the Drivers grid's current row, so the row chosen
            // there decides both the device and the package.
            var a = updates.CurrentRow == null ? null : updates.CurrentRow.Tag as DriverAction;
            if (a == null) { MessageBox.Show(this, "Select a device row on the Drivers page first."); return; }
            if (!Admin()) return;
            var p = a.Vendor; string address;
            if (p != null)
            {
                // A manufacturer package without an official HTTPS terms page is refused with an
                // exception before any confirmation.
                if (!VendorTermsAvailable(p)) throw new InvalidOperationException("The manufacturer's terms page for this package is not available, so it cannot be downloaded in the app. Use the official support page.");
                // The prompt names the download host. It mentions the signature check only when an
                // expected signer is set.
                if (!Confirm(p.Title + "\nPublisher: " + p.Publisher + "\nTerms: " + p.TermsLabel + " · " + p.TermsUrl + "\n\nOpen and read the terms first if you have not. Download this package from " + new Uri(p.Url).Host + ", verify its SHA-256" + (string.IsNullOrWhiteSpace(p.ExpectedSigner) ? "" : " and publisher signature") + ", and install it for " + a.Device.Name + "?")) return;
                address = p.Url;
            }
            else
            {
                // Without a catalog package the user pastes a link. An empty answer or Cancel ends
                // here.
                address = AskLink("Paste the direct HTTPS ZIP link of the official driver for:\n" + a.Device.Name + "\n" + string.Join("; ", a.Device.HardwareIds ?? new string[0]) + "\n\nChoose the exact model, Windows version and architecture on the manufacturer's site. Only INFs that name this device are installed.");
                if (string.IsNullOrEmpty(address)) return;
            }
            // The build and architecture come from the report the plan used, not from the running
            // system, so INFs are chosen for that target.
            int windowsBuild; bool x64; DriverPlanner.Target(report, out windowsBuild, out x64); var device = a.Device; HardwareReport next = null;
            // A fresh temp folder named with a new GUID keeps each run's files apart.
            string folder = Path.Combine(Path.GetTempPath(), "FenvaVio-driver-" + Guid.NewGuid().ToString("N"));
            Work("Installing manufacturer driver for " + device.Name, delegate
            {
                if (!BeforeInstall()) return;
                int code; string installer = null;
                // A direct installer is used only for a catalog package whose InstallKind is set,
                // is not "Inf", and names no installer inside an archive. A pasted link is always
                // handled as a ZIP.
                bool exe = p != null && p.InstallKind != null && p.InstallKind != "Inf" && string.IsNullOrWhiteSpace(p.InstallerPath);
                if (exe) installer = VendorDriver.DownloadSignedExe(address, folder, Log, p.Sha256, p.ExpectedSigner);
                else
                {
                    // A pasted link has no published hash, so null is passed for it.
                    string zip = VendorDriver.DownloadZip(address, folder, Log, p == null ? null : p.Sha256);
                    // A package that names an installer inside its ZIP has that file extracted and
                    // checked against the expected signer; no INFs are installed for it.
                    if (p != null && !string.IsNullOrWhiteSpace(p.InstallerPath)) installer = VendorDriver.ExtractSignedInstaller(zip, Path.Combine(folder, "package"), p.InstallerPath, p.ExpectedSigner);
                    else
                    {
                        // Only INFs that name the device for the target build and architecture are
                        // extracted. A catalog package adds its own INF options.
                        var infs = p == null ? VendorDriver.ExtractMatchingInf(zip, Path.Combine(folder, "package"), device, windowsBuild, x64)
                            : VendorDriver.ExtractMatchingInf(zip, Path.Combine(folder, "package"), device, windowsBuild, x64, p.AllowWin10InfOnWin11, p.CompanionInfNames, p.PreferredInfPath, p.InnerArchivePath);
                        // INF catalog signatures are checked only for a catalog package.
                        if (p != null) VendorDriver.VerifyInfCatalogSignatures(infs, p.ExpectedCatalogSigner, x64);
                        int worst = 0;
                        // Each INF is installed in turn with a 30-minute limit, and the arguments
                        // use the running system's build. worst keeps the most severe code: any
                        // failure sets 1 and stays there, and a 3010 raises 0 to 3010. For
                        // example, codes 0, 3010, 0 give 3010 and a restart notice; codes 0, 5,
                        // 3010 give 1 and InstallResult throws.
                        foreach (var inf in infs) { Log(Core.Run(Pnputil, Core.InfArguments(inf, Environment.OSVersion.Version.Build), 1800000, out code)); if (code != 0 && worst != 1) worst = code == 3010 ? 3010 : 1; }
                        InstallResult(worst);
                    }
                }
                // An installer gets a one-hour limit, and its exit code is judged the same way as
                // pnputil's.
                if (installer != null) { Log("Starting the verified installer: " + Path.GetFileName(installer)); Log(Core.Run(installer, "", 3600000, out code)); InstallResult(code); }
                // Only the one device that was worked on is observed.
                next = Observe(new[] { device });
            }, delegate { if (next != null) SetReport(next, false); });
        }

        void InstallInf()
        {
            if (!Local() || !Admin()) return;
            using (var d = new OpenFileDialog { Title = "Choose the INF of a complete, extracted official driver package", Filter = "Driver setup information|*.inf" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var file = d.FileName; HardwareReport next = null;
                // Installs one chosen INF, again only after a successful backup. Its exit code
                // decides the result, and a full rescan follows.
                Work("Installing local INF package", delegate { if (!BeforeInstall()) return; int code; Log(Core.Run(Pnputil, Core.InfArguments(file, Environment.OSVersion.Version.Build), 1800000, out code)); InstallResult(code); next = Core.Scan(); }, delegate { if (next != null) SetReport(next, false); });
            }
        }

        void InstallFolder()
        {
            if (!Local() || !Admin()) return;
            using (var d = new FolderBrowserDialog { Description = "Choose a folder of complete, extracted official driver packages" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var folder = d.SelectedPath; HardwareReport next = null;
                // Core.InstallDirectory returns a single code for the whole folder, which
                // InstallResult judges.
                Work("Installing driver folder", delegate { if (!BeforeInstall()) return; InstallResult(Core.InstallDirectory(folder, Log)); next = Core.Scan(); }, delegate { if (next != null) SetReport(next, false); });
            }
        }

        /// <summary>
        /// Exports third-party drivers into a new folder with the hardware report, then seals and
        /// verifies it so that "Verify and restore" accepts it.
        /// </summary>
        void BackupDrivers()
        {
            if (!Local() || !Admin()) return;
            using (var d = new FolderBrowserDialog { Description = "Choose a USB drive or folder for the driver backup" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // A local timestamp plus six GUID hex characters gives a fresh folder, so two
                // backups in the same second do not share a folder.
                string destination = Path.Combine(d.SelectedPath, "FenvaVio-Drivers-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
                Work("Backing up installed drivers", delegate
                {
                    Directory.CreateDirectory(destination); int code; Log(Core.ExportDrivers(destination, out code));
                    // A non-zero export code stops before the report and seal are written, and the
                    // message names the folder holding the partial files.
                    if (code != 0) throw new InvalidOperationException("Windows could not complete the driver export (exit code " + code + "). Partial files: " + destination);
                    // The scan report is written before Seal so it is already in the folder when
                    // the folder is sealed. Verify then runs at once on the sealed result.
                    Core.Export(Core.Scan(), Path.Combine(destination, "hardware-report.json")); DriverBackup.Seal(destination); DriverBackup.Verify(destination);
                }, delegate { MessageBox.Show(this, "Driver backup created and verified:\n\n" + destination + "\n\nUse Recovery › Verify and restore to bring these drivers back.", "Driver backup"); });
            }
        }

        void CreateRestorePoint()
        {
            if (!Local() || !Admin()) return;
            // Unlike in BeforeInstall, a failed restore point is an error here, because creating
            // one is the whole task.
            Work("Creating restore point", delegate { if (!Core.CreateRestorePoint(Log)) throw new InvalidOperationException("No restore point was created. See Activity."); });
        }

        void BiosTab()
        {
            // The body goes in row 1 and the action bar in row 2 of the page that Page returns.
            var page = Page("BIOS", "Board and BIOS facts, firmware that Windows Update offers for this exact PC, and the manufacturer's own method.\nStaging hands a package to Windows; it is not a completed flash. Rescan after restart to verify.");
            var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The overview and route rows size to their text, the firmware grid takes the
            // remaining height, and the status line sizes to its text.
            body.RowStyles.Add(new RowStyle(SizeType.AutoSize)); body.RowStyles.Add(new RowStyle(SizeType.AutoSize)); body.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); body.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            biosOverview.Font = new Font("Segoe UI", 11f); biosOverview.ForeColor = ink; biosOverview.Text = "Scan this PC to read its board and BIOS.";
            biosRoute.ForeColor = muted;
            body.Controls.Add(biosOverview, 0, 0); body.Controls.Add(biosRoute, 0, 1);
            // The grid is read-only: an offer is staged with the button, never edited in place.
            Grid(firmwareGrid); firmwareGrid.ReadOnly = true; Column(firmwareGrid, "Windows Update firmware offer", 55); Column(firmwareGrid, "UEFI hardware ID", 45);
            body.Controls.Add(firmwareGrid, 0, 2); body.Controls.Add(firmwareStatus, 0, 3);
            page.Controls.Add(body, 0, 1);
            var bar = Bar();
            bar.Controls.Add(ActionButton("Manufacturer BIOS update", VendorBiosGuide));
            bar.Controls.Add(ActionButton("Stage selected firmware", StageSelectedFirmware));
            bar.Controls.Add(ActionButton("BIOS technical details", BiosAdvanced));
            page.Controls.Add(bar, 0, 2);
        }

        void UpdateBios()
        {
            if (report == null) return;
            biosOverview.Text = "BOARD  " + report.BoardManufacturer + " · " + report.BoardProduct + " · revision " + (string.IsNullOrEmpty(report.BoardRevision) ? "not reported" : report.BoardRevision) +
                "\nBIOS   " + report.BiosVersion + " · " + report.BiosDate + (string.IsNullOrEmpty(report.BiosManufacturer) ? "" : " · " + report.BiosManufacturer);
            biosRoute.Text = VendorFirmware.Route(report);
            firmwareGrid.Rows.Clear();
            // An imported report gets no offer rows. Otherwise only offers that
            // FirmwarePolicy.Matches ties to an exact UEFI hardware ID of a present device get a
            // row, and each row keeps its offer in the Tag.
            if (!imported) foreach (var u in offers.Where(u => FirmwarePolicy.Matches(report, u))) firmwareGrid.Rows[firmwareGrid.Rows.Add(u.Title, u.HardwareId)].Tag = u;
            // Messages are chosen in this order: imported report, then no check yet, then zero
            // matches, then the count of matches.
            firmwareStatus.Text = imported ? "Imported report · firmware offers are checked for this PC only." : !checkedUpdates ? "Check drivers to look for Windows Update firmware offers for this PC." :
                firmwareGrid.Rows.Count == 0 ? "No Windows Update firmware offer matches this PC's UEFI hardware ID." : firmwareGrid.Rows.Count + " firmware offer(s) match this PC exactly. Select one to stage it.";
        }

        /// <summary>
        /// Stages the selected offer after the acknowledgments the notices describe.
        /// </summary>
        void StageSelectedFirmware()
        {
            if (!Local()) return;
            // The offer comes from the firmware grid's current row. With no row, or no offer in
            // its Tag, nothing is staged.
            var u = firmwareGrid.CurrentRow == null ? null : firmwareGrid.CurrentRow.Tag as DriverUpdate;
            if (u == null) { MessageBox.Show(this, "Select a firmware offer first. Check drivers to look for offers."); return; }
            if (!Admin()) return;
            // Each of the three statements needs its own confirmation. Declining any one stops
            // before the licence is shown and before anything is downloaded.
            foreach (var point in new[] { "This PC stays on external power until the restart and any firmware update have finished.", "Drive encryption is suspended, or its recovery key is at hand: a firmware change can make BitLocker ask for it.", "Staging hands the package to Windows. It is not a completed flash; Windows may apply it during restart, and FenvaVio verifies nothing until you rescan." })
                if (!Confirm("Stage " + u.Title + "?\n\nI confirm: " + point)) return;
            if (!ReviewTerms(u.Title, u.Eula)) return;
            int window = Handle.ToInt32(); HardwareReport next = null;
            // Staging is followed by a rescan, and its report replaces the current one.
            Work("Downloading and staging firmware", delegate { Core.StageFirmware(u, window, Log); next = Core.Scan(); }, delegate { SetReport(next, false); });
        }

        static string Encryption()
        {
            var lines = new List<string>();
            // Queries the volume-encryption class in its own WMI namespace. ProtectionStatus "1"
            // reads as on, "0" as off, and anything else as unknown.
            using (var s = new ManagementObjectSearcher(@"root\CIMV2\Security\MicrosoftVolumeEncryption", "SELECT DriveLetter,ProtectionStatus FROM Win32_EncryptableVolume"))
            using (var rows = s.Get())
                foreach (ManagementObject o in rows) lines.Add(Convert.ToString(o["DriveLetter"]) + " protection " + (Convert.ToString(o["ProtectionStatus"]) == "1" ? "on" : Convert.ToString(o["ProtectionStatus"]) == "0" ? "off" : "unknown"));
            // When no volume rows come back, a fixed message is returned instead of an empty
            // string.
            return lines.Count == 0 ? "no encryptable volume reported" : string.Join(", ", lines);
        }

        /// <summary>
        /// A read-only check of what firmware staging depends on.
        /// </summary>
        void FirmwareReadiness()
        {
            string text = null;
            Work("Checking firmware readiness", delegate
            {
                bool power, battery; float fraction; var lines = new List<string> { "FIRMWARE READINESS · read-only, nothing was changed" };
                lines.Add("Power: " + FirmwarePolicy.Power(out power, out fraction, out battery));
                bool restart = FirmwarePolicy.RestartPending(); lines.Add("Pending restart: " + (restart ? "yes" : "no"));
                // A failed encryption query becomes a line in the output and does not end the
                // check.
                try { lines.Add("Drive encryption: " + Encryption()); } catch (Exception e) { lines.Add("Drive encryption: status unavailable (" + e.Message + ")"); }
                // The verdict uses the same BlockReason rule that EnsureReady applies, so an empty
                // reason means nothing blocks staging.
                string reason = FirmwarePolicy.BlockReason(power, fraction, battery, restart);
                lines.Add(reason == "" ? "Verdict: no blocking condition found." : "Verdict: blocked · " + reason);
                text = string.Join("\r\n", lines);
            }, delegate { biosDetails.Text = text; });
        }

        void HashFirmware()
        {
            using (var d = new OpenFileDialog { Title = "Choose a firmware file to hash" })
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                var path = d.FileName; string hash = null;
                // The hash runs in the Work body and is only displayed, together with its limits;
                // nothing is compared against it.
                Work("Hashing firmware file", delegate { hash = RescueKit.Hash(path); }, delegate { biosDetails.Text = "SHA-256 of " + path + "\r\n" + hash + "\r\n\r\nA checksum proves the file's identity only. It does not prove that the file suits this PC, board revision or BIOS version."; });
            }
        }
    }
}
