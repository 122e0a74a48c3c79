/*
 * Loads a JSON driver catalog embedded as a manifest resource, validates every package against
 * general and per-install-kind rules, and picks at most one package for a given device and
 * machine. Load deserializes the resource, runs Validate on each entry and rejects
 * case-insensitive duplicate IDs. It stores the list in a static field only after all of these
 * checks pass. The Match overloads all funnel into a ten-parameter filter that compares hardware
 * IDs, board and system identity, Windows build and architecture. That filter keeps the matches
 * with the highest ScopeScore and returns null on a tie. SelfTest exercises loading, validation
 * and selection through a caller-supplied check delegate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace FenvaVio {
    public static class VendorCatalog {
        /// <summary>
        /// Validated catalog, set by Load; it stays null until a load succeeds.
        /// </summary>
        static List<VendorPackage> cached;

        /// <summary>
        /// Returns the cached list when one is present. Otherwise it reads the embedded resource
        /// and throws InvalidDataException if the resource is absent, the schema is not 1, the
        /// package list is null or over 5000 entries, any package fails Validate, or an ID repeats.
        /// Because cached is assigned only after every check, a failing load throws again on the
        /// next call instead of keeping a bad list.
        /// </summary>
        static List<VendorPackage> Load() {
            if (cached != null) return cached;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("VendorCatalog")) {
                if (s == null) throw new InvalidDataException("The built-in driver catalog is missing.");
                VendorCatalogData data = (VendorCatalogData)new DataContractJsonSerializer(typeof(VendorCatalogData)).ReadObject(s);
                if (data == null || data.Schema != 1 || data.Packages == null || data.Packages.Count > 5000)
                    throw new InvalidDataException("The built-in driver catalog is invalid.");
                foreach (VendorPackage p in data.Packages) Validate(p);
                // IDs that differ only by case count as duplicates, so "Lan-1" and "LAN-1" are
                // rejected together.
                if (data.Packages.GroupBy(p => p.Id, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() != 1))
                    throw new InvalidDataException("The built-in driver catalog contains duplicate package IDs.");
                cached = data.Packages;
                return cached;
            }
        }

        /// <summary>
        /// Throws InvalidDataException naming the package Id when any clause of one OR expression
        /// holds, so a package passes only if every clause is false. SignedExe needs a board
        /// manufacturer, a signer and a relative forward-slash .exe InstallerPath, plus exact IDs
        /// unless it is board-gated. DirectSignedExe needs a system manufacturer, a signer, no
        /// InstallerPath and exactly one of SystemModel, SystemModels or MachineTypes. The GPU,
        /// generic, peripheral, device and serial kinds must be MissingOnly and pin their IDs and
        /// signer to fixed literals. Inf and empty kinds may not set InstallerPath or
        /// ExpectedSigner.
        /// </summary>
        public static void Validate(VendorPackage item) {
            // An ID that fails ExactHardwareId is kept only for SignedExe, DirectSignedExe, or an
            // Inf package that is MissingOnly with both board fields set, and then only if
            // ExactModelGatedId accepts it. Builds need 10240 <= Min <= Max, and any
            // SupportedWindowsBuilds list must be distinct and inside that range. PreferredInfPath
            // and InnerArchivePath reject "." and ".." segments, which their regex classes alone
            // would admit. The download URL must be absolute with no query or fragment, ending
            // .exe for the direct, GPU, generic and device kinds and .zip otherwise.
            if (item == null || string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrWhiteSpace(item.Title) || string.IsNullOrWhiteSpace(item.Publisher)
                || item.HardwareIds == null || item.HardwareIds.Length == 0 ||
                item.HardwareIds.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 256 ||
                    !ExactHardwareId(x) && (item.InstallKind != "DirectSignedExe" && item.InstallKind != "SignedExe"
                    && !(item.InstallKind == "Inf" && item.MissingOnly && !string.IsNullOrWhiteSpace(item.BoardProduct) && !string.IsNullOrWhiteSpace(item.BoardManufacturer))
                    || !ExactModelGatedId(x))) ||
                !string.IsNullOrWhiteSpace(item.BoardProduct) && string.IsNullOrWhiteSpace(item.BoardManufacturer) ||
                (item.Architecture != "x64" && item.Architecture != "x86") ||
                item.MinWindowsBuild < 10240 || item.MaxWindowsBuild < item.MinWindowsBuild ||
                item.CompanionInfNames != null && (item.InstallKind != "Inf" || item.CompanionInfNames.Length == 0 || item.CompanionInfNames.Length > 4 || item.CompanionInfNames.Any(n => string.IsNullOrWhiteSpace(n) || !Regex.IsMatch(n, @"^[A-Za-z0-9_.-]+\.inf$")) || item.CompanionInfNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != item.CompanionInfNames.Length) ||
                !string.IsNullOrWhiteSpace(item.PreferredInfPath) && (item.InstallKind != "Inf" || !Regex.IsMatch(item.PreferredInfPath, @"^[A-Za-z0-9_. ()-]+(/[A-Za-z0-9_. ()-]+)*\.inf$", RegexOptions.IgnoreCase) || item.PreferredInfPath.Split('/').Any(s => s == "." || s == "..")) ||
                !string.IsNullOrWhiteSpace(item.InnerArchivePath) && (item.InstallKind != "Inf" || !Regex.IsMatch(item.InnerArchivePath, @"^[A-Za-z0-9_.+ ()-]+(/[A-Za-z0-9_.+ ()-]+)*\.zip$", RegexOptions.IgnoreCase) || item.InnerArchivePath.Split('/').Any(s => s == "." || s == "..")) ||
                !string.IsNullOrWhiteSpace(item.ExpectedCatalogSigner) && (item.InstallKind != "Inf" || item.ExpectedCatalogSigner.Length > 128 || !Regex.IsMatch(item.ExpectedCatalogSigner, @"^[A-Za-z0-9 .,&()-]+$")) ||
                (!string.IsNullOrWhiteSpace(item.LicenseEntryName) && (item.InstallKind != "Inf" || !Regex.IsMatch(item.LicenseEntryName, @"^[A-Za-z0-9_.-]+\.txt$", RegexOptions.IgnoreCase))) ||
                item.SupportedWindowsBuilds != null && (item.SupportedWindowsBuilds.Length == 0 || item.SupportedWindowsBuilds.Any(b => b < item.MinWindowsBuild || b > item.MaxWindowsBuild) || item.SupportedWindowsBuilds.Distinct().Count() != item.SupportedWindowsBuilds.Length) ||
                !Regex.IsMatch(item.Sha256 ?? "", "^[A-Fa-f0-9]{64}$") ||
                !Uri.TryCreate(item.Url, UriKind.Absolute, out Uri u) || !RescueKit.Official(u) || u.Query != "" || u.Fragment != "" ||
                !VendorDriver.OfficialDriverFilePath(u, item.InstallKind == "DirectSignedExe" || item.InstallKind == "GpuSignedExe" || item.InstallKind == "GenericSignedExe" || item.InstallKind == "DeviceSignedExe" ? ".exe" : ".zip") ||
                string.IsNullOrWhiteSpace(item.TermsUrl) || string.IsNullOrWhiteSpace(item.TermsLabel) ||
                !Uri.TryCreate(item.TermsUrl, UriKind.Absolute, out u) || !RescueKit.Official(u) ||
                // Unknown install kinds are rejected; an empty install kind is allowed.
                (!string.IsNullOrWhiteSpace(item.InstallKind) && item.InstallKind != "Inf" && item.InstallKind != "SignedExe" && item.InstallKind != "DirectSignedExe"
                    && item.InstallKind != "GpuSignedExe" && item.InstallKind != "PeripheralSignedExe" && item.InstallKind != "GenericSignedExe"
                    && item.InstallKind != "DeviceSignedExe" && item.InstallKind != "SerialSignedExe") ||
                (item.InstallKind == "SignedExe" && (string.IsNullOrWhiteSpace(item.BoardProduct) && item.HardwareIds.Any(x => !ExactHardwareId(x)) ||
                    string.IsNullOrWhiteSpace(item.BoardManufacturer) || string.IsNullOrWhiteSpace(item.ExpectedSigner) ||
                    string.IsNullOrWhiteSpace(item.InstallerPath) || !item.InstallerPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    item.InstallerPath.IndexOfAny(new char[] { '\\', ':', '*', '?', '"', '<', '>', '|' }) >= 0 ||
                    item.InstallerPath.Split('/').Any(s => s == "" || s == "." || s == ".."))) ||
                (item.InstallKind == "DirectSignedExe" && (string.IsNullOrWhiteSpace(item.SystemManufacturer) ||
                    string.IsNullOrWhiteSpace(item.SystemModel) && (item.SystemModels == null || item.SystemModels.Length == 0) && (item.MachineTypes == null || item.MachineTypes.Length == 0) || (!string.IsNullOrWhiteSpace(item.SystemModel) && item.SystemModels != null) || (!string.IsNullOrWhiteSpace(item.SystemModel) && item.MachineTypes != null) || (item.SystemModels != null && item.MachineTypes != null) || string.IsNullOrWhiteSpace(item.ExpectedSigner) || !string.IsNullOrWhiteSpace(item.InstallerPath))) ||
                (item.InstallKind == "GenericSignedExe" && (!item.MissingOnly || item.Architecture != "x64" || item.MinWindowsBuild < 19045 ||
                    item.HardwareIds.Length > 1000 || item.HardwareIds.Any(id => !Regex.IsMatch(id ?? "", @"^PCI\\VEN_8086&DEV_[0-9A-Fa-f]{4}&SUBSYS_[0-9A-Fa-f]{8}$")) ||
                    !string.Equals(item.Url, "https://downloadmirror.intel.com/926939/WiFi-24.70.0-Driver64-Win10-Win11.exe", StringComparison.Ordinal) ||
                    !string.Equals(item.ExpectedSigner, "Intel Corporation", StringComparison.Ordinal) || !string.Equals(item.Publisher, "Intel Corporation", StringComparison.Ordinal) ||
                    !string.Equals(item.TermsUrl, "https://www.intel.com/content/www/us/en/download/19351/intel-wireless-wi-fi-drivers-for-windows-10-and-windows-11.html", StringComparison.Ordinal) ||
                    !string.IsNullOrWhiteSpace(item.SystemManufacturer) || !string.IsNullOrWhiteSpace(item.SystemModel) || item.SystemModels != null ||
                    !string.IsNullOrWhiteSpace(item.BoardProduct) || !string.IsNullOrWhiteSpace(item.BoardManufacturer) || !string.IsNullOrWhiteSpace(item.InstallerPath))) ||
                (item.InstallKind == "GpuSignedExe" && (!item.MissingOnly || item.Architecture != "x64" || item.MinWindowsBuild < 22000 || item.HardwareIds.Length > 100 ||
                    item.HardwareIds.Any(id => !Regex.IsMatch(id ?? "", @"^PCI\\VEN_1002&DEV_[0-9A-Fa-f]{4}&SUBSYS_[0-9A-Fa-f]{8}&REV_[0-9A-Fa-f]{2}$")) ||
                    !string.Equals(item.ExpectedSigner, "Advanced Micro Devices", StringComparison.Ordinal) || !string.IsNullOrWhiteSpace(item.InstallerPath) ||
                    !string.IsNullOrWhiteSpace(item.BoardProduct) || !string.IsNullOrWhiteSpace(item.BoardManufacturer))) ||
                (item.InstallKind == "PeripheralSignedExe" && (!item.MissingOnly || item.Architecture != "x64" || item.MinWindowsBuild < 19041 || item.HardwareIds.Length > 2 ||
                    item.HardwareIds.Any(id => !string.Equals(id, @"USB\VID_0BDA&PID_8156", StringComparison.OrdinalIgnoreCase) && !string.Equals(id, @"USB\VID_0BDA&PID_8157", StringComparison.OrdinalIgnoreCase)) ||
                    !string.Equals(item.ExpectedSigner, "Realtek Semiconductor Corp.", StringComparison.Ordinal) || string.IsNullOrWhiteSpace(item.InstallerPath) ||
                    !Regex.IsMatch(item.InstallerPath ?? "", @"^[A-Za-z0-9_.-]+\.exe$") || !string.IsNullOrWhiteSpace(item.BoardProduct) ||
                    !string.IsNullOrWhiteSpace(item.BoardManufacturer))) ||
                (item.InstallKind == "DeviceSignedExe" && (!item.MissingOnly || item.Architecture != "x64" || item.MinWindowsBuild != 19045 || item.MaxWindowsBuild != 19045 ||
                    item.HardwareIds.Length != 1 || !string.Equals(item.HardwareIds[0], @"USB\VID_0B95&PID_1780", StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(item.Url, "https://plugable.s3.amazonaws.com/bin/2015-09-Plugable-ASIX-USB-Ethernet-Windows-Universal.exe", StringComparison.Ordinal) ||
                    !string.Equals(item.ExpectedSigner, "Plugable Technologies", StringComparison.Ordinal) || !string.Equals(item.Publisher, "Plugable Technologies", StringComparison.Ordinal) ||
                    !string.IsNullOrWhiteSpace(item.InstallerPath) || !string.IsNullOrWhiteSpace(item.BoardProduct) || !string.IsNullOrWhiteSpace(item.BoardManufacturer) || !string.IsNullOrWhiteSpace(item.SystemManufacturer))) ||
                (item.InstallKind == "SerialSignedExe" && (!item.MissingOnly || item.HardwareIds.Length != 2 ||
                    !item.HardwareIds.Contains(@"USB\VID_067B&PID_2303", StringComparer.OrdinalIgnoreCase) || !item.HardwareIds.Contains(@"USB\VID_067B&PID_2304", StringComparer.OrdinalIgnoreCase) ||
                    !string.Equals(item.Url, "https://www.prolific.com.tw/wp-content/uploads/2026/03/PL23XX-M_LogoDriver_Setup_4900_20260306.zip", StringComparison.Ordinal) ||
                    !string.Equals(item.InstallerPath, "PL23XX-M_LogoDriver_Setup_4900_20260306.exe", StringComparison.Ordinal) || !string.Equals(item.ExpectedSigner, "Prolific Technology Inc.", StringComparison.Ordinal) ||
                    !string.Equals(item.Publisher, "Prolific Technology Inc.", StringComparison.Ordinal) || !string.IsNullOrWhiteSpace(item.BoardProduct) || !string.IsNullOrWhiteSpace(item.BoardManufacturer) || !string.IsNullOrWhiteSpace(item.SystemManufacturer) ||
                    !(item.Architecture == "x64" && item.MinWindowsBuild == 19041  && item.MaxWindowsBuild == 19045 ||
                    item.Architecture == "x86" && item.MinWindowsBuild == 19041  && item.MaxWindowsBuild == 19045 ||
                    item.Architecture == "x64" && item.MinWindowsBuild == 22000  && item.MaxWindowsBuild == 26200))) ||
                (item.MachineTypes != null && (item.InstallKind != "DirectSignedExe" || item.MachineTypes.Length == 0 ||
                    item.MachineTypes.Any(x => !Regex.IsMatch(x ?? "", @"^[0-9A-Za-z]{4}$")))) ||
                (item.SystemModels != null && (item.InstallKind != "DirectSignedExe" || item.SystemModels.Length == 0 ||
                    item.SystemModels.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 128) ||
                    item.SystemModels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != item.SystemModels.Length)) ||
                (item.InstallKind != "DirectSignedExe" && (!string.IsNullOrWhiteSpace(item.SystemManufacturer) || !string.IsNullOrWhiteSpace(item.SystemModel) || item.SystemModels != null)) ||
                item.AllowWin10InfOnWin11 && (item.InstallKind != "Inf" || !item.MissingOnly ||
                    item.SupportedWindowsBuilds == null || !item.SupportedWindowsBuilds.Any(b => b >= 22000)) ||
                (item.InstallKind != "SignedExe" && item.InstallKind != "DirectSignedExe" && item.InstallKind != "GpuSignedExe" && item.InstallKind != "PeripheralSignedExe" && item.InstallKind != "GenericSignedExe" && item.InstallKind != "DeviceSignedExe" && item.InstallKind != "SerialSignedExe" &&
                    (!string.IsNullOrWhiteSpace(item.InstallerPath) || !string.IsNullOrWhiteSpace(item.ExpectedSigner)))) throw new InvalidDataException("The built-in driver catalog contains an invalid package: " + (item == null ? "(null)" : item.Id));
        }

        /// <summary>
        /// Accepts fully qualified IDs in three forms: PCI with vendor, device and subsystem plus
        /// an optional revision; USB vendor and product with optional revision and/or interface
        /// suffixes; and audio-function IDs with a subsystem. Prefixes are case-sensitive while hex
        /// digits take either case. So "PCI\VEN_10EC&amp;DEV_8168&amp;SUBSYS_00001462" passes, but
        /// the same ID without its SUBSYS part fails. A null id is treated as empty and fails.
        /// </summary>
        static bool ExactHardwareId(string id) {
            return Regex.IsMatch(id ?? "", @"^PCI\\VEN_[0-9A-Fa-f]{4}&DEV_[0-9A-Fa-f]{4}&SUBSYS_[0-9A-Fa-f]{8}(?:&REV_[0-9A-Fa-f]{2})?$") ||
                Regex.IsMatch(id ?? "", @"^USB\\VID_[0-9A-Fa-f]{4}&PID_[0-9A-Fa-f]{4}(?:&REV_[0-9A-Fa-f]{4}(?:&MI_[0-9A-Fa-f]{2})?|&MI_[0-9A-Fa-f]{2})?$") ||
                Regex.IsMatch(id ?? "", @"^(?:HDAUDIO|INTELAUDIO)\\FUNC_[0-9A-Fa-f]{2}&VEN_[0-9A-Fa-f]{4}&DEV_[0-9A-Fa-f]{4}&SUBSYS_[0-9A-Fa-f]{8}$");
        }

        // Less specific platform IDs (ACPI, PCI without subsystem, HID collections);
        // they are only accepted in packages restricted to specific boards or systems.
        static bool ExactModelGatedId(string id) {
            // The PCI form allows an optional revision or a 4- or 6-digit class code, so
            // "PCI\VEN_10EC&DEV_8168" passes here although ExactHardwareId rejects it. Only the
            // HID form ignores case.
            return Regex.IsMatch(id ?? "", @"^ACPI\\(?:(?:INT|INTC|AMD|AMDI|LEN)[0-9A-Fa-f]{4}|NXP(?:1002|8013)|(?:PS|PX)883[356][0-9A-Fa-f]{2}|VEN_[0-9A-Za-z]{4}&DEV_[0-9A-Za-z]{4}&SUBSYS_[0-9A-Fa-f]{8})$")
                || Regex.IsMatch(id ?? "", @"^PCI\\VEN_[0-9A-Fa-f]{4}&DEV_[0-9A-Fa-f]{4}(?:&REV_[0-9A-Fa-f]{2}|&CC_(?:[0-9A-Fa-f]{4}|[0-9A-Fa-f]{6}))?$")
                || Regex.IsMatch(id ?? "", @"^HID\\(?:DLL|DELL)[0-9A-Fa-f]{4}&Col[0-9A-Fa-f]{2}$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Trims both names, collapses each whitespace run to one space and ignores case, so "
        /// Model  A1" equals "model a1". A blank value on either side never matches, so an
        /// unreported model cannot satisfy a model-gated package.
        /// </summary>
        static bool SameModel(string expected, string actual) {
            return !string.IsNullOrWhiteSpace(expected) && !string.IsNullOrWhiteSpace(actual) &&
                string.Equals(Regex.Replace(expected.Trim(), @"\s+", " "), Regex.Replace(actual.Trim(), @"\s+", " "), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the SystemModels list when set, else a one-element array holding SystemModel,
        /// else null to mean no model restriction. Validate lets DirectSignedExe set at most one of
        /// these.
        /// </summary>
        static string[] ModelScope(VendorPackage p) {
            if (p.SystemModels != null) return p.SystemModels;
            return string.IsNullOrWhiteSpace(p.SystemModel) ? null : new string[] { p.SystemModel };
        }

        /// <summary>
        /// True when either package has no model scope, or when some pair of their models is equal
        /// under SameModel.
        /// </summary>
        static bool ModelsOverlap(VendorPackage a, VendorPackage b) {
            string[] first = ModelScope(a), second = ModelScope(b);
            return first == null || second == null
                || first.Any(x => second.Any(y => SameModel(x, y)));
        }
        /// <summary>
        /// Reports whether some Windows build suits both packages. It first intersects the two
        /// ranges, then requires a build inside that intersection in any explicit
        /// SupportedWindowsBuilds list, and in both lists when both exist. For example, a
        /// 19041–19045 and b 19045–26200 give 19045..19045, and if a lists only 19041 the result is
        /// false.
        /// </summary>
        static bool WindowsBuildsOverlap(VendorPackage a, VendorPackage b) {
            int low = Math.Max(a.MinWindowsBuild, b.MinWindowsBuild), high = Math.Min(a.MaxWindowsBuild, b.MaxWindowsBuild);
            if (low > high) return false;
            if (a.SupportedWindowsBuilds != null) return a.SupportedWindowsBuilds.Any(x => x >= low && x <= high && (b.SupportedWindowsBuilds == null || b.SupportedWindowsBuilds.Contains(x)));
            return b.SupportedWindowsBuilds == null || b.SupportedWindowsBuilds.Any(x => x >= low && x <= high);
        }

        /// <summary>
        /// Matches against the embedded catalog, so it throws whatever Load throws. A null report
        /// passes null for every board and system field, which leaves only packages without those
        /// gates eligible.
        /// </summary>
        public static VendorPackage Match(HardwareReport report, Device device, int windowsBuild, bool is64Bit) {
            return Match(Load(), device, report == null ? null : report.BoardProduct, report == null ? null : report.BoardManufacturer, report == null ? null : report.BoardRevision, report == null ? null : report.SystemManufacturer, report == null ? null : report.SystemModel, report == null ? null : report.SystemProductName, windowsBuild, is64Bit);
        }

        /// <summary>
        /// The shorter overloads pass null for the identity fields they omit. A package gated on
        /// one of those fields then never matches, because its nonblank value cannot equal null and
        /// SameModel rejects a blank model.
        /// </summary>
        public static VendorPackage Match(IEnumerable<VendorPackage> packages, Device device, string boardProduct, int windowsBuild, bool is64Bit) {
            return Match(packages, device, boardProduct, null, null, windowsBuild, is64Bit);
        }

        public static VendorPackage Match(IEnumerable<VendorPackage> packages, Device device, string boardProduct, string boardManufacturer, string boardRevision, int windowsBuild, bool is64Bit) {
            return Match(packages, device, boardProduct, boardManufacturer, boardRevision, null, null, windowsBuild, is64Bit);
        }

        public static VendorPackage Match(IEnumerable<VendorPackage> packages, Device device, string boardProduct, string boardManufacturer, string boardRevision, string systemManufacturer, string systemModel, int windowsBuild, bool is64Bit) {
            return Match(packages, device, boardProduct, boardManufacturer, boardRevision, systemManufacturer, systemModel, null, windowsBuild, is64Bit);
        }

        /// <summary>
        /// Returns null when device or packages is null, when nothing survives the filter, or when
        /// the highest ScopeScore is shared; otherwise it returns the single strongest match. A
        /// package survives when one of its IDs appears among the device's hardware IDs, and
        /// compatible IDs count only for DirectSignedExe and SignedExe. Every nonblank gate must
        /// also equal the machine's value ignoring case. The build must lie in range and in any
        /// explicit list, and Architecture must equal "x64" or "x86" exactly, according to is64Bit.
        /// </summary>
        public static VendorPackage Match(IEnumerable<VendorPackage> packages, Device device, string boardProduct, string boardManufacturer, string boardRevision, string systemManufacturer, string systemModel, string systemProductName, int windowsBuild, bool is64Bit) {
            if (device == null || packages == null) return null;
            // Case-insensitive sets let catalog IDs match whatever casing the device reports; a
            // null list becomes an empty set.
            HashSet<string> ids = new HashSet<string>(device.HardwareIds ?? new string[0], StringComparer.OrdinalIgnoreCase);
            HashSet<string> compatibleIds = new HashSet<string>(device.CompatibleIds ?? new string[0], StringComparer.OrdinalIgnoreCase);
            // MissingOnly packages apply only to devices whose ProblemCode is 28. MachineTypes
            // entries match as case-insensitive prefixes of systemProductName, so type "20XW"
            // matches product "20XWCTO1WW".
            List<VendorPackage> matches = packages.Where(p => p != null && p.HardwareIds != null &&
                (!p.MissingOnly || device.ProblemCode == 28) &&
                p.HardwareIds.Any(id => ids.Contains(id) || (p.InstallKind == "DirectSignedExe" || p.InstallKind == "SignedExe") && compatibleIds.Contains(id)) &&
                (string.IsNullOrWhiteSpace(p.BoardProduct) || string.Equals(p.BoardProduct, boardProduct, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrWhiteSpace(p.BoardManufacturer) || string.Equals(p.BoardManufacturer, boardManufacturer, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrWhiteSpace(p.BoardRevision) || string.Equals(p.BoardRevision, boardRevision, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrWhiteSpace(p.SystemManufacturer) || string.Equals(p.SystemManufacturer, systemManufacturer, StringComparison.OrdinalIgnoreCase)) &&
                (string.IsNullOrWhiteSpace(p.SystemModel) || SameModel(p.SystemModel, systemModel)) &&
                (p.SystemModels == null || p.SystemModels.Any(model => SameModel(model, systemModel))) &&
                (p.MachineTypes == null || p.MachineTypes.Any(type => !string.IsNullOrWhiteSpace(systemProductName) && systemProductName.StartsWith(type, StringComparison.OrdinalIgnoreCase))) &&
                p.MinWindowsBuild <= windowsBuild && windowsBuild <= p.MaxWindowsBuild &&
                (p.SupportedWindowsBuilds == null || p.SupportedWindowsBuilds.Contains(windowsBuild)) &&
                p.Architecture == (is64Bit ? "x64" : "x86")).ToList();
            if (matches.Count == 0) return null;
            // For example, an unscoped package scores 0 and one gated on board product and
            // manufacturer scores 2, so only the gated one reaches strongestMatches.
            int strongest = matches.Max(p => ScopeScore(p));
            var strongestMatches = matches.Where(p => ScopeScore(p) == strongest).ToList();
            // If equally specific packages match the same exact device, selecting by
            // catalog order would be an arbitrary and potentially unsafe policy choice.
            return strongestMatches.Count == 1 ? strongestMatches[0] : null;
        }
        /// <summary>
        /// Counts the identity gates a package sets, from 0 to 5. Board product, board
        /// manufacturer, board revision and system manufacturer each add one, and any model
        /// restriction adds one whether it comes from SystemModel, SystemModels or MachineTypes.
        /// </summary>
        static int ScopeScore(VendorPackage p) {
            return (string.IsNullOrWhiteSpace(p.BoardProduct) ? 0 : 1) + (string.IsNullOrWhiteSpace(p.BoardManufacturer) ? 0 : 1) +
                (string.IsNullOrWhiteSpace(p.BoardRevision) ? 0 : 1) + (string.IsNullOrWhiteSpace(p.SystemManufacturer) ? 0 : 1) + (string.IsNullOrWhiteSpace(p.SystemModel) && p.SystemModels == null && p.MachineTypes == null ? 0 : 1);
        }

        /// <summary>
        /// The built-in catalog loads and validates, Validate refuses a broken package, and Match
        /// prefers the narrower scope and refuses to choose between two equally narrow matches.
        /// </summary>
        public static void SelfTest(Action<bool, string> check) {
            // Calls Load directly, so an invalid catalog throws here instead of reporting a failed
            // check; the count check catches an empty package list, which Load accepts.
            List<VendorPackage> catalog = Load();
            check(catalog.Count > 0, "Built-in driver catalog loads and every package validates");
            // The JSON round trip builds a separate package object, so changing its Url below
            // leaves the cached catalog entry untouched.
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(VendorPackage)); MemoryStream copy = new MemoryStream();
            serializer.WriteObject(copy, catalog[0]); copy.Position = 0;
            VendorPackage broken = (VendorPackage)serializer.ReadObject(copy);
            broken.Url = broken.Url.Replace("https://", "http://");
            // refused becomes true only if Validate throws InvalidDataException for the http copy;
            // any other exception type propagates out of SelfTest.
            bool refused = false; try { Validate(broken); } catch (InvalidDataException) { refused = true; }
            check(refused, "Catalog validation refuses a package that breaks a rule");
            // Builds minimal packages that share one exact PCI ID. A non-null board sets
            // BoardProduct and a BoardManufacturer of "Vendor", while a null board leaves both
            // unset. Match never calls Validate, so these packages need only the fields its filter
            // reads.
            Func<string, VendorPackage> package = board => new VendorPackage { Id = board ?? "any", HardwareIds = new[] { "PCI\\VEN_10EC&DEV_8168&SUBSYS_00001462" }, BoardProduct = board, BoardManufacturer = board == null ? null : "Vendor", Architecture = "x64", MinWindowsBuild = 19041, MaxWindowsBuild = 26200 };
            Device device = new Device { ProblemCode = 28, HardwareIds = new[] { "PCI\\VEN_10EC&DEV_8168&SUBSYS_00001462" } };
            VendorPackage gated = package("Board");
            // The unscoped package scores 0 and gated scores 2, so gated is returned; build 22631
            // lies inside the 19041–26200 range of both.
            check(Match(new[] { package(null), gated }, device, "Board", "Vendor", null, 22631, true) == gated, "Catalog match prefers the package gated to this board");
            // Two distinct objects with identical board gates both score 2, so the tie makes Match
            // return null.
            check(Match(new[] { gated, package("Board") }, device, "Board", "Vendor", null, 22631, true) == null, "Catalog match refuses two equally narrow packages");
        }
    }
}
