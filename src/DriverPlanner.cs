using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FenvaVio
{
    /// <summary>
    /// One row of the driver plan: a present device and what can be done for it.
    /// </summary>
    public class DriverAction
    {
        public Device Device;
        public DriverUpdate Update;
        public VendorPackage Vendor;
        public string Category, Reason;
        /// <summary>
        /// A package for a missing driver is recommended; offers for working devices stay optional.
        /// </summary>
        public bool Recommended { get { return Device != null && Device.ProblemCode == 28 && (Update != null ? !DriverPlanner.Firmware(Update) : Vendor != null); } }
        /// <summary>
        /// A non-firmware Windows Update package, or a verified manufacturer package (an official
        /// URL and its SHA-256), can be ticked. Firmware belongs to the BIOS page.
        /// </summary>
        public bool CanSelect { get { return Update != null ? !DriverPlanner.Firmware(Update) : Vendor != null && !string.IsNullOrWhiteSpace(Vendor.Url) && Regex.IsMatch(Vendor.Sha256 ?? "", "^[A-Fa-f0-9]{64}$"); } }
    }

    public static class DriverPlanner
    {
        /// <summary>
        /// The core areas that the New PC setup page names.
        /// </summary>
        public static readonly HashSet<string> Essential = new HashSet<string> { "Network", "Chipset / system", "Storage", "Graphics", "Audio" };

        internal static bool Firmware(DriverUpdate u) { return string.Equals(u.DriverClass, "Firmware", StringComparison.OrdinalIgnoreCase) || (u.HardwareId ?? "").StartsWith("UEFI\\", StringComparison.OrdinalIgnoreCase); }

        /// <summary>
        /// An imported report describes another PC, so the plan uses the Windows build and
        /// architecture that the report names: Windows ends in "(10.0.BUILD)".
        /// </summary>
        public static List<DriverAction> Build(HardwareReport report, IEnumerable<DriverUpdate> updates, Action<string> log)
        {
            int build; bool is64Bit; Target(report, out build, out is64Bit);
            return Build(report, updates, log, build, is64Bit);
        }
        internal static void Target(HardwareReport report, out int windowsBuild, out bool is64Bit)
        {
            var build = Regex.Match(report.Windows ?? "", @"\(\d+\.\d+\.(\d+)\)\s*$");
            windowsBuild = build.Success ? int.Parse(build.Groups[1].Value) : 0; is64Bit = (report.Architecture ?? "").StartsWith("64");
        }

        /// <summary>
        /// Offers are matched by exact hardware or compatible ID. A missing device is always
        /// listed; one without a Windows Update package gets the manufacturer package the catalog
        /// returns for it. A working device's offer stays optional because versions are not
        /// compared. Offers that match no present device are left out and logged.
        /// </summary>
        public static List<DriverAction> Build(HardwareReport report, IEnumerable<DriverUpdate> updates, Action<string> log, int windowsBuild, bool is64Bit)
        {
            var offers = (updates ?? new DriverUpdate[0]).ToList(); var used = new HashSet<DriverUpdate>(); var plan = new List<DriverAction>();
            foreach (var device in report.Devices)
            {
                bool missing = device.ProblemCode == 28;
                foreach (var u in offers.Where(u => Matches(device, u.HardwareId)))
                {
                    used.Add(u); bool firmware = Firmware(u);
                    plan.Add(new DriverAction { Device = device, Update = u, Category = device.Category,
                        Reason = firmware ? "Firmware offer · use the BIOS page" : missing ? "Missing driver · Windows Update package matches this device" : "Optional · the device works; version not compared" });
                }
                if (!missing || plan.Any(a => a.Device == device)) continue;
                VendorPackage vendor = null;
                try { vendor = VendorCatalog.Match(report, device, windowsBuild, is64Bit); }
                catch (Exception e) { log("Manufacturer catalog unavailable: " + e.Message); }
                plan.Add(new DriverAction { Device = device, Vendor = vendor, Category = device.Category,
                    Reason = vendor != null ? "Missing driver · verified manufacturer package" : "Missing driver · no verified package; use the official support page" });
            }
            foreach (var u in offers.Where(u => !used.Contains(u))) log("Left out: " + u.Title + " · its hardware ID " + u.HardwareId + " matches no device present in this report.");
            return plan;
        }

        /// <summary>
        /// Exact, case-blind comparison with every hardware and compatible ID; a prefix is never a
        /// match.
        /// </summary>
        public static bool Matches(Device device, string hardwareId)
        {
            return !string.IsNullOrWhiteSpace(hardwareId) && (device.HardwareIds ?? new string[0]).Concat(device.CompatibleIds ?? new string[0]).Any(id => string.Equals(id, hardwareId, StringComparison.OrdinalIgnoreCase));
        }

        public static string ObservedOutcome(Device before, Device after, bool restartPending)
        {
            if (after == null) return "The device was not found on the follow-up scan; installation not confirmed.";
            if (before.ProblemCode != 0 && after.ProblemCode == 0) return "The formerly missing device is now working (driver " + (after.Version ?? "version not reported") + ").";
            if (restartPending) return "Windows is waiting for a restart, so the result cannot be confirmed yet.";
            if (after.ProblemCode != 0) return "Installation not confirmed: the device still reports problem code " + after.ProblemCode + ".";
            if (before.Version != after.Version) return "Driver version changed: " + (before.Version ?? "Unknown") + " -> " + (after.Version ?? "Unknown") + ".";
            return "No change observed; installation not confirmed.";
        }

        /// <summary>
        /// Only Windows Update packages go to the Windows Update installer, and each device takes
        /// one offer.
        /// </summary>
        public static List<DriverUpdate> Selected(IEnumerable<DriverAction> actions)
        {
            var list = actions.ToList();
            if (list.Any(a => a.Update == null)) throw new InvalidOperationException("A manufacturer package cannot be installed through Windows Update. Use its Next step button.");
            if (list.Any(a => !a.CanSelect)) throw new InvalidOperationException("Firmware requires the separate BIOS & firmware workflow.");
            if (list.GroupBy(a => a.Device).Any(g => g.Count() > 1)) throw new InvalidOperationException("Two offers are ticked for one device. Choose one of them.");
            return list.Select(a => a.Update).ToList();
        }
    }

    public static class FirmwarePolicy
    {
        /// <summary>
        /// Only a firmware offer whose UEFI hardware ID is exactly one of a present device's
        /// hardware IDs (compatible IDs do not count).
        /// </summary>
        public static bool Matches(HardwareReport report, DriverUpdate update)
        {
            return report != null && update != null && (update.HardwareId ?? "").StartsWith("UEFI\\", StringComparison.OrdinalIgnoreCase)
                && report.Devices.Any(d => (d.HardwareIds ?? new string[0]).Any(id => string.Equals(id, update.HardwareId, StringComparison.OrdinalIgnoreCase)));
        }

        public static string BlockReason(bool externalPower, float batteryFraction, bool hasBattery, bool restartPending)
        {
            if (!externalPower) return "Connect external power before staging firmware.";
            if (hasBattery && batteryFraction < 0.5f) return "Charge the battery to at least 50% before staging firmware.";
            if (restartPending) return "Windows is waiting for a restart. Restart first, then check again.";
            return "";
        }

        /// <summary>
        /// Power and battery from WMI Win32_Battery: no battery row is a desktop on external power.
        /// BatteryStatus 2, 3 and 6 to 9 are on external power.
        /// </summary>
        internal static string Power(out bool externalPower, out float fraction, out bool hasBattery)
        {
            externalPower = true; fraction = 1; hasBattery = false; string text = "No battery reported · desktop on external power";
            using (var s = new ManagementObjectSearcher(@"root\cimv2", "SELECT BatteryStatus,EstimatedChargeRemaining FROM Win32_Battery"))
            using (var rows = s.Get())
                foreach (ManagementObject o in rows)
                {
                    int status = Convert.ToInt32(o["BatteryStatus"]); hasBattery = true;
                    fraction = Convert.ToInt32(o["EstimatedChargeRemaining"]) / 100f;
                    externalPower = status == 2 || status == 3 || (status >= 6 && status <= 9);
                    text = "Battery " + (int)(fraction * 100) + "% · " + (externalPower ? "on external power" : "on battery power");
                }
            return text;
        }

        public static void EnsureReady()
        {
            bool power, battery; float fraction; Power(out power, out fraction, out battery);
            string reason = BlockReason(power, fraction, battery, RestartPending());
            if (reason != "") throw new InvalidOperationException(reason);
        }

        /// <summary>
        /// Windows' pending-restart markers: servicing and Windows Update keys, and pending file
        /// renames.
        /// </summary>
        public static bool RestartPending()
        {
            foreach (var key in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending", @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired" })
                using (var k = Registry.LocalMachine.OpenSubKey(key)) if (k != null) return true;
            using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager"))
                return k != null && k.GetValue("PendingFileRenameOperations") != null;
        }
    }
}
