/*
 * Self-test covering history storage, rescue kits, firmware and driver-backup checks, setup rules
 * and WinGet command building. Each expectation is reported through check as a pass flag plus a
 * description. The steps share state and depend on order: one HistoryEntry is saved, updated and
 * then given a bad id, and the kit and backup folders are built, verified and then tampered with.
 * root is created if needed but never emptied, and the kit folder must start empty because
 * RescueKit.Create rejects a nonempty folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace FenvaVio
{
    public static class FeatureTests
    {
        /// <summary>
        /// Returns true when the action throws any exception and false when it returns, so
        /// rejections are asserted without regard to exception type.
        /// </summary>
        private static bool Rejects(Action action) { try { action(); return false; } catch { return true; } }
        public static void Run(Action<bool, string> check, string root)
        {
            Directory.CreateDirectory(root);
            var store = new HistoryStore(Path.Combine(root, "history"));
            var report = MainForm.Demo();
            report.BootId = "boot-one";
            var entry = new HistoryEntry { Operation = "Test operation", Outcome = "Started", Before = report, RestartRequested = true };
            store.Save(entry);
            check(store.Load().Single().Outcome == "Started", "History persists an unfinished operation without claiming success");
            entry.Outcome = "Failed or incomplete"; entry.After = MainForm.Demo();
            // Saving the same entry again must replace its record, so Load still returns one entry
            // carrying the new outcome.
            store.Save(entry);
            check(store.Load().Count == 1 && store.Load()[0].Outcome == entry.Outcome, "History atomically updates the same record");
            // NeedsRestart is asked first with the boot id given to the Before report and then
            // with a different one.
            check(HistoryStore.NeedsRestart(entry, "boot-one"), "A recorded restart request survives the same boot");
            check(!HistoryStore.NeedsRestart(entry, "boot-two"), "A new boot clears the old reminder without claiming flash success");
            // Set only after the valid saves, so the earlier records stay readable; Save must
            // throw for this id.
            entry.Id = "../escape";
            check(Rejects(() => store.Save(entry)), "History rejects path-like record identities");

            var kitReport = MainForm.Demo();
            string kit = Path.Combine(root, "kit");
            RescueKit.Create(kit, kitReport, Assembly.GetExecutingAssembly().Location);
            // The three files are hardware-report.json, FenvaVio.exe and READ-ME.txt.
            check(RescueKit.Verify(kit).Contains("3 file(s)"), "Rescue kit includes report, app and instructions with matching hashes");
            // The folder now holds the kit from the previous step, so this second Create must
            // throw.
            check(Rejects(() => RescueKit.Create(kit, kitReport, Assembly.GetExecutingAssembly().Location)), "Rescue creation cannot overwrite a nonempty folder");
            // '../escape.exe' contains a slash and 'driver.exe:stream' contains a colon, and
            // SafePath refuses both characters.
            check(Rejects(() => RescueKit.SafePath(kit, "../escape.exe")), "Rescue manifest rejects parent traversal");
            check(Rejects(() => RescueKit.SafePath(kit, "driver.exe:stream")), "Rescue manifest rejects alternate data streams");
            check(RescueKit.Official(new Uri("https://download.msi.com/package.zip")), "Official vendor subdomain is accepted");
            // Only the two exact bucket hosts pass. Other buckets fail, and so does a host that
            // merely continues after a bucket name, since it meets neither the exact match nor the
            // domain suffix test.
            check(RescueKit.Official(new Uri("https://plugable.s3.amazonaws.com/bin/USB-BT5/driver.zip")) && RescueKit.Official(new Uri("https://plugable.s3.us-east-1.amazonaws.com/bin/driver.zip")) && !RescueKit.Official(new Uri("https://other.s3.us-east-1.amazonaws.com/driver.zip")) && !RescueKit.Official(new Uri("https://other.s3.amazonaws.com/driver.zip")) && !RescueKit.Official(new Uri("https://plugable.s3.amazonaws.com.evil.example/driver.zip")), "Plugable's exact download host is accepted without allowing other S3 buckets");
            check(!RescueKit.Official(new Uri("https://msi.com.evil.example/package.zip")), "Lookalike suffix is rejected");
            check(!RescueKit.Official(new Uri("http://download.msi.com/package.zip")), "Rescue download requires HTTPS");
            // This extra file is deleted again before the next step, so the following rejection
            // comes from the changed README hash rather than from the unlisted-file check.
            File.WriteAllText(Path.Combine(kit, "unlisted.txt"), "unlisted");
            check(Rejects(() => RescueKit.Verify(kit)), "Rescue verification rejects unlisted transfer files");
            File.Delete(Path.Combine(kit, "unlisted.txt"));
            File.AppendAllText(Path.Combine(kit, "READ-ME.txt"), "changed");
            check(Rejects(() => RescueKit.Verify(kit)), "Changed kit bytes fail transfer verification");

            var msi = MainForm.Demo();
            msi.BoardRevision = "1.0";
            check(VendorFirmware.ExactMsi(msi), "MSI profile matches exact model and revision");
            msi.BoardRevision = "2.0";
            check(!VendorFirmware.ExactMsi(msi), "MSI profile rejects unconfigured revision");
            check(VendorFirmware.MsiDownload(new Uri("https://download.msi.com/bios/mb/example.zip")), "MSI preparation accepts official BIOS ZIP path");
            check(!VendorFirmware.MsiDownload(new Uri("https://download.msi.com.evil.example/bios/mb/example.zip")), "MSI preparation rejects lookalike host");
            check(!VendorFirmware.MsiDownload(new Uri("http://download.msi.com/bios/mb/example.zip")), "MSI preparation rejects HTTP");

            string backup = Path.Combine(root, "backup");
            Directory.CreateDirectory(backup);
            // The backup starts with only the exported report and is then sealed. Verify is
            // expected to return that report, checked by BoardProduct.
            Core.Export(kitReport, Path.Combine(backup, "hardware-report.json"));
            DriverBackup.Seal(backup);
            check(DriverBackup.Verify(backup).BoardProduct == kitReport.BoardProduct, "Backup supports a new PC with no third-party packages");
            Directory.CreateDirectory(Path.Combine(backup, "package"));
            File.WriteAllText(Path.Combine(backup, "package", "test.inf"), "test fixture only");
            // Resealing after adding a nested file must record its hash, so the later append to
            // that file makes Verify fail.
            DriverBackup.Seal(backup);
            check(DriverBackup.Verify(backup).BoardProduct == kitReport.BoardProduct, "Nested driver backup hashes verify");
            File.AppendAllText(Path.Combine(backup, "package", "test.inf"), "changed");
            check(Rejects(() => DriverBackup.Verify(backup)), "Changed driver backup is rejected");
            check(Rejects(() => DriverBackup.Resolve(backup, "../escape.inf")), "Driver backup rejects traversal");
            // While the boot id is unchanged, staging must not read as a completed flash. Only
            // after the after-report gets a new BootId and a different BiosVersion should the text
            // report a BIOS change.
            var staged = MainForm.Demo();
            staged.BootId = "one";
            var firmwareAfter = MainForm.Demo();
            firmwareAfter.BootId = "one";
            var staging = new HistoryEntry { Before = staged, Operation = "Downloading and staging firmware", Outcome = "Staged" };
            check(MainForm.VerificationText(staging, firmwareAfter).Contains("completion is not verified"), "Firmware staging is not reported as completed flashing");
            firmwareAfter.BootId = "two";
            firmwareAfter.BiosVersion = "new";
            check(MainForm.VerificationText(staging, firmwareAfter).Contains("BIOS version changed after restart"), "Verification reports observed BIOS change after restart");

            // A Network device with problem code 28 is expected to be eligible; the same device
            // with code 0 is not.
            check(MainForm.SetupEligible(new DriverAction { Device = new Device { ProblemCode = 28, Category = "Network" }, Update = new DriverUpdate(), Category = "Network" }, 1), "Setup networking prioritizes missing network drivers");
            check(!MainForm.SetupEligible(new DriverAction { Device = new Device { ProblemCode = 0, Category = "Network" }, Update = new DriverUpdate(), Category = "Network" }, 1), "Setup does not recommend optional network updates");
            // Export record reused for the plain, array-wrapped and altered-host source cases.
            const string source = "{\"Name\":\"winget\",\"Arg\":\"https://cdn.winget.microsoft.com/cache\",\"Type\":\"Microsoft.PreIndexed.Package\"}";
            check(AppPackages.TrustedSource(source), "App installs recognize the default Microsoft source");
            check(AppPackages.TrustedSource("[" + source + "]"), "App installs accept Microsoft's array-format source export");
            check(!AppPackages.TrustedSource(source.Replace("cdn.winget.microsoft.com", "unrelated.example")), "A redefined WinGet source is rejected");
            check(AppPackages.RefreshSourceArguments.Contains("--name winget") && AppPackages.RefreshSourceArguments.Contains("--disable-interactivity") && !AppPackages.RefreshSourceArguments.Contains("reset") && !AppPackages.RefreshSourceArguments.Contains("--force"), "Catalog recovery refreshes only the official WinGet source without resetting user sources");
            check(AppPackages.Catalog.Length == 18, "Common app catalog contains 18 reviewed package IDs");
            // The install command for Catalog[0] must select exactly and carry both agreement
            // flags. It must have no batch, reboot, hash-skip or non-interactive flag.
            string install = AppPackages.Command(AppPackages.Catalog[0], true);
            check(install.StartsWith("install ") && install.Contains("--exact") && install.Contains("--accept-source-agreements") && install.Contains("--accept-package-agreements") && !install.Contains("--disable-interactivity") && !install.Contains("--all") && !install.Contains("--allow-reboot") && !install.Contains("--ignore-security-hash"), "App install or update selects one exact package with Microsoft agreement review");
            // A new OptionalApp whose id carries an extra flag is not in Catalog, so Command must
            // throw.
            check(Rejects(() => AppPackages.Command(new OptionalApp("Injected", "bad --all", ""), true)), "Unknown application cannot become a package command");
            // Runs last so every earlier history assertion still had its records.
            store.Clear();
            check(store.Load().Count == 0, "Clear history removes saved app records");
        }
    }
}
