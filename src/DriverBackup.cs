/*
 * Seals a driver backup folder by hashing every file in it into a JSON manifest, and later checks
 * the folder against that manifest before importing its hardware report. Seal and Verify share the
 * manifest name, the relative naming and RescueKit.Hash, so a folder passes Verify only if its
 * files are unchanged since Seal. Both sides reject reparse points, and Verify maps each manifest
 * name through Resolve before touching it.
 */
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
/// <summary>
/// Verify accepts only Schema 1, and NoThirdPartyPackages lets a backup with no .inf files still
/// count as complete.
/// </summary>
[DataContract]
public class DriverBackupManifest { [DataMember] public int Schema = 1; [DataMember] public List<RescueFile> Files = new List<RescueFile>(); [DataMember] public bool NoThirdPartyPackages; }
public static class DriverBackup
{
    public static string Resolve(string folder, string relative)
    {
        // Rejects any segment that is empty, ".", ".." or holds a colon, so names like "a//b",
        // "..\x" or "C:x" fail before a path is built.
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative) || relative.Split('\\','/').Any(p => p == ".." || p == "." || p == "" || p.Contains(":"))) throw new InvalidDataException("Invalid backup path.");
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; string path = Path.GetFullPath(Path.Combine(root, relative));
        // The root ends with a separator, so a sibling such as "C:\bk2\f" does not pass as inside
        // "C:\bk\".
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Backup path leaves its folder.");
        // Walks up from the target through each existing ancestor longer than the root, so a link
        // anywhere inside the folder is refused.
        for (string q = path; q.Length >= root.Length; q = Path.GetDirectoryName(q))
            if ((File.Exists(q) || Directory.Exists(q)) && (File.GetAttributes(q) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Backup links are not supported.");
        return path;
    }
    /// <summary>
    /// Depth-first walk with an explicit stack; because it is lazy, it throws on a link only when
    /// enumeration reaches it.
    /// </summary>
    static IEnumerable<string> Files(string folder) { var q = new Stack<string>(); q.Push(folder); while (q.Count > 0) { var d = q.Pop(); foreach (var e in Directory.GetDirectories(d)) { if ((File.GetAttributes(e) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Backup contains a directory link."); q.Push(e); } foreach (var f in Directory.GetFiles(d)) { if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Backup contains a file link."); yield return f; } } }
    public static void Seal(string folder)
    {
        Core.Import(Path.Combine(folder, "hardware-report.json"));
        var m = new DriverBackupManifest(); string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Names are stored relative to the folder, e.g. "C:\bk\drv\a.inf" becomes "drv\a.inf"; the
        // manifest is skipped so it never lists itself.
        foreach (var file in Files(folder).Where(f => Path.GetFileName(f) != "backup-manifest.json"))
            m.Files.Add(new RescueFile { Name = Path.GetFullPath(file).Substring(root.Length), Bytes = new FileInfo(file).Length, Sha256 = RescueKit.Hash(file), Source = "Exported by Windows" });
        m.NoThirdPartyPackages = !m.Files.Any(f => f.Name.EndsWith(".inf", StringComparison.OrdinalIgnoreCase));
        using (var s = File.Create(Path.Combine(folder, "backup-manifest.json"))) new DataContractJsonSerializer(typeof(DriverBackupManifest)).WriteObject(s, m);
    }
    public static HardwareReport Verify(string folder)
    {
        string manifestPath = Path.Combine(folder, "backup-manifest.json");
        // 32L << 20 is 32 MiB, checked before deserializing.
        if (new FileInfo(manifestPath).Length > 32L << 20) throw new InvalidDataException("Backup manifest is too large.");
        DriverBackupManifest m; using (var s = File.OpenRead(manifestPath)) m = (DriverBackupManifest)new DataContractJsonSerializer(typeof(DriverBackupManifest)).ReadObject(s);
        // Duplicate names are compared case-insensitively, like the path checks below.
        if (m == null || m.Schema != 1 || m.Files == null || m.Files.Count > 100000 || m.Files.Any(f => f == null) || m.Files.GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1)) throw new InvalidDataException("Invalid backup manifest.");
        var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.Files) { string p = Resolve(folder, f.Name); allowed.Add(p); if (!File.Exists(p) || new FileInfo(p).Length != f.Bytes || !string.Equals(RescueKit.Hash(p), f.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Backup file is missing or changed: " + f.Name); }
        allowed.Add(Path.GetFullPath(manifestPath));
        // A file added after sealing fails here even if every listed file matches.
        if (Files(folder).Any(f => !allowed.Contains(Path.GetFullPath(f)))) throw new InvalidDataException("Backup contains unlisted files.");
        // The report must be listed at the folder root under exactly this name, as Seal records it
        // relative to the root.
        if ((!m.NoThirdPartyPackages && !m.Files.Any(f => f.Name.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))) || !m.Files.Any(f => f.Name == "hardware-report.json")) throw new InvalidDataException("Backup is incomplete.");
        return Core.Import(Path.Combine(folder, "hardware-report.json"));
    }
}
}
