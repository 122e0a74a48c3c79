/*
 * Collects a hardware inventory through WMI, saves and reloads it as JSON, and suggests support
 * pages for devices. It also finds and installs driver and firmware packages through the Windows
 * Update COM objects, and runs system tools for INF installs, driver export and restore points.
 * Scan merges signed-driver rows with present PnP entities into Device entries, and Export and
 * Import round-trip the resulting report with size and shape checks. SearchUpdates records each
 * offered package, and ApplyUpdates and StageFirmware pass a chosen list to ApplyPackages.
 * ApplyPackages searches again for each package and refuses to continue unless each one still
 * matches what was recorded. Both update paths create their sessions through Com, so
 * TestComFactory replaces them together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;

namespace FenvaVio {
    public static class Core {
        /// <summary>
        /// When set, this receives every ProgID passed to Com and returns the object used instead.
        /// ApplyPackages also skips its second FirmwarePolicy.EnsureReady call while this is set.
        /// </summary>
        internal static Func<string, object> TestComFactory;
        /// <summary>
        /// Checks the current process token for the built-in Administrators role. The identity is
        /// disposed after each read, so every access checks again.
        /// </summary>
        public static bool IsAdmin { get { using (var i = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(i).IsInRole(WindowsBuiltInRole.Administrator); } }
        /// <summary>
        /// Any failure reading the property, such as a column left out of the query, yields an
        /// empty string. Convert.ToString turns a null value into an empty string too, so callers
        /// can use Length on the result without a null check.
        /// </summary>
        static string Property(ManagementBaseObject o, string p) { try { return Convert.ToString(o[p]); } catch { return ""; } }
        /// <summary>
        /// This is a lazy iterator: the query runs only when enumeration starts. The searcher and
        /// collection are disposed when the caller's loop ends or breaks, which lets callers stop
        /// after the first row. Query errors surface inside the caller's foreach, so a try around
        /// that loop catches them.
        /// </summary>
        static IEnumerable<ManagementObject> Query(string query) {
            using (var s = new ManagementObjectSearcher(@"root\cimv2", query)) { s.Options.Timeout = TimeSpan.FromSeconds(45); using (var c = s.Get()) foreach (ManagementObject o in c) yield return o; }
        }
        /// <summary>
        /// The device class decides first. Only an unlisted class falls back to substrings in the
        /// name and IDs. For example, class "Net" gives Network whatever the IDs are, and an empty
        /// class with an ID containing CC_0300 gives Graphics. An unmatched non-empty class is
        /// returned in its original casing.
        /// </summary>
        public static string Category(string cls, string name, string[] ids) {
            // The name and every ID are joined into one upper-cased string, so each substring test
            // covers all of them at once. A null name or a null ID array counts as empty.
            var joined = ((name ?? "") + " " + string.Join(" ", ids ?? new string[0])).ToUpperInvariant();
            switch ((cls ?? "").ToUpperInvariant()) {
                case "DISPLAY": return "Graphics"; case "NET": return "Network"; case "BLUETOOTH": return "Bluetooth"; case "MEDIA": case "AUDIOENDPOINT": return "Audio";
                case "SYSTEM": return "Chipset / system"; case "SCSIADAPTER": case "HDC": case "DISKDRIVE": return "Storage"; case "USB": return "USB";
            }
            // The tests run in order, so ID text matching several codes gets the first category
            // tested.
            if (joined.Contains("CC_03")) return "Graphics"; if (joined.Contains("CC_02")) return "Network"; if (joined.Contains("CC_0403") || joined.Contains("HDAUDIO")) return "Audio";
            if (joined.Contains("CC_06") || joined.Contains("CC_0C05")) return "Chipset / system"; return string.IsNullOrEmpty(cls) ? "Other / unknown" : cls;
        }
        /// <summary>
        /// Fills the report in a fixed order: OS, board, BIOS, system, product, CPU, driver
        /// metadata, then devices. Only the BIOS, product-name and driver-metadata queries are
        /// wrapped, so failures there become warnings. A failing OS, board, system, CPU or PnP
        /// query throws out of Scan.
        /// </summary>
        public static HardwareReport Scan() {
            var r = new HardwareReport { CreatedUtc = DateTime.UtcNow.ToString("o") };
            // This loop has no break, unlike most queries below, so the last row returned sets the
            // fields. The boot time text is kept raw as BootId.
            foreach (ManagementObject o in Query("SELECT Caption,Version,OSArchitecture,LastBootUpTime FROM Win32_OperatingSystem")) { r.Windows = Property(o, "Caption") + " (" + Property(o, "Version") + ")"; r.Architecture = Property(o, "OSArchitecture"); r.BootId = Property(o, "LastBootUpTime"); }
            foreach (ManagementObject o in Query("SELECT Manufacturer,Product,Version FROM Win32_BaseBoard")) { r.BoardManufacturer = Property(o, "Manufacturer"); r.BoardProduct = Property(o, "Product"); r.BoardRevision = Property(o, "Version"); break; }
            // ReleaseDate is a WMI datetime string that starts with yyyyMMdd. Its first eight
            // characters are rewritten as yyyy-MM-dd, and shorter text is kept unchanged.
            try { foreach (ManagementObject o in Query("SELECT SMBIOSBIOSVersion,ReleaseDate,Manufacturer FROM Win32_BIOS")) { r.BiosVersion = Property(o, "SMBIOSBIOSVersion"); var d = Property(o, "ReleaseDate"); r.BiosDate = d.Length >= 8 ? d.Substring(0, 4) + "-" + d.Substring(4, 2) + "-" + d.Substring(6, 2) : d; r.BiosManufacturer = Property(o, "Manufacturer"); break; } }
            catch (Exception ex) { r.Warnings.Add("BIOS details unavailable: " + ex.Message); }
            foreach (ManagementObject o in Query("SELECT Manufacturer,Model FROM Win32_ComputerSystem")) { r.SystemManufacturer = Property(o, "Manufacturer"); r.SystemModel = Property(o, "Model"); }
            try { foreach (ManagementObject o in Query("SELECT Name FROM Win32_ComputerSystemProduct")) { r.SystemProductName = Property(o, "Name"); break; } }
            catch (Exception ex) { r.Warnings.Add("PC product code unavailable: " + ex.Message); }
            foreach (ManagementObject o in Query("SELECT Name FROM Win32_Processor")) { r.Cpu = Property(o, "Name"); break; }
            // Driver metadata is keyed by device instance ID, compared case-insensitively, so the
            // PnP loop can find it. If a DeviceID appears twice, the later row wins.
            var drivers = new Dictionary<string, Device>(StringComparer.OrdinalIgnoreCase);
            // Each signed-driver row becomes a partly filled Device. DriverDate is reshaped to
            // yyyy-MM-dd the same way as the BIOS date.
            try { foreach (ManagementObject o in Query("SELECT DeviceID,DriverVersion,DriverDate,DriverProviderName,InfName FROM Win32_PnPSignedDriver")) { var d = new Device { Version = Property(o, "DriverVersion"), Provider = Property(o, "DriverProviderName"), Inf = Property(o, "InfName"), DriverDate = Property(o, "DriverDate") }; if (d.DriverDate.Length >= 8) d.DriverDate = d.DriverDate.Substring(0, 4) + "-" + d.DriverDate.Substring(4, 2) + "-" + d.DriverDate.Substring(6, 2); drivers[Property(o, "DeviceID")] = d; } }
            catch (Exception ex) { r.Warnings.Add("Driver metadata unavailable: " + ex.Message); }
            // Only present devices are listed. A device with no driver row starts from a blank
            // Device, so its version, provider, INF and date keep their defaults.
            foreach (ManagementObject o in Query("SELECT Name,Manufacturer,PNPDeviceID,PNPClass,HardwareID,CompatibleID,ConfigManagerErrorCode,Present FROM Win32_PnPEntity WHERE Present = TRUE")) {
                var id = Property(o, "PNPDeviceID"); Device d; if (!drivers.TryGetValue(id, out d)) d = new Device();
                d.Name = Property(o, "Name"); if (string.IsNullOrWhiteSpace(d.Name)) d.Name = "Unknown device"; d.InstanceId = id; d.Manufacturer = Property(o, "Manufacturer");
                // A missing or non-array value becomes an empty array. That keeps later joins,
                // Concat and VendorUrl away from null.
                d.HardwareIds = o["HardwareID"] as string[] ?? new string[0]; var comp = o["CompatibleID"] as string[] ?? new string[0]; d.CompatibleIds = comp;
                d.Category = Category(Property(o, "PNPClass"), d.Name, d.HardwareIds.Concat(comp).ToArray());
                // Text that is empty or can't be parsed becomes -1. Because the sort below only
                // tests for non-zero, -1 still sorts with problem devices.
                int code; d.ProblemCode = int.TryParse(Property(o, "ConfigManagerErrorCode"), out code) ? code : -1; r.Devices.Add(d);
            }
            // Descending order on a bool puts true first. So devices with a non-zero ProblemCode
            // lead, followed by the rest ordered by category and then name.
            r.Devices = r.Devices.OrderByDescending(d => d.ProblemCode != 0).ThenBy(d => d.Category).ThenBy(d => d.Name).ToList(); return r;
        }
        /// <summary>
        /// File.Create truncates any existing file at path before the report is written.
        /// </summary>
        public static void Export(HardwareReport report, string path) { using (FileStream f = File.Create(path)) new DataContractJsonSerializer(typeof(HardwareReport)).WriteObject(f, report); }
        /// <summary>
        /// Refuses files over 8 MB before reading anything. After deserializing, it requires Schema
        /// 1 and a non-null device list of at most 20000 entries with no null element. A missing
        /// Warnings list is replaced with an empty one so later Add calls work.
        /// </summary>
        public static HardwareReport Import(string path) {
            if (new FileInfo(path).Length > 8 * 1024 * 1024) throw new InvalidDataException("Report exceeds the 8 MB limit.");
            HardwareReport r; using (FileStream f = File.OpenRead(path)) r = (HardwareReport)new DataContractJsonSerializer(typeof(HardwareReport)).ReadObject(f);
            if (r == null || r.Schema != 1 || r.Devices == null || r.Devices.Count > 20000 || r.Devices.Any(d => d == null)) throw new InvalidDataException("Unsupported or invalid hardware report."); if (r.Warnings == null) r.Warnings = new List<string>(); return r;
        }
        /// <summary>
        /// Picks a support page from the board and system manufacturer text. One exact board
        /// product has its own page. Otherwise the first lower-cased substring match in the
        /// combined text wins, so text naming two vendors resolves to the earlier test. With no
        /// match it returns an empty string.
        /// </summary>
        public static string BoardUrl(HardwareReport r) {
            var m = ((r.BoardManufacturer ?? "") + " " + (r.SystemManufacturer ?? "")).ToLowerInvariant();
            if ((r.BoardManufacturer ?? "").IndexOf("Micro-Star", StringComparison.OrdinalIgnoreCase) >= 0 && string.Equals(r.BoardProduct, "PRO B650-VC WIFI (MS-7D78)", StringComparison.OrdinalIgnoreCase)) return "https://www.msi.com/Motherboard/PRO-B650-VC-WIFI/support";
            if (m.Contains("dell")) return "https://www.dell.com/support/home"; if (m.Contains("lenovo"))
                return "https://pcsupport.lenovo.com/"; if (m.Contains("hewlett") || m.Contains("hp")) return "https://support.hp.com/drivers"; if (m.Contains("micro-star") || m.Contains("msi")) return "https://www.msi.com/support";
            if (m.Contains("asus")) return "https://www.asus.com/support/download-center/"; if (m.Contains("gigabyte")) return "https://www.gigabyte.com/Support"; if (m.Contains("asrock")) return "https://www.asrock.com/support/"; if (m.Contains("acer")) return "https://www.acer.com/support/drivers-and-manuals"; return "";
        }
        /// <summary>
        /// For Graphics devices, a vendor ID in the hardware IDs decides first. Otherwise the
        /// BoardUrl page is preferred, and vendor IDs are used only when that is empty. An empty
        /// string means there is no suggestion.
        /// </summary>
        public static string VendorUrl(Device d, HardwareReport r) {
            var ids = string.Join(" ", d.HardwareIds ?? new string[0]).ToUpperInvariant();
            if (d.Category=="Graphics") { if (ids.Contains("VEN_10DE")) return "https://www.nvidia.com/Download/index.aspx"; if (ids.Contains("VEN_1002")) return "https://www.amd.com/en/support/download/drivers.html"; if (ids.Contains("VEN_8086"))
                    return "https://www.intel.com/content/www/us/en/download-center/home.html"; }
            var board = BoardUrl(r); if (board!="") return board; if (ids.Contains("VEN_8086") || ids.Contains("VID_8087")) return "https://www.intel.com/content/www/us/en/download-center/home.html"; if (ids.Contains("VEN_1022") || ids.Contains("VEN_1002")) return "https://www.amd.com/en/support/download/drivers.html"; return "";
        }
        /// <summary>
        /// When TestComFactory is set, it replaces real COM creation. CreateObject throws for an
        /// unknown ProgID instead of returning null.
        /// </summary>
        public static object Com(string name) { return TestComFactory == null ? Microsoft.VisualBasic.Interaction.CreateObject(name) : TestComFactory(name); }
        /// <summary>
        /// Runs one online search for uninstalled, non-hidden driver updates. Any ResultCode other
        /// than 2, the only success value, discards the whole list. DriverHardwareID and
        /// DriverClass are read in guards, and a failed read leaves them empty. The recorded Id,
        /// Revision, HardwareId, DriverClass and Eula are exactly what ApplyPackages later compares
        /// against a fresh search.
        /// </summary>
        public static List<DriverUpdate> SearchUpdates(Action<string> log) {
            log("Checking the Windows Update service configured on this PC. This can take several minutes."); dynamic session = Com("Microsoft.Update.Session"); session.ClientApplicationID = "FenvaVio"; dynamic searcher = session.CreateUpdateSearcher(); searcher.Online=true; dynamic result=searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver'"); if((int)result.ResultCode!=2) throw new InvalidOperationException("Windows Update search was incomplete (result "+result.ResultCode+"). Try again in Windows Settings.");
            var updates=new List<DriverUpdate>(); for(int i=0;i<result.Updates.Count;i++){ dynamic u=result.Updates.Item(i); string hardwareId="", driverClass=""; try{hardwareId=(string)u.DriverHardwareID;}catch{} try{driverClass=(string)u.DriverClass;}catch{} updates.Add(new DriverUpdate{Id=(string)u.Identity.UpdateID,Revision=(int)u.Identity.RevisionNumber,Title=(string)u.Title,HardwareId=hardwareId,DriverClass=driverClass,Eula=(string)u.EulaText,Downloaded=(bool)u.IsDownloaded,MayPrompt=(bool)u.InstallationBehavior.CanRequestUserInput});}
            log(updates.Count+" driver package(s) returned by Windows Update. FenvaVio will check each against hardware present on this PC; a returned package is not automatically an update for this PC."); return updates;
        }
        /// <summary>
        /// This is the driver-only path: passing firmware false makes ApplyPackages reject any
        /// Firmware class or UEFI\ hardware ID.
        /// </summary>
        public static void ApplyUpdates(List<DriverUpdate> selected, bool install, int parentWindow, Action<string> log) {
            ApplyPackages(selected, install, parentWindow, log, false);
        }
        /// <summary>
        /// Runs in a fixed order: administrator check, FirmwarePolicy readiness, then a fresh Scan
        /// compared against the package. Only after that does a single-item run start with install
        /// forced to true, so firmware is never just downloaded.
        /// </summary>
        public static void StageFirmware(DriverUpdate selected, int parentWindow, Action<string> log) {
            if (!IsAdmin) throw new InvalidOperationException("Administrator access is required.");
            FirmwarePolicy.EnsureReady();
            if (!FirmwarePolicy.Matches(Scan(), selected)) throw new InvalidOperationException("Firmware no longer matches the local hardware. Check again.");
            ApplyPackages(new List<DriverUpdate>{selected}, true, parentWindow, log, true);
        }
        /// <summary>
        /// Every package is checked again before anything is downloaded. Each must come back from a
        /// fresh search by its exact UpdateID and RevisionNumber, with the identity, hardware ID,
        /// driver class, workflow and EULA text all unchanged. Any mismatch throws before the
        /// download starts.
        /// </summary>
        internal static void ApplyPackages(List<DriverUpdate> selected, bool install, int parentWindow, Action<string> log, bool firmware) {
            if(selected==null||selected.Count==0) throw new InvalidOperationException("No driver updates were selected.");
            // This first filter runs on the caller's copies only. The same rule is checked again
            // below against the live update.
            if(!firmware && selected.Any(u=>string.Equals(u.DriverClass,"Firmware",StringComparison.OrdinalIgnoreCase) || (u.HardwareId??"").StartsWith("UEFI\\",StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("Firmware requires the separate BIOS & firmware workflow.");
            dynamic session=Com("Microsoft.Update.Session"); session.ClientApplicationID="FenvaVio"; dynamic searcher=session.CreateUpdateSearcher(); searcher.Online=true; dynamic approved=Com("Microsoft.Update.UpdateColl");
            // Parsing into a Guid and formatting it back means only canonical GUID text reaches
            // the search string. Zero results and several results both throw.
            foreach(DriverUpdate item in selected){Guid g; if(!Guid.TryParse(item.Id,out g)) throw new InvalidDataException("Invalid update ID."); dynamic result=searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver' and UpdateID='"+g.ToString()+"' and RevisionNumber="+item.Revision); if((int)result.ResultCode!=2 || (int)result.Updates.Count!=1) throw new InvalidOperationException("The update offer changed. Check again before continuing."); dynamic u=result.Updates.Item(0); if(!string.Equals((string)u.Identity.UpdateID,item.Id,StringComparison.OrdinalIgnoreCase) || (int)u.Identity.RevisionNumber!=item.Revision) throw new InvalidOperationException("Update identity or revision changed. Check again.");
                /* Re-validate every safety-relevant field, not just identity. */
                string hardware="",driverClass=""; try{hardware=(string)u.DriverHardwareID;}catch{} try{driverClass=(string)u.DriverClass;}catch{} if(string.IsNullOrWhiteSpace(item.HardwareId) || !string.Equals(hardware,item.HardwareId,StringComparison.OrdinalIgnoreCase) || !string.Equals(driverClass,item.DriverClass,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The update's device or driver class changed. Check again before continuing.");
                // The conditional groups as firmware ? A : (B || C). With firmware true, the live
                // class must be Firmware. With firmware false, the class must not be Firmware and
                // the hardware ID must not start with UEFI\.
                if(firmware ? !string.Equals(driverClass,"Firmware",StringComparison.OrdinalIgnoreCase) : string.Equals(driverClass,"Firmware",StringComparison.OrdinalIgnoreCase) || hardware.StartsWith("UEFI\\",StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The update no longer belongs in this driver or firmware workflow. Check again.");
                // The EULA texts are compared ordinally. The EULA is accepted only after the
                // stored text matches, and the live update object is the one added to approved.
                if((string)u.EulaText!=item.Eula) throw new InvalidOperationException("License terms changed. Check again and review the new terms."); if(!(bool)u.EulaAccepted) u.AcceptEula(); approved.Add(u);}
            // All approved packages download in one call. ok starts from the overall code and
            // becomes false if any per-update result fails. GetUpdateResult(i) follows selected's
            // order, because approved was filled from selected in the same loop.
            dynamic downloader=session.CreateUpdateDownloader(); downloader.Updates=approved; log("Downloading "+selected.Count+" selected driver package(s) to the Windows Update cache..."); dynamic download=downloader.Download(); bool ok=((int)download.ResultCode==2);
            log("Windows Update download result: "+Result((int)download.ResultCode)+" (0x"+((int)download.HResult).ToString("X8")+")"); for(int i=0;i<selected.Count;i++){dynamic r=download.GetUpdateResult(i); log(selected[i].Title+": download "+Result((int)r.ResultCode)+" (0x"+((int)r.HResult).ToString("X8")+")"); if((int)r.ResultCode!=2) ok=false;}
            if(!ok) throw new InvalidOperationException("One or more downloads did not succeed. Installation was not started.");
            // Download-only mode ends here, reached only when every download succeeded.
            if(!install) { log("RESULT: Downloaded to this PC"); log("Download complete. Windows Update cache is local to this PC; use vendor offline packages for USB transfer."); return; }
            // If Windows already needs a restart, the install is refused before anything is
            // installed.
            dynamic installer=session.CreateUpdateInstaller(); installer.Updates=approved; installer.ParentHwnd=parentWindow; installer.AllowSourcePrompts=true; if((bool)installer.RebootRequiredBeforeInstallation) throw new InvalidOperationException("Windows requires a restart before installing. Restart manually, then check again.");
            // Readiness is checked again just before a real firmware install. While a test factory
            // is set, this check is skipped.
            if(firmware && TestComFactory==null) FirmwarePolicy.EnsureReady();
            // all follows the same rule as ok: the overall code and every per-update code must be
            // 2.
            log(firmware ? "Staging firmware through Windows Update. Firmware may be applied during restart." : "Installing selected updates..."); dynamic installation=installer.Install(); bool all=((int)installation.ResultCode==2);
            log("Windows Update installation result: "+Result((int)installation.ResultCode)+" (0x"+((int)installation.HResult).ToString("X8")+")"); for(int i=0;i<selected.Count;i++){dynamic r=installation.GetUpdateResult(i); log(selected[i].Title+": install "+Result((int)r.ResultCode)+" (0x"+((int)r.HResult).ToString("X8")+")"); if((int)r.ResultCode!=2) all=false;}
            // The restart notice is logged before the failure throw, so it appears even when some
            // installs failed.
            log((bool)installation.RebootRequired ? "RESTART REQUIRED. Save your work and restart Windows manually." : "Windows Update did not request a restart."); if(firmware && all) log("Firmware package processing succeeded. This does not confirm a completed BIOS flash. Restart when Windows requests it, then rescan and verify the firmware version."); if(!all) throw new InvalidOperationException("One or more installations did not succeed. See the activity log for each update.");
            // This RESULT line is reached only when every install succeeded.
            log(firmware?"RESULT: Firmware staged — flash not verified":((bool)installation.RebootRequired?"RESULT: Driver installation reported success — restart required":"RESULT: Driver installation reported success — rescan to verify"));
        }
        /// <summary>
        /// Gives readable names for the update result codes used above. Unknown codes echo the
        /// number, so 7 becomes "result 7".
        /// </summary>
        static string Result(int code){switch(code){case 2:return "succeeded";case 3:return "succeeded with errors";case 4:return "failed";case 5:return "aborted";default:return "result "+code;}}
        /// <summary>
        /// Both streams are read asynchronously before the wait, so a child filling one pipe can't
        /// stall waiting for the other to be drained. On timeout it throws and leaves the child
        /// running, and the timeout is in milliseconds. The output is stdout, a newline, then
        /// stderr.
        /// </summary>
        public static string Run(string exe,string args,int timeout,out int exit){ using(Process p=new Process()){ p.StartInfo=new ProcessStartInfo(exe,args){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true}; p.Start(); var stdout=p.StandardOutput.ReadToEndAsync(); var stderr=p.StandardError.ReadToEndAsync(); if(!p.WaitForExit(timeout)) throw new TimeoutException("The operation is still running in Windows. Wait for it to finish before trying again."); exit=p.ExitCode; return stdout.Result+Environment.NewLine+stderr.Result; }}
        /// <summary>
        /// The script compares the highest restore point sequence number before and after
        /// Checkpoint-Computer, so success means a new point actually appeared. Any error prints
        /// its message and exits 1. The script is sent as Base64 of UTF-16LE text through
        /// -EncodedCommand, which avoids quoting problems, and has a 300000 ms limit.
        /// </summary>
        public static bool CreateRestorePoint(Action<string> log){ string cmd="$ErrorActionPreference='Stop'; try { $before=(Get-ComputerRestorePoint | Measure-Object -Property SequenceNumber -Maximum).Maximum; Checkpoint-Computer -Description 'FenvaVio - before driver changes' -RestorePointType MODIFY_SETTINGS; $after=(Get-ComputerRestorePoint | Measure-Object -Property SequenceNumber -Maximum).Maximum; if($null -eq $after -or $after -eq $before){ throw 'No new restore point was created. System Protection may be disabled or the daily limit may apply.' }; Write-Output 'Restore point created.'; exit 0 } catch { Write-Output $_.Exception.Message; exit 1 }"; int exit; string output=Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"WindowsPowerShell","v1.0","powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand "+Convert.ToBase64String(Encoding.Unicode.GetBytes(cmd)),300000,out exit); log(output.Trim()); return exit==0; }
        /// <summary>
        /// Chooses the argument form for one INF: builds 14393 and later use /add-driver with
        /// /install, and earlier builds use /i /a.
        /// </summary>
        public static string InfArguments(string file,int windowsBuild){ return windowsBuild>=14393?"/add-driver \""+file+"\" /install":"/i /a \""+file+"\""; }
        /// <summary>
        /// On newer builds, one pnputil call with a wildcard and /subdirs covers the whole tree
        /// within an hour and returns its exit code. On older builds, the code walks the folders
        /// itself and installs each INF with a 30-minute limit.
        /// </summary>
        public static int InstallDirectory(string folder, Action<string> log){ string tool=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"pnputil.exe"); int exit; if(Environment.OSVersion.Version.Build>=14393){ log(Run(tool,"/add-driver \""+Path.Combine(folder,"*.inf")+"\" /subdirs /install",3600000,out exit)); return exit; }
            // The result is 1 if any INF failed, otherwise 3010 if any asked for a restart,
            // otherwise 0. A tree with no INF files throws.
            bool failed=false; bool reboot=false; int found=0; var stack=new Stack<string>(); stack.Push(folder);
            while(stack.Count>0){ string d=stack.Pop(); foreach(string child in Directory.GetDirectories(d)) if((File.GetAttributes(child)&FileAttributes.ReparsePoint)==0)stack.Push(child);
                foreach(string f in Directory.GetFiles(d,"*.inf")){found++;log(Run(tool,InfArguments(f,Environment.OSVersion.Version.Build),1800000,out exit)); if(exit==3010)reboot=true; else if(exit!=0)failed=true;}
            } if(found==0)throw new InvalidOperationException("No INF packages were found in that folder."); return failed?1:(reboot?3010:0);
        }
        /// <summary>
        /// Exports driver packages to folder, using dism on builds before 14393 and pnputil
        /// otherwise, with a 30-minute limit. exit carries the tool's exit code, and the combined
        /// output is returned.
        /// </summary>
        public static string ExportDrivers(string folder, out int exit){
            bool olderBuild=Environment.OSVersion.Version.Build<14393;
            return Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),olderBuild?"dism.exe":"pnputil.exe"),olderBuild?"/Online /Export-Driver /Destination:\""+folder+"\"":"/export-driver * \""+folder+"\"",1800000,out exit);
        }
    }
}
