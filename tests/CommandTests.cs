/*
 * Runs Program.Main's jobs as separate processes and checks their exit codes and output files. It
 * covers the self-test's PASS lines, the scan report read back through Core.Import, and the
 * Windows Update and diagnose logs. A silent install followed by a silent uninstall must leave no
 * copied program, Start-menu folder or per-user uninstall key.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using System.Linq;
using Xunit;
using static FenvaVio.Tests.Harness;

namespace FenvaVio.Tests
{
    /// <summary>The command-line jobs of Program.Main, in their own process.</summary>
    public class CommandTests
    {
        [Fact]
        public void SelfTestPassesEveryCheck()
        {
            string output = Temp("self-test.txt");
            Assert.Equal(0, Program("--self-test", output));
            var lines = File.ReadAllLines(output);
            // Every one of more than 140 lines must start with "PASS: ", so any failing or
            // differently labelled check fails the test.
            Assert.True(lines.Length > 140 && lines.All(l => l.StartsWith("PASS: ")));
            Assert.Contains("PASS: Catalog match refuses two equally narrow packages", lines);
        }

        [Fact]
        public void ScanReportWritesTheStandInPc()
        {
            Pc(); string output = Temp("scan.json");
            Assert.Equal(0, Program("--scan-report", output));
            var report = Core.Import(output);
            Assert.Equal("PRO B650-VC WIFI (MS-7D78)", report.BoardProduct);
            Assert.Equal(6, report.Devices.Count);
            // Of the six devices, exactly these two report problem code 28, in this order.
            Assert.Equal(new[] { "Ethernet Controller", "Network Controller" }, report.Devices.Where(d => d.ProblemCode == 28).Select(d => d.Name));
        }

        [Fact]
        public void CheckUpdatesAsksWindowsUpdateForTheOffers()
        {
            Pc(); string output = Temp("updates.log");
            Assert.Equal(0, Program("--check-updates", output));
            Assert.StartsWith("3 driver package(s) returned by Windows Update.", File.ReadAllLines(output)[1]);
        }

        [Fact]
        public void DiagnoseWritesOnePlanLinePerDevice()
        {
            Pc(); string output = Temp("diagnose.log");
            Assert.Equal(0, Program("--diagnose", output));
            var log = File.ReadAllLines(output);
            // The offer count is on the third line (index 2) here, one line later than in the
            // --check-updates log.
            Assert.Contains("3 driver package(s) returned by Windows Update", log[2]);
            // Each plan line is device, then status and reason, then the offer title or "No
            // verified package", joined by " | ".
            Assert.Contains("Network Controller | Missing driver · Windows Update package matches this device | MediaTek, Inc. - Net - 3.3.0.908", log);
            Assert.Contains("Ethernet Controller | Missing driver · no verified package; use the official support page | No verified package", log);
            Assert.Contains("NVIDIA GeForce RTX 4060 | Optional · the device works; version not compared | NVIDIA - Display - 32.0.15.6614", log);
            // The last line counts only verified, selectable offers: two here, while Windows
            // Update returned three.
            Assert.Equal("Verified selectable offers: 2", log.Last());
        }
    
        [Fact]
        public void SilentInstallThenUninstallLeavesNothingBehind()
        {
            Pc();
            string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FenvaVio"), copy = Path.Combine(programs, "FenvaVio.exe");
            string menu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "FenvaVio"), key = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FenvaVio";
            Assert.Equal(0, Program("--install", "/S"));
            // The installed copy must be byte-identical to the executable under test.
            Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(copy));
            // The shortcuts are read as plain key=value text, the format the shell class writes.
            Assert.Contains("Arguments=--uninstall", File.ReadAllText(Path.Combine(menu, "Uninstall FenvaVio.lnk")));
            Assert.Contains("Target=" + copy, File.ReadAllText(Path.Combine(menu, "FenvaVio.lnk")));
            // The quiet uninstall command quotes the copied path and passes --uninstall-silent,
            // the job the test runs next.
            using (var entry = Registry.CurrentUser.OpenSubKey(key)) Assert.Equal("\"" + copy + "\" --uninstall-silent", entry.GetValue("QuietUninstallString"));
            Assert.Equal(0, Program("--uninstall-silent"));
            Assert.False(Directory.Exists(menu));
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
            // The installed folder may still exist after the uninstall process returns, so the
            // test polls up to 100 times at 200 ms, about 20 seconds, before asserting.
            for (int i = 0; i < 100 && Directory.Exists(programs); i++) Thread.Sleep(200);
            Assert.False(Directory.Exists(programs), "The delayed clean-up removes the installed copy");
        }
    }
}
