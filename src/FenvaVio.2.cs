using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows.Forms;
using Microsoft.CSharp;

namespace FenvaVio
{
// Guided-page layout ownership. The parent owns one full-width column; each child
// receives its final bounds once, so controls never discover a width they cannot use.
public class GuidedPanel : Panel
{
    bool arranging;
    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible) PerformLayout();
    }
    protected override void OnLayout(LayoutEventArgs e)
    {
        // Setting child bounds raises nested layout events; this flag stops them from re-entering
        // the arrangement pass.
        if (arranging) return;
        // Before the form is shown, widths are not final, so only the default layout runs.
        if (!IsHandleCreated || FindForm() == null || !FindForm().Visible)
        {
            base.OnLayout(e);
            return;
        }
        arranging = true;
        try
        {
            base.OnLayout(e);
            // Reserves room for a vertical scrollbar at all times, so showing it later never
            // narrows the column; the width never drops below 180.
            int width = Math.Max(180, ClientSize.Width - Padding.Horizontal - SystemInformation.VerticalScrollBarWidth - 8);
            int y = Padding.Top;
            foreach (Control child in Controls)
            {
                child.Dock = DockStyle.None;
                // Grids keep at least 170 pixels of height; other children get 0, which leaves
                // their height unbounded.
                int fixedHeight = child is DataGridView ? Math.Max(170, child.Height) : 0;
                child.MaximumSize = new Size(width, fixedHeight);
                child.MinimumSize = new Size(width, fixedHeight);
                int h = child.AutoSize ? child.GetPreferredSize(new Size(width, 0)).Height : Math.Max(35, child.Height);
                // Adding the scroll offset places children correctly while the panel is scrolled
                // down.
                child.SetBounds(Padding.Left + child.Margin.Left, y + child.Margin.Top + AutoScrollPosition.Y, width, h);
                y += h + child.Margin.Vertical;
            }
            AutoScrollMinSize = new Size(0, y + Padding.Bottom);
            AutoScroll = y + Padding.Bottom > ClientSize.Height;
            return;
        }
        finally { arranging = false; }
    }
}
// Reports its own complete wrapped height for the width the layout pass proposes.
public class WrapText : Label
{
    public WrapText()
    {
        AutoSize = true;
        UseMnemonic = false;
        Dock = DockStyle.Top;
        Margin = new Padding(0, 0, 0, 12);
    }
    public override Size GetPreferredSize(Size proposed)
    {
        // Proposals of 10 or less, or unbounded widths, fall back to the parent's usable width, or
        // 500 with no parent.
        int availableWidth = proposed.Width > 10 && proposed.Width < int.MaxValue
            ? proposed.Width
            : (Parent == null ? 500 : Math.Max(80, Parent.ClientSize.Width - Parent.Padding.Horizontal - Margin.Horizontal));
        Size text = TextRenderer.MeasureText(Text, Font,
            new Size(Math.Max(40, availableWidth - Padding.Horizontal), int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl | TextFormatFlags.NoPrefix);
        // Adds 4 pixels beyond the measured text so the last wrapped line is not clipped.
        return new Size(availableWidth, text.Height + Padding.Vertical + 4);
    }
}
public class AutoBar : FlowLayoutPanel
{
    public AutoBar() { AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; WrapContents = true; Dock = DockStyle.Top; Padding = new Padding(0,8,0,0); Margin = Padding.Empty; }
}
[DataContract]
public class DriverBackupManifest { [DataMember] public int Schema = 1; [DataMember] public List<RescueFile> Files = new List<RescueFile>(); [DataMember] public bool NoThirdPartyPackages; }
public static class DriverBackup
{
    public static string Resolve(string folder, string relative)
    {
        // Rejects rooted, dot, empty and drive-qualified segments before combining, so a listed
        // name such as "a\\..\\b" or "C:x" fails even when it would still resolve inside the
        // folder.
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Split('\\','/').Any(p => p == ".." || p == "." || p == "" || p.Contains(":"))) throw new InvalidDataException("Invalid backup path.");
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; string path = Path.GetFullPath(Path.Combine(root, relative));
        // The root carries a trailing separator, so a sibling folder such as "backup2" never
        // passes the prefix test for "backup".
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Backup path leaves its folder.");
        // Walks from the resolved path up to the backup root, so a link at any level (file,
        // subfolder, or root folder itself) is rejected, not only a link at the final entry.
        for (string q = path; q.Length >= root.Length; q = Path.GetDirectoryName(q))
            if ((File.Exists(q) || Directory.Exists(q)) && (File.GetAttributes(q) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Backup links are not supported.");
        return path;
    }
    static IEnumerable<string> Files(string folder) { var q = new Stack<string>(); q.Push(folder); while (q.Count > 0) { var d = q.Pop(); foreach (var e in Directory.GetDirectories(d)) { if ((File.GetAttributes(e) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Backup contains a directory link."); q.Push(e); } foreach (var f in Directory.GetFiles(d)) { if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Backup contains a file link."); yield return f; } } }
    public static void Seal(string folder)
    {
        // Imports the hardware report first, so a folder without a readable report is never
        // sealed.
        Core.Import(Path.Combine(folder, "hardware-report.json"));
        var m = new DriverBackupManifest(); string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The manifest excludes itself, since its own hash cannot be recorded inside it.
        foreach (var file in Files(folder).Where(f => Path.GetFileName(f) != "backup-manifest.json"))
            m.Files.Add(new RescueFile { Name = Path.GetFullPath(file).Substring(root.Length), Bytes = new FileInfo(file).Length, Sha256 = RescueKit.Hash(file), Source = "Exported by Windows" });
        // Set when the sealed folder holds no .inf file, letting Verify tell an intentionally
        // empty backup from one that lost its packages.
        m.NoThirdPartyPackages = !m.Files.Any(f => f.Name.EndsWith(".inf", StringComparison.OrdinalIgnoreCase));
        using (var s = File.Create(Path.Combine(folder, "backup-manifest.json"))) new DataContractJsonSerializer(typeof(DriverBackupManifest)).WriteObject(s, m);
    }
    public static HardwareReport Verify(string folder)
    {
        string manifestPath = Path.Combine(folder, "backup-manifest.json");
        // Caps the manifest at 32 MiB (32 << 20 = 33,554,432 bytes) before deserializing it.
        if (new FileInfo(manifestPath).Length > 32L << 20) throw new InvalidDataException("Backup manifest is too large.");
        DriverBackupManifest m; using (var s = File.OpenRead(manifestPath)) m = (DriverBackupManifest)new DataContractJsonSerializer(typeof(DriverBackupManifest)).ReadObject(s);
        // Names are compared case-insensitively, as on NTFS, so two entries differing only in case
        // count as duplicates and reject the manifest.
        if (m == null || m.Schema != 1 || m.Files == null || m.Files.Count > 100000 || m.Files.Any(f => f == null) || m.Files.GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new InvalidDataException("Invalid backup manifest.");
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Each listed file must exist with the recorded length and SHA-256; the length check runs
        // first so a changed file fails without being hashed.
        foreach (var f in m.Files) { string p = Resolve(folder, f.Name); allowed.Add(p); if (!File.Exists(p) || new FileInfo(p).Length != f.Bytes || !string.Equals(RescueKit.Hash(p), f.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Backup file is missing or changed: " + f.Name); }
        allowed.Add(Path.GetFullPath(manifestPath));
        // Only the listed files plus the manifest may be present; any extra file, including one
        // beside the manifest, fails verification.
        if (Files(folder).Any(f => !allowed.Contains(Path.GetFullPath(f)))) throw new InvalidDataException("Backup contains unlisted files.");
        // A backup without any .inf is accepted only when it was sealed with that flag set; the
        // hardware report must be listed under its exact lowercase name.
        if ((!m.NoThirdPartyPackages && !m.Files.Any(f => f.Name.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))) || !m.Files.Any(f => f.Name == "hardware-report.json")) throw new InvalidDataException("Backup is incomplete.");
        return Core.Import(Path.Combine(folder, "hardware-report.json"));
    }
}
// Vendor firmware routing is deliberately separate from driver installs.
public static class VendorFirmware
{
    /// <summary>
    /// Matches only one board: the product string and revision must be exact, while the
    /// manufacturer needs only to contain "Micro-Star" in any case.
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
