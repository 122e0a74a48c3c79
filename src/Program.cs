/*
 * Acts as a single executable that is the desktop app, its own per-user installer and uninstaller,
 * and a set of headless modes picked by the first command-line argument. Scan, update-search,
 * diagnose, preview and self-test modes write their output to the path given as the second
 * argument and return 0, while any exception in them becomes an error file beside that path.
 * Install copies the running executable into a per-user folder, adds Start menu shortcuts and
 * registers an uninstall entry; Uninstall reverses those steps and hands deletion of the
 * executable to a delayed PowerShell process.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace FenvaVio
{
    internal static class Program
    {
        /// <summary>
        /// Per-user uninstall registration key, written by Install and deleted as a whole tree by
        /// Uninstall.
        /// </summary>
        private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FenvaVio";

        [DllImport("user32.dll")]
        private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

        [STAThread]
        private static int Main(string[] args)
        {
            // Silent flags are recognised in any position and in any letter case, while the other
            // modes are matched only as the first argument and are case-sensitive.
            var silentSetup = args.Any(a => a.Equals("/S", StringComparison.OrdinalIgnoreCase) || a.Equals("/silent", StringComparison.OrdinalIgnoreCase) || a.Equals("--silent", StringComparison.OrdinalIgnoreCase));
            // For a preview whose arguments include 96dpi, passes -1 to the thread DPI awareness
            // call, and any exception from that call is swallowed.
            if (args.Length > 0 && args[0] == "--preview" && args.Contains("96dpi"))
                try { SetThreadDpiAwarenessContext(new IntPtr(-1)); } catch { }
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // In self-test or preview runs with an output path, a UI-thread exception is written
            // to that path plus .error.txt and the process exits with 1 instead of showing the
            // diagnostics window.
            Application.ThreadException += (sender, e) => { if (args.Length > 1 && (args[0] == "--self-test" || args[0] == "--preview")) { File.WriteAllText(args[1] + ".error.txt", e.Exception.ToString()); Environment.Exit(1); } Diagnostics.Show(e.Exception); };
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // The second argument is the export path for the scanned report.
                if (args.Length > 0 && args[0] == "--scan-report") { Core.Export(Core.Scan(), args[1]); return 0; }
                if (args.Length > 0 && args[0] == "--check-updates") { Action<string> log = line => File.AppendAllText(args[1], line + Environment.NewLine); Core.SearchUpdates(log); return 0; }
                if (args.Length > 0 && args[0] == "--diagnose")
                {
                    // Every log line is appended straight to the file at the second argument, so
                    // output from earlier runs is kept.
                    var report = Core.Scan(); Action<string> log = line => File.AppendAllText(args[1], line + Environment.NewLine);
                    log(report.Windows + " | " + report.BoardProduct + " | BIOS " + report.BiosVersion);
                    var updates = Core.SearchUpdates(log); var actions = DriverPlanner.Build(report, updates, log);
                    // Counts the distinct device categories that are in the planner's Essential
                    // set, not the devices themselves.
                    log("Inventory: " + report.Devices.Count + "; core areas: " + report.Devices.Select(d => d.Category).Distinct().Where(c => DriverPlanner.Essential.Contains(c)).Count());
                    // Each planned action names the update title if there is one, otherwise the
                    // vendor title, otherwise says no verified package was found.
                    foreach (var a in actions) log(a.Device.Name + " | " + a.Reason + " | " + (a.Update != null ? a.Update.Title : a.Vendor != null ? a.Vendor.Title : "No verified package"));
                    log("Verified selectable offers: " + actions.Count(a => a.CanSelect));
                    return 0;
                }
                if (args.Length > 1 && args[0] == "--setup-preview") { SetupDialogs.SaveInstallPreview(args[1]); return 0; }
                if (args.Length > 1 && args[0] == "--app-review-preview") { using (var review = new MainForm(true)) review.SaveAppReviewPreview(args[1]); return 0; }
                if (args.Length > 0 && args[0] == "--self-test") { SelfTest(args[1]); return 0; }
                // The third argument goes to SavePreview as a number, a fourth argument of light
                // selects light mode, and the fifth and sixth set the window width and height;
                // MinimumSize is cleared first so small test sizes are not enlarged, and DoEvents
                // lets the form lay out before it is captured.
                if (args.Length > 0 && args[0] == "--preview") { using (var f = new MainForm(true)) { f.Show(); Application.DoEvents(); if (args.Length > 5) { f.MinimumSize = Size.Empty; f.Size = new Size(int.Parse(args[4]), int.Parse(args[5])); Application.DoEvents(); } f.SavePreview(args[1], args.Length > 2 ? int.Parse(args[2]) : 0, args.Length > 3 && args[3] == "light"); f.Hide(); } return 0; }
                if (args.Length > 0 && args[0] == "--uninstall-silent") { Uninstall(true); return 0; }
                if (args.Length > 0 && args[0] == "--uninstall") { Uninstall(false); return 0; }
                // The installer runs when the executable's file name ends with Setup or when
                // --install is given, and its return value becomes the process exit code.
                if (Path.GetFileNameWithoutExtension(Application.ExecutablePath).EndsWith("Setup", StringComparison.OrdinalIgnoreCase) || (args.Length > 0 && args[0] == "--install")) return Install(silentSetup);
                Application.Run(new MainForm(args.Length > 0 && args[0] == "--demo"));
                return 0;
            }
            catch (Exception ex)
            { if (args.Length > 1 && (args[0] == "--scan-report" || args[0] == "--self-test" || args[0] == "--preview" || args[0] == "--check-updates" || args[0] == "--diagnose")) File.WriteAllText(args[1] + ".error.txt", ex.ToString()); else if (silentSetup) { try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "FenvaVio-Setup.log"), ex.ToString()); } catch { } } else MessageBox.Show(ex.Message, "FenvaVio", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
        }

        /// <summary>
        /// Both folders are per-user locations, so installing and uninstalling write only to the
        /// current user's profile and registry hive.
        /// </summary>
        private static string InstallFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FenvaVio"); } }
        private static string StartFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FenvaVio"); } }
        private static void Shortcut(string path, string target, string args)
        {
            // Creates the .lnk file through the WScript.Shell COM object, with the working
            // directory set to the target's folder.
            dynamic shell = Core.Com("WScript.Shell"); dynamic link = shell.CreateShortcut(path); link.TargetPath = target; link.Arguments = args; link.WorkingDirectory = Path.GetDirectoryName(target); link.Description = "Windows hardware and official driver assistant"; link.Save();
        }
        private static int Install(bool silent)
        {
            // Returns 1602 as the exit code when the user declines the interactive confirmation,
            // before anything is written.
            if (!silent && !SetupDialogs.ConfirmInstall(InstallFolder)) return 1602;
            Directory.CreateDirectory(InstallFolder); var installed = Path.Combine(InstallFolder, "FenvaVio.exe");
            // Copying is skipped when setup is already running from the installed path, because
            // File.Copy onto its own source fails.
            if (!string.Equals(Application.ExecutablePath, installed, StringComparison.OrdinalIgnoreCase)) File.Copy(Application.ExecutablePath, installed, true);
            Directory.CreateDirectory(StartFolder);
            Shortcut(Path.Combine(StartFolder, "FenvaVio.lnk"), installed, "");
            Shortcut(Path.Combine(StartFolder, "Uninstall FenvaVio.lnk"), installed, "--uninstall");
            // The uninstall commands quote the executable path so an install folder containing
            // spaces still parses, and NoModify and NoRepair are set to 1.
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath)) { key.SetValue("DisplayName", "FenvaVio"); key.SetValue("DisplayVersion", "1.0.4"); key.SetValue("Publisher", "TorriVio Studio"); key.SetValue("InstallLocation", InstallFolder); key.SetValue("DisplayIcon", installed); key.SetValue("UninstallString", '"' + installed + "\" --uninstall"); key.SetValue("QuietUninstallString", '"' + installed + "\" --uninstall-silent"); key.SetValue("NoModify", 1, RegistryValueKind.DWord); key.SetValue("NoRepair", 1, RegistryValueKind.DWord); }
            // Launches the installed copy only in interactive setup and only when the completion
            // dialog returns true.
            if (!silent && SetupDialogs.Completed()) Process.Start(installed);
            return 0;
        }

        private static void Uninstall(bool silent)
        {
            if (!silent && !SetupDialogs.ConfirmUninstall()) return;
            foreach (var name in new[] { "FenvaVio.lnk", "Uninstall FenvaVio.lnk" }) { var p = Path.Combine(StartFolder, name); if (File.Exists(p)) File.Delete(p); }
            // The Start menu folder is removed only when nothing else is left in it.
            if (Directory.Exists(StartFolder) && Directory.GetFileSystemEntries(StartFolder).Length == 0) Directory.Delete(StartFolder);
            // Passing false means a missing key does not throw.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
            var target = Path.Combine(InstallFolder, "FenvaVio.exe");
            // A running executable cannot delete itself, so a separate PowerShell script waits
            // three seconds and then removes the exe, and removes the folder too if it is then
            // empty; single quotes are doubled so the paths stay valid PowerShell literals.
            var cleanup = "Start-Sleep -Seconds 3; $target='" + target.Replace("'", "''") + "'; if(Test-Path -LiteralPath $target){Remove-Item -LiteralPath $target -Force}; $folder='" + InstallFolder.Replace("'", "''") + "'; if((Test-Path -LiteralPath $folder) -and @(Get-ChildItem -LiteralPath $folder -Force).Count -eq 0){Remove-Item -LiteralPath $folder}";
            var powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            // EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces, so no quoting of the script is needed.
            Process.Start(new ProcessStartInfo(powerShell, "-NoProfile -NonInteractive -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(cleanup))) { UseShellExecute = false, CreateNoWindow = true });
        }

        private static void SelfTest(string output)
        {
            var log = new StringBuilder();
            // The first failed check throws, so the PASS log reaches the output file only when
            // every check passes; otherwise Main's catch writes the exception to the .error.txt
            // file.
            Action<bool, string> check = (ok, name) => { if (!ok) throw new Exception("FAIL: " + name); log.AppendLine("PASS: " + name); };
            check(new Device { ProblemCode = 28 }.Status == "Missing driver", "Windows code 28 is missing driver");
            check(new Device { ProblemCode = 22 }.Status == "Disabled", "Disabled is not missing");
            check(new Device { ProblemCode = 43 }.Status.Contains("43"), "Device failure is not missing");
            check(new Device { ProblemCode = 0 }.Status == "No driver metadata", "Absent metadata does not invent a missing driver");
            check(Core.Category(null, "Unknown device", new[] { @"PCI\CC_0200" }) == "Network", "Unknown network controller classified by PCI ID");
            check(Core.Category(null, "Unknown device", new[] { @"PCI\CC_0403" }) == "Audio", "Unknown audio classified by PCI ID");
            check(Core.Category("Printer", "USB printer", null) == "Printer", "Other device classes preserved");
            var sample = MainForm.Demo();
            check(Core.BoardUrl(sample) == "https://www.msi.com/Motherboard/PRO-B650-VC-WIFI/support", "Exact known board official support");
            check(Core.VendorUrl(sample.Devices[1], sample).StartsWith("https://www.nvidia.com/"), "GPU vendor route");
            check(Core.VendorUrl(sample.Devices[0], sample).StartsWith("https://www.msi.com/"), "Integrated network OEM priority");
            // Once board and system makers are unknown, a URL placed in the product text must give
            // an empty link rather than pass through.
            sample.BoardManufacturer = "Unknown"; sample.BoardProduct = "https://malicious.example/"; sample.SystemManufacturer = "Unknown";
            check(Core.BoardUrl(sample) == "", "Report text cannot become navigation URL");
            string report = output + ".roundtrip.json"; Core.Export(sample, report);
            var imported = Core.Import(report);
            check(imported.Devices.Count == 5 && imported.Devices[0].ProblemCode == 28, "Offline report round trip");
            // Import must reject both an unknown schema number and a null device entry with
            // InvalidDataException.
            File.WriteAllText(report, "{\"Schema\":999,\"Devices\":[]}");
            bool rejected = false; try { Core.Import(report); } catch (InvalidDataException) { rejected = true; }
            check(rejected, "Unknown report schema rejected");
            File.WriteAllText(report, "{\"Schema\":1,\"Devices\":[null]}");
            rejected = false; try { Core.Import(report); } catch (InvalidDataException) { rejected = true; }
            check(rejected, "Null device report rejected");
            File.Delete(report);
            // Build 10240 must produce the older /i /a arguments and build 14393 the /add-driver
            // form.
            check(Core.InfArguments(@"C:\Drivers\test.inf", 10240) == "/i /a \"C:\\Drivers\\test.inf\"", "Original Windows 10 uses legacy PnPUtil syntax");
            check(Core.InfArguments(@"C:\Drivers\test.inf", 14393) == "/add-driver \"C:\\Drivers\\test.inf\" /install", "Windows 10 1607 and later use modern PnPUtil syntax");
            WorkflowTests.Run(check);
            UiRegression.Run(check);
            // Each fixture folder gets a fresh GUID suffix, so repeated runs never reuse a folder.
            FeatureTests.Run(check, output + ".fixtures-" + Guid.NewGuid().ToString("N"));
            VendorDriver.SelfTest(check, output + ".vendor-fixtures-" + Guid.NewGuid().ToString("N"));
            VendorCatalog.SelfTest(check);
            File.WriteAllText(output, log.ToString());
        }
    }
}
