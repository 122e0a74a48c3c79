/*
 * Builds, extends and checks a transfer folder whose files are listed in rescue-kit.json with
 * name, source, size and SHA-256. Create fills an empty folder with the hardware report, a copy of
 * the app and a README, then saves the manifest. AddDownload streams one package from an allowed
 * HTTPS host into the folder and appends its record. Verify re-reads the manifest and rejects any
 * extra entry or changed file. Read enforces the manifest limits, and manifest file names pass
 * SafePath before being joined to the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Json = System.Runtime.Serialization.Json;

namespace FenvaVio
{
    [DataContract] public class RescueFile
    {
        /// <summary>
        /// Bare file name directly inside the kit folder, never a path.
        /// </summary>
        [DataMember] public string Name;
        [DataMember] public string Source;
        /// <summary>
        /// Hex text as written by Hash, compared case-insensitively.
        /// </summary>
        [DataMember] public string Sha256;
        [DataMember] public long Bytes;
    }
    [DataContract] public class RescueManifest
    {
        [DataMember] public int Schema = 1;
        [DataMember] public string Board;
        [DataMember] public string CreatedUtc;
        [DataMember] public List<RescueFile> Files = new List<RescueFile>();
    }
    public static class RescueKit
    {
        /// <summary>
        /// A host matches a domain when it equals it or ends with a dot plus it. Subdomains pass,
        /// but a host like vendor.com.other.example does not.
        /// </summary>
        private static readonly string[] Domains = new[] { "msi.com", "amd.com", "nvidia.com", "intel.com", "microsoft.com", "dell.com", "lenovo.com", "hp.com", "asus.com", "asrock.com", "gigabyte.com", "realtek.com", "mediatek.com", "plugable.com", "asix.com.tw", "espressif.com", "silabs.com", "prolific.com.tw", "tp-link.com" };
        /// <summary>
        /// Requires https, the default port and no user info. The two bucket hosts are allowed by
        /// exact name only; all other hosts must match Domains.
        /// </summary>
        public static bool Official(Uri uri)
        {
            return uri != null && uri.Scheme == "https" && uri.IsDefaultPort && uri.UserInfo == "" &&
                (uri.Host.Equals("plugable.s3.amazonaws.com", StringComparison.OrdinalIgnoreCase) ||
                 uri.Host.Equals("plugable.s3.us-east-1.amazonaws.com", StringComparison.OrdinalIgnoreCase) ||
                 Domains.Any(d => uri.Host.Equals(d, StringComparison.OrdinalIgnoreCase) || uri.Host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase)));
        }
        /// <summary>
        /// Names with separators, colons, invalid characters, surrounding spaces or a trailing dot
        /// throw, as do . and .. themselves. The resolved parent is then compared with root, so
        /// with root C:\kit the name a.txt resolves to C:\kit\a.txt, whose parent C:\kit matches.
        /// </summary>
        public static string SafePath(string root, string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name == "." || name == ".." ||
                name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                name != name.Trim() || name.EndsWith(".")) throw new InvalidDataException("Invalid kit filename.");
            string full = Path.GetFullPath(Path.Combine(root, name));
            if (Path.GetDirectoryName(full) != Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)) throw new InvalidDataException("Kit path escapes the selected folder.");
            return full;
        }
        public static string Hash(string path)
        {
            using (var stream = File.OpenRead(path)) using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }
        private static RescueFile Describe(string path, string source)
        { return new RescueFile { Name = Path.GetFileName(path), Source = source, Bytes = new FileInfo(path).Length, Sha256 = Hash(path) }; }
        public static void Save(string folder, RescueManifest manifest)
        {
            // Writes a uniquely named temp file and only then replaces or moves it onto
            // rescue-kit.json, so a failed write leaves the previous manifest intact. The finally
            // removes any leftover temp file.
            string final = Path.Combine(folder, "rescue-kit.json"), temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = File.Create(temp)) new Json.DataContractJsonSerializer(typeof(RescueManifest)).WriteObject(stream, manifest);
                if (File.Exists(final)) File.Replace(temp, final, null); else File.Move(temp, final);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        public static RescueManifest Read(string folder)
        {
            string path = Path.Combine(folder, "rescue-kit.json");
            // 1048576 bytes is 1 MiB; larger manifests are refused before parsing.
            if (new FileInfo(path).Length > 1048576) throw new InvalidDataException("Kit manifest is too large.");
            RescueManifest manifest;
            using (var stream = File.OpenRead(path)) manifest = (RescueManifest)new Json.DataContractJsonSerializer(typeof(RescueManifest)).ReadObject(stream);
            // Rejects a null manifest, a schema other than 1, a null list, more than 100 entries,
            // null entries, and two names that differ only by case.
            if (manifest == null || manifest.Schema != 1 || manifest.Files == null || manifest.Files.Count > 100 || manifest.Files.Any(f => f == null) ||
                manifest.Files.GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() > 1))
                throw new InvalidDataException("Invalid kit manifest.");
            foreach (var file in manifest.Files)
            {
                SafePath(folder, file.Name);
                // A record must not name the manifest itself, must carry a 64-character hex hash,
                // and must have a size from 0 to VendorDriver.MaxDriverDownloadBytes.
                if (file.Name.Equals("rescue-kit.json", StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(file.Sha256 ?? "", "^[A-Fa-f0-9]{64}$") || file.Bytes < 0 || file.Bytes > VendorDriver.MaxDriverDownloadBytes)
                    throw new InvalidDataException("Invalid kit file record.");
            }
            return manifest;
        }
        public static void Create(string folder, HardwareReport report, string app)
        {
            Directory.CreateDirectory(folder);
            // Checked after the folder is created, so both a new path and an existing empty folder
            // pass.
            if (Directory.GetFileSystemEntries(folder).Length != 0) throw new InvalidDataException("Choose a new, empty kit folder.");
            Core.Export(report, Path.Combine(folder, "hardware-report.json"));
            File.Copy(app, Path.Combine(folder, "FenvaVio.exe"));
            string missing = string.Join("\r\n", report.Devices.Where(d => d.ProblemCode == 28).Select(d => d.Name + " | " + string.Join(";", d.HardwareIds ?? new string[0])));
            string readme = "FENVAVIO OFFLINE RESCUE KIT\r\nTarget: " + report.BoardProduct + "\r\nWindows: " + report.Windows + " / " + report.Architecture + "\r\n\r\n1. On a connected PC, obtain the exact network/chipset driver from the official support page below. Use Add official download in FenvaVio with the direct HTTPS file link.\r\n2. Copy this entire folder to USB and use Verify kit after transfer.\r\n3. On the target, run FenvaVio, scan locally, and extract the complete vendor package into a separate folder following its instructions. Use Install local INF / driver folder for extracted drivers, or the publisher's installer.\r\n\r\nOfficial model support: " + Core.BoardUrl(report) + "\r\n\r\nMissing devices:\r\n" + missing + "\r\n\r\nA saved SHA-256 checks transfer integrity against this manifest. It does not certify compatibility, publisher identity, or authenticity of a modified manifest. No files in the kit execute automatically. No driver package is present until you add one. BIOS files are not installed by this toolkit.\r\n";
            File.WriteAllText(Path.Combine(folder, "READ-ME.txt"), readme);
            var manifest = new RescueManifest { Board = report.BoardProduct, CreatedUtc = DateTime.UtcNow.ToString("o") };
            // Runs before Save writes the manifest, so it lists exactly the three created files
            // and never the manifest; Verify allows the manifest name separately.
            foreach (var path in Directory.GetFiles(folder)) manifest.Files.Add(Describe(path, "Created locally by FenvaVio"));
            Save(folder, manifest);
        }
        public static void AddDownload(string folder, string url, Action<string> log)
        {
            var manifest = Read(folder);
            if (manifest.Files.Count >= 100) throw new InvalidDataException("The kit file limit was reached.");
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || !Official(uri)) throw new InvalidDataException("Use a direct HTTPS file URL from a supported official vendor domain.");
            // The extension comes from the first URL, before any redirect, and also decides the
            // saved file name.
            string ext = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
            if (!new[] { ".zip", ".exe", ".cab", ".msi" }.Contains(ext)) throw new InvalidDataException("Use a direct ZIP, EXE, CAB or MSI package URL, not a support page.");
            string name = "driver-" + Guid.NewGuid().ToString("N") + ext, final = SafePath(folder, name), partial = final + ".partial";
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // The 20-minute limit in the copy loop counts from here, so time spent on
                // redirects is included.
                int redirects = 0; DateTime started = DateTime.UtcNow;
                while (true)
                {
                    if (!Official(uri)) throw new InvalidDataException("The redirect leaves supported official vendor domains.");
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    // Automatic redirects are off so that each hop passes Official again at the
                    // top of the loop.
                    request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        int code = (int)response.StatusCode;
                        // A 3xx response resolves Location against the current URI and loops, and
                        // the sixth redirect throws. Because continue leaves the using block, the
                        // response is disposed before the next request.
                        if (code >= 300 && code < 400) { if (++redirects > 5) throw new InvalidDataException("Too many redirects."); uri = new Uri(uri, response.Headers["Location"]); continue; }
                        // Refuses non-200 codes, a declared length above the cap, and HTML bodies.
                        if (code != 200 || response.ContentLength > VendorDriver.MaxDriverDownloadBytes || (response.ContentType ?? "").StartsWith("text/html", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The source did not return a supported package download.");
                        using (var input = response.GetResponseStream()) using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[65536]; long total = 0; int read;
                            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Size is checked again while streaming because ContentLength can
                                // be -1 when the length is not sent.
                                total += read; if (total > VendorDriver.MaxDriverDownloadBytes || DateTime.UtcNow - started > TimeSpan.FromMinutes(20)) throw new InvalidDataException("Download exceeded its size or time limit.");
                                output.Write(buffer, 0, read);
                            }
                        }
                        break;
                    }
                }
                // The finished file is moved into place before the manifest is saved. The finally
                // deletes only the .partial file, so a completed download is not removed there.
                File.Move(partial, final); manifest.Files.Add(Describe(final, uri.AbsoluteUri)); Save(folder, manifest);
                log("Saved official-source download: " + name + ". Verify the vendor package model and Windows version before installation.");
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        public static string Verify(string folder)
        {
            var manifest = Read(folder);
            if (manifest.Files.Count == 0) throw new InvalidDataException("The kit has no files.");
            var allowed = new HashSet<string>(manifest.Files.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
            allowed.Add("rescue-kit.json");
            // Any subfolder, or any name missing from the manifest, throws, so extracted drivers
            // left inside the kit fail verification.
            if (Directory.GetFileSystemEntries(folder).Any(p => Directory.Exists(p) || !allowed.Contains(Path.GetFileName(p))))
                throw new InvalidDataException("The kit contains unlisted files or folders. Keep extracted drivers outside the kit and verify only the original transfer folder.");
            foreach (var file in manifest.Files)
            {
                string path = SafePath(folder, file.Name);
                // Size is compared before hashing, so a length change fails without reading the
                // file.
                if (!File.Exists(path) || new FileInfo(path).Length != file.Bytes || !Hash(path).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Missing or changed kit file: " + file.Name);
            }
            return manifest.Files.Count + " file(s) match the saved sizes and hashes. This checks transfer integrity, not model compatibility or publisher authenticity. Target: " + manifest.Board;
        }
    }
}
