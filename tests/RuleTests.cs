/*
 * Checks the library's rules directly, without the window: history trimming, the daily limit on
 * automatic update checks, how the driver plan picks a vendor package from the report's Windows
 * build and architecture, and the conditions for firmware staging. The firmware test loads a fresh
 * machine file through Pc, then edits that file or the registry between calls, so the order of its
 * steps matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static FenvaVio.Tests.Harness;

namespace FenvaVio.Tests
{
    /// <summary>The rules that the jobs rest on, beyond the self-test's own checks.</summary>
    public class RuleTests
    {
        [Fact]
        public void HistoryKeepsTheFiftyNewestRecords()
        {
            // Temp gives a unique path, so no earlier history can change the count.
            var store = new HistoryStore(Temp("history"));
            // Records are saved one minute apart in start time, from record-0 to record-51.
            for (int i = 0; i < 52; i++) store.Save(new HistoryEntry { Id = "record-" + i, StartedUtc = new DateTime(2026, 1, 1).AddMinutes(i).ToString("o"), Operation = "Installing", Outcome = "Started" });
            // Load returns the 50 newest, newest first: record-51 leads, record-2 ends, and
            // record-0 and record-1 are dropped.
            var kept = store.Load();
            Assert.Equal(50, kept.Count);
            Assert.Equal("record-51", kept.First().Id);
            Assert.Equal("record-2", kept.Last().Id);
        }

        [Fact]
        public void AutomaticUpdateCheckRunsAtMostOnceADay()
        {
            // The last-check marker is this file under local app data, and the test overwrites it
            // directly.
            string last = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriVioStudio", "FenvaVio", "last-update-check.txt");
            AppUpdater.MarkAutomaticCheck();
            Assert.False(AppUpdater.ShouldAutomaticCheck());
            // A round-trip timestamp 25 hours back puts the last check more than a day ago, so a
            // check is due again.
            File.WriteAllText(last, DateTime.UtcNow.AddHours(-25).ToString("o"));
            Assert.True(AppUpdater.ShouldAutomaticCheck());
            Assert.False(AppUpdater.Ready);
        }

        [Fact]
        public void PlanUsesTheWindowsBuildOfTheReport()
        {
            var report = new HardwareReport { Windows = "Microsoft Windows 10 Pro (10.0.19045)", Architecture = "64-bit", BoardManufacturer = "ASUSTeK COMPUTER INC.", Devices = new List<Device> { new Device { Name = "LAN", Category = "Network", ProblemCode = 28, HardwareIds = new[] { "PCI\\VEN_10EC&DEV_8125&SUBSYS_892F1043&REV_05" } } } };
            var log = new List<string>();
            // On the Windows 10 report, the one plan entry, for the LAN device, has no vendor
            // package, and the update whose hardware ID matches no device only produces a log
            // line.
            Assert.Null(DriverPlanner.Build(report, new[] { new DriverUpdate { Title = "Other", HardwareId = "PCI\\VEN_1234" } }, log.Add).Single().Vendor);
            Assert.Equal(new[] { "Left out: Other · its hardware ID PCI\\VEN_1234 matches no device present in this report." }, log);
            // Only the Windows string changes, so the later vendor match comes from the build
            // alone.
            report.Windows = "Microsoft Windows 11 Pro (10.0.22631)";
            Assert.Equal("asus-realtek-lan-1125.27.50.919-win11", DriverPlanner.Build(report, null, log.Add).Single().Vendor.Id);
            // The same report with a 32-bit architecture loses the vendor match again.
            report.Architecture = "32-bit";
            Assert.Null(DriverPlanner.Build(report, null, log.Add).Single().Vendor);
        }

        [Fact]
        public void FirmwareStagingNeedsPowerAndNoPendingRestart()
        {
            string machine = Pc();
            FirmwarePolicy.EnsureReady();
            // Changing the BatteryStatus value in the machine file alone makes EnsureReady throw
            // the power message.
            File.WriteAllText(machine, Harness.Machine().Replace("\"BatteryStatus\": 2", "\"BatteryStatus\": 1"));
            Assert.Equal("Connect external power before staging firmware.", Assert.Throws<InvalidOperationException>(() => FirmwarePolicy.EnsureReady()).Message);
            // A fresh machine file restores the power state, so only the pending-restart key is
            // left to fail the next check.
            Pc();
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending").Close();
            // The finally block deletes the key so that later tests do not see a pending restart.
            try { Assert.True(FirmwarePolicy.RestartPending()); Assert.Throws<InvalidOperationException>(() => FirmwarePolicy.EnsureReady()); }
            finally { Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"); }
            Assert.False(FirmwarePolicy.RestartPending());
        }
    }
}
