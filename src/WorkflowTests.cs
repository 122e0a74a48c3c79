/*
 * Runs a self-test of driver planning, Windows Update handling, firmware policy, vendor-terms
 * checks, app-update validation and snapshot comparison, and reports each result through the check
 * callback as a pass flag and a description. The planner checks build HardwareReport objects by
 * hand or from MainForm.Demo and call DriverPlanner.Build with empty progress callbacks. The
 * Windows Update checks go through Use, which points Core.TestComFactory at a new FakeSession.
 * Each scenario searches first and then alters that session, so only the later apply step sees the
 * change. The factory is cleared in a finally block even if a step throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenvaVio
{
    public static class WorkflowTests
    {
        /// <summary>
        /// Runs the checks in order, passing true to check when an expectation holds. Some state
        /// carries forward: plan from the first planner call is reused in the duplicate-offer
        /// check, official's TermsUrl is changed step by step, and output is cleared and refilled
        /// between installs.
        /// </summary>
        public static void Run(Action<bool, string> check)
        {
            HardwareReport board = MainForm.Demo();
            // Gives the first demo device a compatible ID that matched's HardwareId equals apart
            // from letter case. The check expects exactly one action, recommended, so matched
            // pairs with the device and unrelated is dropped.
            board.Devices[0].CompatibleIds = new[] { "PCI\\CC_0280" };
            DriverUpdate matched = new DriverUpdate { Id = Guid.NewGuid().ToString(), HardwareId = "pci\\cc_0280", Title = "Network" }, unrelated = new DriverUpdate { Id = Guid.NewGuid().ToString(), HardwareId = "PCI\\VEN_DEAD", Title = "Unrelated" };
            List<DriverAction> plan = DriverPlanner.Build(board, new[] { matched, unrelated }, s => { });
            check(plan.Count == 1 && plan[0].Recommended, "Planner matches compatible IDs and excludes unrelated offers");
            check(plan[0].CanSelect, "A matched Windows Update package is selectable");
            // The query is only the leading part of the compatible ID set above, and the check
            // expects no match, so IDs are compared whole.
            check(!DriverPlanner.Matches(board.Devices[0], "PCI\\CC_02"), "Hardware matching never treats an ID prefix as an exact match");
            // missingDevice has problem code 28 and an empty version, and workingDevice has code 0
            // and version 2.0. ObservedOutcome takes them as before and after, and its third
            // argument is true only in the restart case.
            Device missingDevice = new Device { ProblemCode = 28, Version = "" }, workingDevice = new Device { ProblemCode = 0, Version = "2.0" };
            check(DriverPlanner.ObservedOutcome(missingDevice, workingDevice, false).Contains("now working"), "Follow-up scan confirms a formerly missing device now works");
            check(DriverPlanner.ObservedOutcome(missingDevice, new Device { ProblemCode = 28 }, false).Contains("not confirmed"), "Unchanged missing device is not reported as installed");
            check(DriverPlanner.ObservedOutcome(missingDevice, new Device { ProblemCode = 28 }, true).Contains("cannot be confirmed"), "Pending restart does not claim installation success");
            // The LAN device works (problem code 0), has a version and has no Windows Update
            // offers, so the expected plan on build 22631 is empty.
            HardwareReport asus = new HardwareReport { BoardManufacturer = "ASUSTeK COMPUTER INC.", Devices = new List<Device> { new Device { Name = "Realtek LAN", Category = "Network", ProblemCode = 0, Version = "1.0", HardwareIds = new[] { "PCI\\VEN_10EC&DEV_8125&SUBSYS_892F1043&REV_05" } } } };
            var asusPlan = DriverPlanner.Build(asus, new DriverUpdate[0], s => { }, 22631, true);
            check(asusPlan.Count == 0, "Direct ASUS LAN INF is offered only when the driver is missing");
            // The same device with problem code 28 and no version; it is planned against both
            // build 19045 and build 22631.
            HardwareReport asusMissing = new HardwareReport { BoardManufacturer = "ASUSTeK COMPUTER INC.", Devices = new List<Device> { new Device { Name = "Realtek LAN", Category = "Network", ProblemCode = 28, HardwareIds = new[] { "PCI\\VEN_10EC&DEV_8125&SUBSYS_892F1043&REV_05" } } } };
            // Build 19045 is outside the range this package targets, so it must be left out even
            // though the driver is missing.
            check(!DriverPlanner.Build(asusMissing, new DriverUpdate[0], s => { }, 19045, true).Any(a => a.Vendor != null), "Windows 11-only manufacturer package is not offered on Windows 10");
            // The offer's HardwareId equals the working device's full hardware ID. The check
            // expects one action that carries the update, is not recommended, and gives a reason
            // saying versions were not compared.
            var overlayPlan = DriverPlanner.Build(asus, new[] { new DriverUpdate { Id = Guid.NewGuid().ToString(), HardwareId = "PCI\\VEN_10EC&DEV_8125&SUBSYS_892F1043&REV_05", Title = "Older driver offer" } }, s => { }, 22631, true);
            check(overlayPlan.Count == 1 && overlayPlan[0].Update != null && overlayPlan[0].Reason.Contains("version not compared") && !overlayPlan[0].Recommended, "Installed device shows the optional Windows Update choice without claiming it is newer");
            check(DriverPlanner.Build(asusMissing, new DriverUpdate[0], s => { }, 22631, true).Any(a => a.Vendor != null && a.Vendor.Id == "asus-realtek-lan-1125.27.50.919-win11"), "Missing ASUS LAN device receives the verified direct INF offer");
            // The HP device matches only through a compatible ID, not a hardware ID. The same
            // report is planned once with problem code 28 and again after its code is set to 0.
            var hpLan = new HardwareReport { BoardManufacturer = "HP", SystemManufacturer = "HP", SystemModel = "HP Pro Mini 400 G9 Desktop PC", Devices = new List<Device> { new Device { Name = "Intel Ethernet", Category = "Network", ProblemCode = 28, CompatibleIds = new[] { "PCI\\VEN_8086&DEV_15B8" } } } };
            check(DriverPlanner.Build(hpLan, new DriverUpdate[0], s => { }, 22631, true).Any(a => a.Vendor != null && a.Vendor.Id == "hp-pro-mini-400-g9-intel-ethernet-sp156586"), "Planner offers the HP Ethernet rescue package only when its driver is missing");
            hpLan.Devices[0].ProblemCode = 0;
            check(!DriverPlanner.Build(hpLan, new DriverUpdate[0], s => { }, 22631, true).Any(a => a.Vendor != null && a.Vendor.Id == "hp-pro-mini-400-g9-intel-ethernet-sp156586"), "Planner omits HP Ethernet package once its driver works");
            // With no offers, the demo board must yield exactly one action, since Single throws
            // otherwise. The check expects that action to have no update and no checkbox.
            DriverAction missing = DriverPlanner.Build(board, new DriverUpdate[0], s => { }).Single();
            check(missing.Update == null && !missing.CanSelect, "Missing driver without a Windows Update package uses the vendor action instead of a broken checkbox");
            // Built directly, not through the planner, with a 64-character hash and no TermsUrl.
            // The checks below vary TermsUrl: none, then http, then an https link on an unrelated
            // host, then https on the same site as the download URL.
            DriverAction official = new DriverAction
            {
                Device = board.Devices[0],
                Vendor = new VendorPackage { Title = "Verified manufacturer ZIP", Url = "https://download.msi.com/driver.zip", Sha256 = new string('A', 64) }
            };
            check(official.CanSelect, "A verified manufacturer ZIP can be selected for in-app download or installation");
            check(!MainForm.VendorTermsAvailable(official.Vendor), "Catalog ZIP without vendor terms cannot enter the in-app download flow");
            official.Vendor.TermsUrl = "http://www.msi.com/page/website-terms-of-use";
            check(!MainForm.VendorTermsAvailable(official.Vendor), "Insecure vendor terms link cannot enter the in-app download flow");
            official.Vendor.TermsUrl = "https://example.com/terms";
            check(!MainForm.VendorTermsAvailable(official.Vendor), "Unrelated terms site cannot enter the in-app download flow");
            official.Vendor.TermsUrl = "https://www.msi.com/page/website-terms-of-use";
            check(MainForm.VendorTermsAvailable(official.Vendor), "HTTPS vendor terms link permits explicit review");
            // For this vendor-only action, Selected is expected to throw, and SetupEligible, given
            // the count 1, is expected to refuse it.
            check(Throws(() => DriverPlanner.Selected(new[] { official })), "A manufacturer ZIP cannot be passed to the Windows Update installer");
            check(!MainForm.SetupEligible(official, 1), "Guided Windows Update selection does not mix manufacturer ZIPs into a batch");
            // Has the same hardware ID as matched but DriverClass Firmware. Core.ApplyUpdates is
            // expected to throw for it here, before Use has set any session factory.
            DriverUpdate firmware = new DriverUpdate { Id = Guid.NewGuid().ToString(), HardwareId = matched.HardwareId, DriverClass = "Firmware" };
            check(!DriverPlanner.Build(board, new[] { firmware }, s => { }).Single().CanSelect, "Firmware cannot be selected in the routine driver flow");
            // Passing plan[0] twice gives one device two offers, so Selected is expected to throw.
            check(Throws(() => DriverPlanner.Selected(new[] { plan[0], plan[0] })), "Two offers for one device require explicit choice");
            check(Throws(() => Core.ApplyUpdates(new List<DriverUpdate> { firmware }, true, 0, s => { })), "Core rejects firmware before attempting any installation");
            try
            {
                // Each Use call replaces the factory, so the session it returns is the one Core
                // reaches in the SearchUpdates and ApplyUpdates calls that follow.
                var session = Use();
                List<DriverUpdate> selected = Core.SearchUpdates(s => { });
                // The update's InstallationBehavior.CanRequestUserInput defaults to true. The
                // check expects the offer to stay in the list with MayPrompt set.
                check(selected.Count == 1 && selected[0].MayPrompt, "Interactive driver offers remain visible");
                var output = new List<string>();
                // Called with false as the second argument; the check expects one download, no
                // install, and AcceptEula called because EulaText is unchanged since the search.
                Core.ApplyUpdates(selected, false, 0, output.Add);
                check(session.Downloads == 1 && session.Installs == 0, "Download-only never installs");
                check(session.Update.EulaAccepted, "Reviewed unchanged license accepted before download");
                session = Use();
                selected = Core.SearchUpdates(s => { });
                // FakeSession.Install always sets RebootRequired, so the output should contain the
                // restart notice.
                output.Clear(); Core.ApplyUpdates(selected, true, 0, output.Add);
                check(session.Installs == 1 && output.Any(s => s.Contains("RESTART REQUIRED")), "Successful installation reports required reboot");
                // From here each scenario searches with the default codes and then changes one
                // value. Downloads and Installs show how far ApplyUpdates got before it threw;
                // DownloadCode 4 fails the single package.
                session = Use(); selected = Core.SearchUpdates(s => { }); session.DownloadCode = 4;
                check(Throws(() => Core.ApplyUpdates(selected, true, 0, s => { })) && session.Installs == 0, "Failed download prevents installation");
                session = Use(); selected = Core.SearchUpdates(s => { }); session.DownloadCode = 3;
                check(Throws(() => Core.ApplyUpdates(selected, true, 0, s => { })) && session.Installs == 0, "Partial download prevents installation");
                // The per-package download code stays 2 while the overall code is 3, so the
                // overall result must be checked as well.
                session = Use(); selected = Core.SearchUpdates(s => { }); session.DownloadOverallCode = 3;
                check(Throws(() => Core.ApplyUpdates(selected, true, 0, s => { })) && session.Installs == 0, "Incomplete overall download prevents installation even when its package reports success");
                // Changing the session after the search and expecting Downloads to stay 0 means
                // the mismatch must be caught before any download starts.
                session = Use(); selected = Core.SearchUpdates(s => { }); session.Update.EulaText = "Changed license";
                check(Throws(() => Core.ApplyUpdates(selected, true, 0, s => { })) && session.Downloads == 0, "Changed license blocks download and installation");
                session = Use(); selected = Core.SearchUpdates(s => { }); session.Update.DriverHardwareID = "PCI\\VEN_5678";
                check(Throws(() => Core.ApplyUpdates(selected, true, 0, s => { })) && session.Downloads == 0, "Changed Windows Update hardware ID blocks download");
                session = Use(); selected = Core.SearchUpdates(s => { }); session.Update.DriverClass = "Firmware";
                check(Throws(() => Core.ApplyUpdates(selected, true, 0, s => { })) && session.Downloads == 0, "Changed Windows Update driver class cannot enter routine installation");
                // With OfferPresent false, Search returns an empty collection, as if the offer had
                // been withdrawn.
                session = Use(); selected = Core.SearchUpdates(s => { }); session.OfferPresent = false;
                check(Throws(() => Core.ApplyUpdates(selected, true, 0, s => { })) && session.Installs == 0, "Withdrawn offer blocks installation");
                session = Use(); selected = Core.SearchUpdates(s => { }); session.RebootBefore = true;
                check(Throws(() => Core.ApplyUpdates(selected, true, 0, s => { })) && session.Installs == 0, "Pending prerequisite reboot blocks installation");
                session = Use(); selected = Core.SearchUpdates(s => { }); session.InstallCode = 4;
                check(Throws(() => Core.ApplyUpdates(selected, true, 0, s => { })), "Per-package install failure is not reported as success");
                session = Use(); selected = Core.SearchUpdates(s => { }); session.InstallOverallCode = 3;
                check(Throws(() => Core.ApplyUpdates(selected, true, 0, s => { })), "Incomplete overall installation is not reported as success");
                // SearchCode 3 makes the search result itself report errors, and SearchUpdates is
                // expected to throw.
                session = Use(); session.SearchCode = 3;
                check(Throws(() => Core.SearchUpdates(s => { })), "Incomplete update search is rejected");
                // Alters the returned DriverUpdate's Id, not the session, to a value containing a
                // quote. ApplyUpdates must throw before downloading.
                session = Use(); selected = Core.SearchUpdates(s => { }); selected[0].Id = "untrusted' OR 1=1";
                check(Throws(() => Core.ApplyUpdates(selected, true, 0, s => { })) && session.Downloads == 0, "Malformed update identity cannot enter search criteria");

                // A firmware-class session whose UEFI resource ID becomes the HardwareId of the
                // update returned by the search.
                session = Use(); session.Update.DriverClass = "Firmware";
                session.Update.DriverHardwareID = "UEFI\\RES_{01234567-1234-1234-1234-012345678901}";
                selected = Core.SearchUpdates(s => { });
                DriverUpdate update = selected[0];
                HardwareReport firmwareBoard = new HardwareReport { Devices = new List<Device> { new Device { Name = "System firmware", HardwareIds = new[] { update.HardwareId } } } };
                check(FirmwarePolicy.Matches(firmwareBoard, update), "Firmware requires an exact local UEFI resource hardware ID");
                // After the suffix is appended, the local ID is only a prefix of the update's ID,
                // and no match is expected.
                update.HardwareId += "&REV_2";
                check(!FirmwarePolicy.Matches(firmwareBoard, update), "A different firmware revision ID is not accepted by prefix");
                update.HardwareId = session.Update.DriverHardwareID;
                // Moves the exact ID from hardware IDs into compatible IDs; a match is still not
                // expected.
                firmwareBoard.Devices[0].HardwareIds = new[] { "UNRELATED" };
                firmwareBoard.Devices[0].CompatibleIds = new[] { update.HardwareId };
                check(!FirmwarePolicy.Matches(firmwareBoard, update), "Compatible-only firmware matches are excluded");
                // update.HardwareId was restored above, so it again equals the session's ID. The
                // check expects one install and a message that the flash is not confirmed.
                output.Clear(); Core.ApplyPackages(selected, true, 0, output.Add, true);
                check(session.Installs == 1 && output.Any(m => m.Contains("does not confirm a completed BIOS flash")), "Firmware staging reports that flash completion remains unverified (mock)");
                session = Use(); session.Update.DriverClass = "Firmware"; session.Update.DriverHardwareID = update.HardwareId;
                // The session's ID is changed after the search, so the selected update and the
                // offer no longer agree when ApplyPackages runs.
                selected = Core.SearchUpdates(s => { }); session.Update.DriverHardwareID = "UEFI\\RES_{00000000-0000-0000-0000-000000000000}";
                check(Throws(() => Core.ApplyPackages(selected, true, 0, s => { }, true)) && session.Downloads == 0, "Changed firmware hardware ID blocks download");
                // Raises the session's revision from 1 to 2 after the search, while the selected
                // update was found at revision 1.
                session = Use(); selected = Core.SearchUpdates(s => { }); session.Update.Identity.RevisionNumber = 2;
                check(Throws(() => Core.ApplyUpdates(selected, true, 0, s => { })) && session.Downloads == 0, "Changed revision blocks package use");
                // A non-empty string is the reason staging is blocked, and an empty string lets it
                // go ahead. Each failing case changes one or two arguments from the passing set
                // (true, 1, false, false).
                check(FirmwarePolicy.BlockReason(false, 1, false, false) != "", "Firmware staging blocks missing external power");
                check(FirmwarePolicy.BlockReason(true, 0.2f, true, false) != "", "Firmware staging blocks low battery");
                check(FirmwarePolicy.BlockReason(true, 1, false, true) != "", "Firmware staging blocks a pending restart");
                check(FirmwarePolicy.BlockReason(true, 1, false, false) == "", "Powered desktop without a pending restart passes policy");

                // The download URL shares the feed's HTTPS host and the hash has 64 characters.
                // Validate signals rejection by throwing, so check(true) is reached only if it
                // accepted the release.
                AppRelease release = new AppRelease { Version = "1.3.0", DownloadUrl = "https://www.publisher.example/fenvavio/releases/setup.exe", Sha256 = new string('a', 64) };
                Uri feed = new Uri("https://www.publisher.example/fenvavio/releases/latest.json");
                AppUpdater.Validate(release, feed);
                check(true, "App release accepts HTTPS publisher-host metadata");
                // Each later change breaks one rule: another host, then http, then a hash that is
                // not 64 characters.
                release.DownloadUrl = "https://unrelated.example/setup.exe";
                check(Throws(() => AppUpdater.Validate(release, feed)), "App updater rejects other download hosts");
                release.DownloadUrl = "http://www.publisher.example/setup.exe";
                check(Throws(() => AppUpdater.Validate(release, feed)), "App updater rejects insecure installer links");
                release.DownloadUrl = "https://www.publisher.example/setup.exe"; release.Sha256 = "missing";
                check(Throws(() => AppUpdater.Validate(release, feed)), "App updater requires SHA-256 metadata");
                HardwareReport before = MainForm.Demo();
                HardwareReport after = MainForm.Demo();
                // after differs from before only in the first device's version, so the comparison
                // text should contain 2.0. Setting BoardProduct afterwards is expected to make
                // CompareReports throw.
                after.Devices[0].Version = "2.0";
                check(MainForm.CompareReports(before, after).Contains("2.0"), "Snapshot comparison reports a driver version change");
                after.BoardProduct = "Other board";
                check(Throws(() => MainForm.CompareReports(before, after)), "Snapshot comparison rejects another board model");
            }
            finally { Core.TestComFactory = null; }
        }
        /// <summary>
        /// Returns true when the action throws any exception and false when it completes.
        /// </summary>
        static bool Throws(Action action) { try { action(); return false; } catch { return true; } }
        /// <summary>
        /// Creates a session and points Core's factory at it. The name Microsoft.Update.Session
        /// yields that session, and any other name yields a new empty FakeCollection.
        /// </summary>
        static FakeSession Use()
        {
            var session = new FakeSession();
            Core.TestComFactory = name => name == "Microsoft.Update.Session" ? (object)session : new FakeCollection();
            return session;
        }
    }

    /// <summary>
    /// The revision check raises RevisionNumber on the session's identity after the search.
    /// </summary>
    public class FakeIdentity { public string UpdateID = "00000000-0000-0000-0000-000000000001"; public int RevisionNumber = 1; }
    public class FakeBehavior { public bool CanRequestUserInput = true; }
    public class FakeUpdate
    {
        public bool EulaAccepted, IsDownloaded;
        /// <summary>
        /// Sets EulaAccepted, which the download-only check reads to confirm the license was
        /// accepted.
        /// </summary>
        public void AcceptEula() { EulaAccepted = true; }
        public FakeIdentity Identity = new FakeIdentity();
        public FakeBehavior InstallationBehavior = new FakeBehavior();
        /// <summary>
        /// These values are what SearchUpdates sees. Scenarios change DriverClass, DriverHardwareID
        /// or EulaText after the search to force a mismatch.
        /// </summary>
        public string DriverClass = "Net", Title = "Test driver", DriverHardwareID = "PCI\\VEN_1234", EulaText = "Test license";
    }
    /// <summary>
    /// The self-test's Windows Update session. It offers Update while OfferPresent is set and
    /// answers every call Core makes on the session, searcher, downloader and installer. The
    /// codes are Windows Update result codes (2 succeeded, 3 with errors, 4 failed); Downloads
    /// and Installs count the calls.
    /// </summary>
    public class FakeSession
    {
        public int Downloads, Installs, SearchCode = 2, DownloadCode = 2, DownloadOverallCode = 2, InstallCode = 2, InstallOverallCode = 2;
        public bool OfferPresent = true, RebootBefore;
        public FakeUpdate Update = new FakeUpdate();
        public string ClientApplicationID;
        public bool Online;
        public object Updates;
        public int ParentHwnd;
        public bool AllowSourcePrompts;
        public bool RebootRequiredBeforeInstallation { get { return RebootBefore; } }
        /// <summary>
        /// The searcher, downloader and installer are all this same object, so the counters and
        /// codes are shared across the three roles.
        /// </summary>
        public FakeSession CreateUpdateSearcher() { return this; }
        public FakeSession CreateUpdateDownloader() { return this; }
        public FakeSession CreateUpdateInstaller() { return this; }
        /// <summary>
        /// Ignores the criteria string. It returns Update only while OfferPresent is set, with
        /// SearchCode as the overall result.
        /// </summary>
        public FakeResult Search(string criteria) { var found = new FakeCollection(); if (OfferPresent) found.Add(Update); return new FakeResult { ResultCode = SearchCode, Updates = found }; }
        /// <summary>
        /// Counts the call and reports DownloadOverallCode overall and DownloadCode for each
        /// package through FakeResult.Each.
        /// </summary>
        public FakeResult Download() { Downloads++; return new FakeResult { ResultCode = DownloadOverallCode, Each = DownloadCode }; }
        /// <summary>
        /// Counts the call and always reports that a reboot is required, with InstallOverallCode
        /// overall and InstallCode for each package.
        /// </summary>
        public FakeResult Install() { Installs++; return new FakeResult { ResultCode = InstallOverallCode, Each = InstallCode, RebootRequired = true }; }
    }
    public class FakeResult
    {
        public int ResultCode, HResult, Each;
        public bool RebootRequired;
        public FakeCollection Updates;
        /// <summary>
        /// Returns Each as the result code for any index, so every package in one result shares the
        /// same per-package code.
        /// </summary>
        public FakeResult GetUpdateResult(int index) { return new FakeResult { ResultCode = Each }; }
    }
    public class FakeCollection
    {
        /// <summary>
        /// Keeps items in the order they were added; Item throws for an index outside 0 to Count
        /// minus 1, as List does.
        /// </summary>
        readonly List<object> items = new List<object>();
        public int Count { get { return items.Count; } }
        public object Item(int index) { return items[index]; }
        public void Add(object update) { items.Add(update); }
    }
}
