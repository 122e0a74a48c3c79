/*
 * Decides whether a hardware report names one exact MSI board and revision, and picks the
 * firmware-update message shown for it. It also accepts a download URI only when it is HTTPS on
 * the default port, has no user info, is on one of two MSI download hosts, and is a ZIP under
 * /bios/mb/.
 */
using System;

namespace FenvaVio
{
    // Vendor firmware routing is deliberately separate from driver installs.
    public static class VendorFirmware
    {
        /// <summary>
        /// The manufacturer is matched by substring ignoring case, and a null manufacturer counts
        /// as empty. Product and revision must match exactly, case included, so "1.0 " or "Rev 1.0"
        /// fails.
        /// </summary>
        public static bool ExactMsi(HardwareReport report)
        { return report != null && (report.BoardManufacturer ?? "").IndexOf("Micro-Star", StringComparison.OrdinalIgnoreCase) >= 0 && report.BoardProduct == "PRO B650-VC WIFI (MS-7D78)" && report.BoardRevision == "1.0"; }
        public static string Route(HardwareReport report)
        { return ExactMsi(report) ? "MSI PRO B650-VC WIFI · revision 1.0\nOfficial support page matched. Manufacturer route: download the exact release, then follow MSI M-FLASH instructions. Automatic release/version matching is not available."
            : "Use a matching Windows firmware offer below, or your PC manufacturer's exact-model update procedure. Automatic vendor release matching is not configured for this model."; }
        // This only accepts HTTPS files on MSI's official hosts.
        public static bool MsiDownload(Uri uri)
        { return uri != null && uri.Scheme == "https" && uri.UserInfo == "" && uri.IsDefaultPort && (uri.Host == "download.msi.com" || uri.Host == "download-2.msi.com") && uri.AbsolutePath.StartsWith("/bios/mb/", StringComparison.OrdinalIgnoreCase) && uri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase); }
    }
}
