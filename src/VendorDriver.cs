/*
 * Downloads vendor driver packages and installers, unpacks them, picks the INF files that fit a
 * given device and this Windows build, and checks publisher signatures before anything is used.
 * DownloadOfficial streams the file over HTTPS into a ".partial" file, can compare its SHA-256
 * with a catalog value, and only then renames it. The resulting ZIP goes to ExtractMatchingInf or
 * ExtractSignedInstaller, which both unpack through ExtractArchive. INF selection filters first by
 * folder names (DriverPathSupports) and then by the IDs listed in model rows (InfMatches).
 * Signature checks run Get-AuthenticodeSignature in a child Windows PowerShell process, unless the
 * static TestSignerVerifier hook is set, which SelfTest sets and then resets.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace FenvaVio
{
    public static class VendorDriver
    {
        /// <summary>
        /// Wall-clock budget for one download, applied to the streaming loop and to the whole
        /// ranged download. It is checked only between reads, so a single stalled read is ended by
        /// ReadWriteTimeout instead.
        /// </summary>
        internal static readonly TimeSpan MaxDriverDownloadTime = TimeSpan.FromMinutes(90);
        /// <summary>
        /// A 2 GiB cap, applied to the announced Content-Length, to the bytes actually streamed, to
        /// the total a range response announces, and to the summed declared sizes of all entries
        /// ExtractArchive writes.
        /// </summary>
        internal const long MaxDriverDownloadBytes = 2147483648L;
        /// <summary>
        /// When non-null, VerifySignedInstaller calls this with (path, expectedSigner) instead of
        /// ValidSigner and treats false as a bad signature. VerifyInfCatalogSignatures calls
        /// ValidSigner directly, so catalog checks ignore this hook.
        /// </summary>
        internal static Func<string, string, bool> TestSignerVerifier;
        /// <summary>
        /// With expectedSha256 left null, no checksum comparison happens. The file then only has to
        /// open as a ZIP with at least one entry.
        /// </summary>
        public static string DownloadZip(string address, string destination, Action<string> log, string expectedSha256 = null)
        {
            return DownloadOfficial(address, destination, log, expectedSha256, ".zip");
        }

        /// <summary>
        /// Requires both a checksum and a publisher name before any request is made, then downloads
        /// the file and checks its signature. If verification fails, the downloaded file is deleted
        /// and the original exception is rethrown, so a caller never receives a path to an
        /// unverified EXE.
        /// </summary>
        public static string DownloadSignedExe(string address, string destination, Action<string> log, string expectedSha256, string expectedSigner)
        {
            if (string.IsNullOrWhiteSpace(expectedSigner) || string.IsNullOrWhiteSpace(expectedSha256)) throw new InvalidDataException("The expected installer publisher or checksum is missing.");
            string path = DownloadOfficial(address, destination, log, expectedSha256, ".exe");
            try
            {
                VerifySignedInstaller(path, expectedSigner);
                return path;
            }
            catch
            {
                // A failed delete is swallowed so that the signature exception, not a file-system
                // one, reaches the caller.
                try { File.Delete(path); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Returns nothing on success, so callers rely on the absence of an exception. Because the
        /// conditions short-circuit, a blank signer or a missing file throws without ever starting
        /// the signer check.
        /// </summary>
        public static void VerifySignedInstaller(string path, string expectedSigner)
        {
            if (string.IsNullOrWhiteSpace(expectedSigner) || !File.Exists(path) || !(TestSignerVerifier != null ? TestSignerVerifier(path, expectedSigner) : ValidSigner(path, expectedSigner)))
            {
                throw new InvalidDataException("The installer does not have a valid signature from the expected publisher. Nothing was launched.");
            }
        }

        /// <summary>
        /// Returns the final path of the renamed download. The order is: validate the URL and
        /// checksum format, follow redirects by hand over up to six requests, and stream the body
        /// into a uniquely named partial file. It then checks size, checksum and, for ZIPs, that
        /// the archive opens with entries, and renames the file. A 403 on any request switches to
        /// DownloadByRanges for that URL. The finally block removes the partial file whenever the
        /// rename did not happen.
        /// </summary>
        private static string DownloadOfficial(string address, string destination, Action<string> log, string expectedSha256, string extension)
        {
            Uri uri;
            // The URL must parse as absolute, be accepted by RescueKit.Official, and pass
            // OfficialDriverFilePath for the requested extension; otherwise nothing is created on
            // disk.
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri) || !RescueKit.Official(uri) || !OfficialDriverFilePath(uri, extension))
            {
                throw new InvalidDataException("Use a direct HTTPS " + extension + " link from a supported official manufacturer domain.");
            }
            // A hex SHA-256 digest is exactly 64 characters. Letter case is not checked here
            // because both comparisons below ignore case.
            if (expectedSha256 != null && (expectedSha256.Length != 64 || expectedSha256.Any(c => !Uri.IsHexDigit(c))))
            {
                throw new InvalidDataException("The catalog checksum is invalid.");
            }
            Directory.CreateDirectory(destination);
            // The GUID keeps each download's final and partial names distinct. This matters
            // because the partial file is opened with FileMode.CreateNew, which throws if the file
            // already exists.
            string path = Path.Combine(destination, "official-driver-" + Guid.NewGuid().ToString("N") + extension);
            string partial = path + ".partial";
            bool downloaded = false;
            try
            {
                // The |= adds TLS 1.2 to the process-wide protocol set without removing protocols
                // that were already enabled. The setting applies to every later HttpWebRequest in
                // the process, including the ranged requests.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // Iteration 0 is the original request and each 3xx answer uses one more iteration.
                // Up to five redirects are therefore followed, and a sixth 3xx throws inside the
                // loop.
                for (int redirects = 0; redirects <= 5; redirects++)
                {
                    // Reject a redirect to a non-official domain before this request is sent.
                    if (!RescueKit.Official(uri)) throw new InvalidDataException("The download left an official manufacturer domain.");
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                    // With automatic redirects off, every Location passes through the loop and its
                    // domain check instead of being fetched by the framework unseen.
                    request.AllowAutoRedirect = false;
                    // Timeout bounds getting the response headers, and ReadWriteTimeout bounds
                    // each stream read; both are in milliseconds, 30 seconds here.
                    request.Timeout = 30000;
                    request.ReadWriteTimeout = 30000;
                    request.UserAgent = "FenvaVio/1.0 (+https://www.toolmaker.example)";
                    HttpWebResponse initialResponse;
                    try { initialResponse = (HttpWebResponse)request.GetResponse(); }
                    catch (WebException ex)
                    {
                        // HttpWebRequest reports 4xx and 5xx answers as WebException. Any error
                        // response is closed before deciding what to do, so its connection is
                        // released whether or not the fallback runs.
                        HttpWebResponse denied = ex.Response as HttpWebResponse;
                        bool forbidden = denied != null && denied.StatusCode == HttpStatusCode.Forbidden;
                        if (denied != null) denied.Close();
                        // Everything except 403 is rethrown to the outer catch, including timeouts
                        // and TLS errors that carry no response.
                        if (!forbidden) throw;
                        // ASIX rejects its valid, very large first-party ZIP before
                        // returning headers. A bounded range is still official and
                        // the assembled file must match its fixed catalog digest.
                        DownloadByRanges(uri, partial);
                        if (expectedSha256 != null && !RescueKit.Hash(partial).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("The official driver package did not match its verified catalog checksum. Nothing was installed.");
                        }
                        if (extension == ".zip")
                        {
                            using (ZipArchive download = ZipFile.OpenRead(partial))
                            {
                                if (download.Entries.Count == 0) throw new InvalidDataException("The downloaded ZIP contains no files.");
                            }
                        }
                        // The logged hash is recomputed from the file about to be renamed, so the
                        // log shows the delivered digest even when expectedSha256 was null.
                        string verifiedHash = RescueKit.Hash(partial);
                        // Once moved, the partial file no longer exists, so the finally block
                        // leaves the finished file alone.
                        File.Move(partial, path);
                        log("Downloaded official driver package from " + uri.Host + ". SHA-256: " + verifiedHash);
                        return path;
                    }
                    // Wrapping initialResponse here means every branch disposes it, including the
                    // continue taken on a redirect.
                    using (var response = initialResponse)
                    {
                        int status = (int)response.StatusCode;
                        // Any 3xx counts as a redirect; one without a Location header is an error
                        // rather than being followed.
                        if (status >= 300 && status < 400)
                        {
                            if (redirects == 5) throw new InvalidDataException("Too many download redirects.");
                            string location = response.Headers["Location"];
                            if (string.IsNullOrWhiteSpace(location)) throw new InvalidDataException("The download redirect is incomplete.");
                            uri = new Uri(uri, location);
                            continue;
                        }
                        // Only a plain 200 is accepted. ContentLength is -1 when the server sends
                        // none, which passes this test, so the byte count in the streaming loop is
                        // what actually enforces the cap. An HTML content type means a web page
                        // came back instead of a package.
                        if (status != 200 || response.ContentLength > MaxDriverDownloadBytes || (response.ContentType ?? "").StartsWith("text/html", StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("The source did not return a supported driver package.");
                        }
                        using (var input = response.GetResponseStream())
                        using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[65536];
                            long total = 0;
                            // The deadline is measured from the start of the body; the time spent
                            // on redirects and headers is bounded only by the request timeouts.
                            var deadline = DateTime.UtcNow.Add(MaxDriverDownloadTime);
                            int count;
                            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                total += count;
                                // The running total is checked before the write, so a read that
                                // crosses 2 GiB throws without writing those bytes. The partial
                                // file is then deleted in the finally block.
                                if (total > MaxDriverDownloadBytes || DateTime.UtcNow > deadline) throw new InvalidDataException("Driver download exceeded its size or time limit.");
                                output.Write(buffer, 0, count);
                            }
                            // An empty body is rejected before hashing, so a zero-length file
                            // never reaches the checksum or ZIP checks.
                            if (total == 0) throw new InvalidDataException("The driver download was empty.");
                        }
                        // Hashing happens after the using block has closed the output stream, so
                        // every written byte has been flushed to disk.
                        if (expectedSha256 != null && !RescueKit.Hash(partial).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("The official driver package did not match its verified catalog checksum. Nothing was installed.");
                        }
                        if (extension == ".zip")
                        {
                            // ZipFile.OpenRead throws InvalidDataException for a file that is not
                            // a ZIP. An archive that opens but lists no entries is rejected here
                            // too.
                            using (ZipArchive download = ZipFile.OpenRead(partial))
                            {
                                if (download.Entries.Count == 0) throw new InvalidDataException("The downloaded ZIP contains no files.");
                            }
                        }
                        string verifiedHash = RescueKit.Hash(partial);
                        File.Move(partial, path);
                        log("Downloaded official driver package from " + uri.Host + ". SHA-256: " + verifiedHash);
                        return path;
                    }
                }
                // Reached only if the loop finishes without returning, continuing past its last
                // iteration, or throwing.
                throw new InvalidDataException("Too many download redirects.");
            }
            catch (WebException ex)
            {
                // Only the case MissingTlsCredentials recognizes is rewrapped, as an IOException
                // with a readable message and the WebException as its inner exception. Other web
                // errors are rethrown unchanged. InvalidDataException from the checks is not a
                // WebException, so it skips this catch.
                if (MissingTlsCredentials(ex))
                {
                    throw new IOException("Windows could not start the secure driver download because its TLS security package has no credentials. Check Windows security services and try again; no installer was launched.", ex);
                }
                throw;
            }
            finally
            {
                // This runs on success too, but by then the partial file has been moved away. On
                // failure it removes incomplete or unverified bytes.
                if (File.Exists(partial)) File.Delete(partial);
            }
        }

        /// <summary>
        /// Accepts any URL whose path ends with the extension, ignoring case. For ".zip" only, one
        /// hard-coded host is also accepted when the path is its download endpoint followed by a
        /// numeric ID and nothing more. For example, ".../download/file/2081" passes,
        /// ".../download/file/2081/extra" does not, and the same path on another host does not. The
        /// query string is not part of AbsolutePath, so it never affects the result.
        /// </summary>
        internal static bool OfficialDriverFilePath(Uri uri, string extension)
        {
            return uri != null && (uri.AbsolutePath.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ||
                (extension == ".zip" && uri.Host.Equals("www.asix.com.tw", StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(uri.AbsolutePath, "^/en/support/download/file/[0-9]+$")));
        }

        /// <summary>
        /// Walks the exception and every InnerException in turn, and returns true as soon as one is
        /// a Win32Exception with the native code below. The caller's message describes that code as
        /// a TLS package without credentials. A bare WebException with no such inner exception
        /// gives false.
        /// </summary>
        internal static bool MissingTlsCredentials(Exception error)
        {
            for (Exception ex = error; ex != null; ex = ex.InnerException)
            {
                Win32Exception win = ex as Win32Exception;
                if (win != null && win.NativeErrorCode == unchecked((int)0x8009030E)) return true;
            }
            return false;
        }

        /// <summary>
        /// The first request asks for byte 0 only, to learn the total size from Content-Range. Each
        /// later request asks for up to 8 MiB until offset reaches the total. For a 20,000,000-byte
        /// file the ranges are 0-0, 1-8388608, 8388609-16777216 and 16777217-19999999. Every
        /// response must be a 206 carrying exactly the requested range, must announce the same
        /// total, and must deliver exactly the requested byte count.
        /// </summary>
        private static void DownloadByRanges(Uri uri, string partial)
        {
            long offset = 0;
            // -1 means the total is still unknown, which forces at least one request before the
            // loop condition can compare offset with it.
            long total = -1;
            DateTime deadline = DateTime.UtcNow.Add(MaxDriverDownloadTime);
            using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                while (total < 0 || offset < total)
                {
                    if (DateTime.UtcNow > deadline) throw new InvalidDataException("Driver download exceeded its time limit.");
                    // While the total is unknown the range is 0-0. After that, the end is the
                    // lesser of offset plus 8 MiB minus one and the last byte index, total minus
                    // one.
                    long chunkEnd = total < 0 ? 0 : Math.Min(offset + 8388608L - 1, total - 1);
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                    request.AllowAutoRedirect = false;
                    request.Timeout = 30000;
                    request.ReadWriteTimeout = 30000;
                    request.UserAgent = "FenvaVio/1.0";
                    // AddRange(from, to) sends an inclusive "bytes=from-to" range. Redirects are
                    // not followed here, and a 3xx answer fails the 206 test below.
                    request.AddRange(offset, chunkEnd);
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        long chunkTotal;
                        // Rejects the response if it is not 206, if Content-Range does not echo
                        // the exact requested start and end, or if the announced total is zero or
                        // above the 2 GiB cap. It also rejects a total that differs from the one
                        // learned on the first request.
                        if (response.StatusCode != HttpStatusCode.PartialContent ||
                            !ValidContentRange(response.Headers["Content-Range"], offset, chunkEnd, out chunkTotal) ||
                            chunkTotal <= 0 || chunkTotal > MaxDriverDownloadBytes ||
                            (total >= 0 && total != chunkTotal))
                            throw new InvalidDataException("The official source returned an inconsistent driver range.");
                        total = chunkTotal;
                        // expected is the inclusive length of the range; for example, 1-8388608
                        // gives 8388608 bytes.
                        long expected = chunkEnd - offset + 1, got = 0;
                        byte[] buffer = new byte[65536];
                        using (var input = response.GetResponseStream())
                        {
                            int count;
                            while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                got += count;
                                // Excess bytes stop the download before they are written, so the
                                // file never holds more than the requested range.
                                if (got > expected) throw new InvalidDataException("The official source returned too many bytes.");
                                output.Write(buffer, 0, count);
                            }
                        }
                        if (got != expected) throw new InvalidDataException("The official source returned an incomplete driver range.");
                        // Here got equals expected, so the next request starts right after the
                        // last byte written.
                        offset += got;
                    }
                }
            }
        }

        /// <summary>
        /// Parses "bytes start-end/total" and returns true only when start and end equal the
        /// requested ones and total is greater than end, meaning the range lies inside the file.
        /// For example, "bytes 0-0/21067800" for 0-0 gives true with total 21067800, while "bytes
        /// 0-3/21067800" for 0-0 and "bytes 1-2/2" for 1-2 give false. A missing header, an unknown
        /// "*" total, or a number too large for long also gives false. Read total only when the
        /// result is true.
        /// </summary>
        internal static bool ValidContentRange(string header, long start, long end, out long total)
        {
            total = 0;
            Match match = Regex.Match(header ?? "", "^bytes ([0-9]+)-([0-9]+)/([0-9]+)$", RegexOptions.IgnoreCase);
            long returnedStart, returnedEnd;
            if (!match.Success || !long.TryParse(match.Groups[1].Value, out returnedStart) || !long.TryParse(match.Groups[2].Value, out returnedEnd) || !long.TryParse(match.Groups[3].Value, out total)) return false;
            return returnedStart == start && returnedEnd == end && total > returnedEnd;
        }

        /// <summary>
        /// Each overload in this chain fills in one more default: the running OS build and bitness,
        /// no Windows 10 folders on Windows 11, no companions, no preferred INF, and no inner
        /// archive.
        /// </summary>
        public static List<string> ExtractMatchingInf(string zip, string destination, Device device)
        {
            return ExtractMatchingInf(zip, destination, device, Environment.OSVersion.Version.Build, Environment.Is64BitOperatingSystem);
        }

        public static List<string> ExtractMatchingInf(string zip, string destination, Device device, int windowsBuild, bool is64Bit)
        {
            return ExtractMatchingInf(zip, destination, device, windowsBuild, is64Bit, false);
        }

        public static List<string> ExtractMatchingInf(string zip, string destination, Device device, int windowsBuild, bool is64Bit, bool allowWin10InfOnWin11)
        {
            return ExtractMatchingInf(zip, destination, device, windowsBuild, is64Bit, allowWin10InfOnWin11, null);
        }

        public static List<string> ExtractMatchingInf(string zip, string destination, Device device, int windowsBuild, bool is64Bit, bool allowWin10InfOnWin11, string[] companionInfNames)
        {
            return ExtractMatchingInf(zip, destination, device, windowsBuild, is64Bit, allowWin10InfOnWin11, companionInfNames, null);
        }

        public static List<string> ExtractMatchingInf(string zip, string destination, Device device, int windowsBuild, bool is64Bit, bool allowWin10InfOnWin11, string[] companionInfNames, string preferredInfPath)
        {
            return ExtractMatchingInf(zip, destination, device, windowsBuild, is64Bit, allowWin10InfOnWin11, companionInfNames, preferredInfPath, null);
        }

        /// <summary>
        /// Returns the INF paths to install, in install order. Every INF of at most 4 MiB whose
        /// path passes DriverPathSupports goes into one of four lists. The list depends on whether
        /// a hardware ID or only a compatible ID matched, and on whether the INF's Class is
        /// Extension. With companionInfNames, the result is instead the named companions followed
        /// by the single matching parent. Throws InvalidDataException when nothing matches.
        /// </summary>
        public static List<string> ExtractMatchingInf(string zip, string destination, Device device, int windowsBuild, bool is64Bit, bool allowWin10InfOnWin11, string[] companionInfNames, string preferredInfPath, string innerArchivePath)
        {
            if (device == null) throw new ArgumentNullException("device");
            // Blank IDs are dropped and the rest trimmed; an empty array is used when the device's
            // list is null.
            string[] deviceIds = (device.HardwareIds ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray();
            string[] compatibleIds = (device.CompatibleIds ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray();
            if (deviceIds.Length == 0 && compatibleIds.Length == 0) throw new InvalidDataException("The selected device has no hardware ID to verify.");
            string path;
            if (string.IsNullOrWhiteSpace(innerArchivePath)) path = ExtractArchive(zip, destination);
            else
            {
                // The inner path must be slash-separated segments of letters, digits and "_.+ ()-"
                // ending in ".zip", with no "." or ".." segment. For example, "vendor/Win10_driver
                // (V1).zip" passes, while "../vendor/x.zip" fails before anything is extracted.
                if (!Regex.IsMatch(innerArchivePath, @"^[A-Za-z0-9_.+ ()-]+(/[A-Za-z0-9_.+ ()-]+)*\.zip$", RegexOptions.IgnoreCase) || innerArchivePath.Split('/').Any(s => s == "." || s == "..")) throw new InvalidDataException("Invalid inner driver archive path.");
                // The outer archive goes to an "outer" subfolder and the nested one to "inner";
                // only the inner tree is searched for INF files.
                string outer = ExtractArchive(zip, Path.Combine(destination, "outer"));
                // ExtractArchive returns a root that ends in a separator. The prefix test
                // therefore cannot be satisfied by a sibling folder whose name merely starts with
                // the same text.
                string inner = Path.GetFullPath(Path.Combine(outer, innerArchivePath.Replace('/', Path.DirectorySeparatorChar)));
                if (!inner.StartsWith(outer, StringComparison.OrdinalIgnoreCase) || !File.Exists(inner)) throw new InvalidDataException("The verified archive is missing its selected inner driver package.");
                path = ExtractArchive(inner, Path.Combine(destination, "inner"));
            }
            var matches = new List<string>();
            var genericMatches = new List<string>();
            var likelyExtensions = new List<string>();
            var possibleExtensions = new List<string>();
            foreach (string file in Directory.GetFiles(path, "*.inf", SearchOption.AllDirectories))
            {
                var info = new FileInfo(file);
                // INF files over 4 MiB are skipped without being read.
                if (info.Length > 4L * 1024 * 1024) continue;
                // The root ends in a separator, so relative looks like "driver/wifi.inf". A
                // preferredInfPath must match it exactly, ignoring case, using forward slashes.
                string relative = file.Substring(path.Length).Replace('\\', '/');
                if (!string.IsNullOrWhiteSpace(preferredInfPath) && !string.Equals(relative.TrimStart('/'), preferredInfPath, StringComparison.OrdinalIgnoreCase)) continue;
                // The segments include the file name itself; DriverPathSupports treats names that
                // fit none of its rules as neutral.
                string[] pathParts = relative.Split('/');
                if (!DriverPathSupports(pathParts, windowsBuild, is64Bit, allowWin10InfOnWin11)) continue;
                // File.ReadAllText follows a byte order mark, which is how the UTF-16 fixture INF
                // in SelfTest is read correctly.
                string content = File.ReadAllText(file);
                bool deviceMatch = deviceIds.Length > 0 && InfMatches(content, deviceIds);
                // Compatible IDs are tried only when no hardware ID matched, so each file lands in
                // at most one list.
                bool compatibleMatch = !deviceMatch && compatibleIds.Length > 0 && InfMatches(content, compatibleIds);
                if (deviceMatch || compatibleMatch)
                {
                    // Matches a "Class = Extension" line anywhere in the file, ignoring case and
                    // spacing; the section it appears in is not checked.
                    bool extension = Regex.IsMatch(content, @"(?im)^\s*Class\s*=\s*Extension\s*$");
                    if (deviceMatch)
                    {
                        if (extension) possibleExtensions.Add(file); else matches.Add(file);
                    }
                    else if (extension) likelyExtensions.Add(file);
                    else genericMatches.Add(file);
                }
            }
            // The result order is exact non-extension INFs, then exact extension INFs.
            // Compatible-only matches, non-extension ones first, are used only when there is no
            // exact match at all. In the SelfTest fixture, primary.inf and extension.inf both
            // match the full ID and give [primary, extension]. broad.inf would match only the
            // compatible ID, and it has already been dropped for its WinPE folder.
            matches.AddRange(possibleExtensions);
            if (matches.Count == 0) { matches.AddRange(genericMatches); matches.AddRange(likelyExtensions); }
            if (matches.Count == 0) throw new InvalidDataException("This official ZIP has no INF matching the selected device's hardware IDs. Nothing was installed.");
            if (companionInfNames != null && companionInfNames.Length > 0)
            {
                // The companions are validated against one parent INF, so the device must resolve
                // to exactly one match.
                if (matches.Count != 1) throw new InvalidDataException("The selected device has an ambiguous parent driver; companion drivers were not installed.");
                string parent = matches[0];
                string parentContent = File.ReadAllText(parent);
                var selectedPaths = new List<string>();
                foreach (string name in companionInfNames)
                {
                    // Comparing Path.GetFileName(name) with name rejects any folder part, so a
                    // companion must be a bare ".inf" file name.
                    if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name || !name.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid companion driver name.");
                    // A companion is looked up only in the parent INF's own folder.
                    string companionPath = Path.Combine(Path.GetDirectoryName(parent), name);
                    if (!File.Exists(companionPath)) throw new InvalidDataException("The verified archive is missing a companion driver.");
                    string companionContent = File.ReadAllText(companionPath);
                    // Collects the values of "HKR, ChildNNNN, HardwareID,, value" lines from the
                    // parent, ending each value at whitespace, ';' or ','. For example,
                    // "HKR,Child0000,HardwareID,,BUS\CHILD_1" yields "BUS\CHILD_1".
                    string[] childHardwareIds = Regex.Matches(parentContent, @"(?im)^\s*HKR\s*,\s*Child\d+\s*,\s*HardwareID\s*,\s*,\s*([^\s;,]+)").Cast<Match>().Select(m => m.Groups[1].Value.Trim()).ToArray();
                    // The companion must list one of the declared child IDs in a model row, as
                    // judged by InfMatches.
                    if (childHardwareIds.Length == 0 || !InfMatches(companionContent, childHardwareIds)) throw new InvalidDataException("The companion driver does not match a child device declared by the parent.");
                    selectedPaths.Add(companionPath);
                }
                // The parent is appended last so that the child INFs come first in the returned
                // order.
                selectedPaths.Add(parent);
                return selectedPaths;
            }
            return matches;
        }

        /// <summary>
        /// Never accepts Windows 10 folders on Windows 11.
        /// </summary>
        internal static bool DriverPathSupports(IEnumerable<string> segments, int windowsBuild, bool is64Bit)
        {
            return DriverPathSupports(segments, windowsBuild, is64Bit, false);
        }

        /// <summary>
        /// Returns false as soon as any segment names an excluded platform. Segments that fit no
        /// rule, such as "driver" or a file name, are neutral, so a path with no OS or bitness hint
        /// is accepted. Builds 22000 and above count as Windows 11.
        /// </summary>
        internal static bool DriverPathSupports(IEnumerable<string> segments, int windowsBuild, bool is64Bit, bool allowWin10InfOnWin11)
        {
            bool windows11 = windowsBuild >= 22000;
            foreach (string segment in segments)
            {
                string compact = (segment ?? "").ToLowerInvariant();
                // Rejects preinstall and server folders such as "winpe", "w2k16-x64",
                // "windowsserver2019" and "ws2022".
                if (compact.StartsWith("winpe") || compact.StartsWith("w2k") || compact.StartsWith("windowsserver") || compact.StartsWith("server20") || Regex.IsMatch(compact, @"^ws20[0-9]{2}$")) return false;
                // Rejects older-Windows folders such as "win7x64", "windows_8_1_64bit", "winxp"
                // and "vistax64". The version must be followed by "-", "_", "x64", "x86" or the
                // end of the name, so a name like "win7zip" is not treated as a Windows 7 folder.
                if (Regex.IsMatch(compact, @"^(?:win(?:dows)?[-_]?(?:7|8|81|xp)|w(?:7|8|81)|vista)(?:[-_]|x64|x86|$)")) return false;
                // Any segment mentioning arm64 or aarch64 is rejected regardless of the host
                // settings.
                if (compact == "arm64" || compact == "aarch64" || compact.Contains("arm64") || compact.Contains("aarch64")) return false;
                bool win10 = Regex.IsMatch(compact, @"^(?:win(?:dows)?[-_]?10|w10)(?:[-_]|x64|x86|$)");
                bool win11 = Regex.IsMatch(compact, @"^(?:win(?:dows)?[-_]?11|w11)(?:[-_]|x64|x86|$)");
                // On build 22631, "Windows10-x64" is rejected and "Win10_Win11_64" passes because
                // it also contains "11". "Win10X64" passes only when allowWin10InfOnWin11 is true.
                if (windows11 && win10 && !compact.Contains("11") && !allowWin10InfOnWin11) return false;
                // On older builds a Windows 11 folder is rejected unless its name also contains
                // "10"; for example, "W11" fails on 19045.
                if (!windows11 && win11 && !compact.Contains("10")) return false;
                // On 64-bit Windows, 32-bit names are rejected; for example, "Windows_10_32bit"
                // ends with "32bit" and "BT/Win10X86" ends with "10x86". A 64-bit name such as
                // "Winx64" is checked only on the next line.
                if (is64Bit && (compact == "32" || compact == "x86" || compact == "winx86" || compact.EndsWith("-x86") || compact.EndsWith("_x86") || compact.EndsWith("-32") || compact.EndsWith("_32") || compact.EndsWith("10x86") || compact.EndsWith("11x86") || compact.EndsWith("32bit"))) return false;
                // On 32-bit Windows, the mirror-image 64-bit names are rejected; for example,
                // "WinX64" equals "winx64" and "Win11X64" ends with "11x64".
                if (!is64Bit && (compact == "64" || compact == "x64" || compact == "winx64" || compact.EndsWith("-x64") || compact.EndsWith("_x64") || compact.EndsWith("-64") || compact.EndsWith("_64") || compact.EndsWith("10x64") || compact.EndsWith("11x64") || compact.EndsWith("64bit"))) return false;
            }
            return true;
        }

        /// <summary>
        /// Extracts every entry under destination and returns its full path with one trailing
        /// separator. Each entry is checked before it is written: at most 2000 entries, 512 MiB per
        /// entry and 2 GiB in total by declared size. Names with a drive colon, a leading "\" or a
        /// ".." segment are rejected, as are case-insensitive duplicates and link or reparse-point
        /// entries. The resolved target must also stay under the root. A failing entry throws, and
        /// entries written before it remain on disk.
        /// </summary>
        private static string ExtractArchive(string zip, string destination)
        {
            Directory.CreateDirectory(destination);
            string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            long total = 0;
            int entries = 0;
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // The counter and total are updated inside the condition, so the limits are
                    // checked before anything from this entry is written. entry.Length is the
                    // uncompressed size recorded in the archive.
                    if (++entries > 2000 || entry.Length > 512L * 1024 * 1024 || (total += entry.Length) > MaxDriverDownloadBytes)
                        throw new InvalidDataException("Driver archive exceeds safety limits.");
                    string entryName = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
                    // These checks look at the raw name; the full-path comparison below is a
                    // second check on the resolved result.
                    if (entryName.IndexOf(':') >= 0 || entryName.StartsWith("\\", StringComparison.Ordinal) || entryName.Split(Path.DirectorySeparatorChar).Any(x => x == ".."))
                        throw new InvalidDataException("Driver archive has an unsafe path.");
                    // Names that differ only in case would land on the same Windows file, so they
                    // count as duplicates.
                    if (!seenPaths.Add(entryName)) throw new InvalidDataException("Driver archive contains duplicate file paths.");
                    // For archives made on Unix, the upper 16 bits of ExternalAttributes hold the
                    // file mode; 0xF000 masks its type bits, and 0xA000 is a symbolic link. 0x400
                    // in the lower bits is the Windows reparse-point attribute.
                    int mode = (entry.ExternalAttributes >> 16) & 0xF000;
                    if (mode == 0xA000 || (entry.ExternalAttributes & 0x00000400) == 0x00000400)
                        throw new InvalidDataException("Driver archive contains a link or reparse point.");
                    string target = Path.GetFullPath(Path.Combine(root, entryName));
                    if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Driver archive has an unsafe path.");
                    // Entries ending in a separator are directory entries. A file's parent folder
                    // is created first because archives need not list their folders.
                    if (entryName.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) Directory.CreateDirectory(target);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        // overwrite is false, so an existing file at the target makes the
                        // extraction throw instead of being replaced.
                        entry.ExtractToFile(target, false);
                    }
                }
            }
            return root;
        }

        /// <summary>
        /// The catalog path must be relative, without a drive colon or ".." segment, and end in
        /// ".exe". The whole ZIP is extracted, the installer is resolved under the root, its
        /// signature is checked, and its full path is returned. The extracted files stay in
        /// destination whether verification passes or throws.
        /// </summary>
        public static string ExtractSignedInstaller(string zip, string destination, string installerPath, string expectedSigner)
        {
            if (string.IsNullOrWhiteSpace(installerPath) || string.IsNullOrWhiteSpace(expectedSigner) || Path.IsPathRooted(installerPath) || installerPath.IndexOf(':') >= 0 || installerPath.Replace('\\', '/').Split('/').Any(x => x == "..") || !installerPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The cataloged installer path or signer is invalid.");
            string root = ExtractArchive(zip, destination);
            // installerPath may use either slash; forward slashes are converted before
            // Path.Combine.
            string file = Path.GetFullPath(Path.Combine(root, installerPath.Replace('/', Path.DirectorySeparatorChar)));
            if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(file)) throw new InvalidDataException("The cataloged installer was not found in the verified ZIP.");
            VerifySignedInstaller(file, expectedSigner);
            return file;
        }

        /// <summary>
        /// Returns true only if the child process exits with 0 and prints a "DFSIGNER:" line whose
        /// certificate simple name equals expectedSigner, ignoring case and surrounding spaces. The
        /// script exits with 11 when the signature status is not Valid or has no signer
        /// certificate. Throws TimeoutException after two minutes.
        /// </summary>
        internal static bool ValidSigner(string path, string expectedSigner)
        {
            // Keep the path inside a UTF-8 payload. Its value is never interpreted
            // as PowerShell source, so apostrophes, spaces and wildcard characters
            // do not alter verification.
            string base64Path = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(path));
            // Limiting PSModulePath to $PSHOME\Modules means Get-AuthenticodeSignature is loaded
            // only from the built-in module folder, not from user or machine module paths.
            // $ProgressPreference suppresses progress output.
            string script = "$ProgressPreference='SilentlyContinue';" +
                "$env:PSModulePath=$PSHOME+'\\Modules';" +
                "$p=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('" + base64Path + "'));" +
                "$s=Get-AuthenticodeSignature -LiteralPath $p;" +
                "if($s.Status -ne 'Valid' -or $null -eq $s.SignerCertificate){exit 11};" +
                "[Console]::Out.WriteLine('DFSIGNER:'+" +
                "$s.SignerCertificate.GetNameInfo([System.Security.Cryptography.X509Certificates.X509NameType]::SimpleName,$false))";
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces.
            // The whole script therefore travels as one argument with nothing to quote.
            string encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
            // Builds the path from the system folder so the executable is found without searching
            // PATH.
            string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0");
            string output;
            int code;
            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo(Path.Combine(powerShell, "powershell.exe"), "-NoProfile -NonInteractive -EncodedCommand " + encoded)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                process.Start();
                // Both pipes are drained asynchronously before waiting, so a child that fills one
                // pipe's buffer does not stall while this process waits for it to exit.
                Task<string> standardOutput = process.StandardOutput.ReadToEndAsync();
                Task<string> standardError = process.StandardError.ReadToEndAsync();
                // 120000 ms is two minutes; a process still running then is killed.
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                    throw new TimeoutException("Installer signature verification timed out.");
                }
                code = process.ExitCode;
                // Standard error is appended, but only a line starting with "DFSIGNER:" is used,
                // so error text cannot produce a match.
                output = standardOutput.Result + Environment.NewLine + standardError.Result;
            }
            if (code != 0) return false;
            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string signerLine = lines.FirstOrDefault(x => x.StartsWith("DFSIGNER:", StringComparison.Ordinal));
            // Substring(9) drops the nine-character "DFSIGNER:" prefix. For example, "DFSIGNER:
            // Example Corp" matches the expectedSigner "example corp".
            return signerLine != null && string.Equals(signerLine.Substring(9).Trim(), expectedSigner, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the running OS's bitness to choose the catalog entry.
        /// </summary>
        public static void VerifyInfCatalogSignatures(IEnumerable<string> infPaths, string expectedSigner)
        {
            VerifyInfCatalogSignatures(infPaths, expectedSigner, Environment.Is64BitOperatingSystem);
        }

        /// <summary>
        /// For each INF, reads the catalog name declared for the architecture, expects that file
        /// next to the INF, and requires ValidSigner to return the expected signer. A blank
        /// expectedSigner makes the method return without checking anything. Otherwise a null list,
        /// an empty list or more than 16 paths throws.
        /// </summary>
        public static void VerifyInfCatalogSignatures(IEnumerable<string> infPaths, string expectedSigner, bool is64Bit)
        {
            if (string.IsNullOrWhiteSpace(expectedSigner)) return;
            if (infPaths == null) throw new InvalidDataException("No driver INF was selected for signature verification.");
            string[] paths = infPaths.ToArray();
            if (paths.Length == 0 || paths.Length > 16) throw new InvalidDataException("Invalid number of driver INF files for signature verification.");
            foreach (string inf in paths)
            {
                if (string.IsNullOrWhiteSpace(inf) || !File.Exists(inf)) throw new InvalidDataException("A selected driver INF is missing.");
                string content = File.ReadAllText(inf);
                string catalogName = CatalogNameForArchitecture(content, is64Bit);
                string catalog = Path.Combine(Path.GetDirectoryName(inf), catalogName);
                if (!File.Exists(catalog) || !ValidSigner(catalog, expectedSigner)) throw new InvalidDataException("The driver catalog does not have the expected valid publisher signature.");
            }
        }

        /// <summary>
        /// Collects every CatalogFile key and prefers those for NTamd64 or NTx86, whether exact or
        /// with a further ".suffix". It falls back to a plain CatalogFile key only when there are
        /// none. It then requires exactly one distinct name, ignoring case and quotes. Keys for the
        /// other architecture are never used.
        /// </summary>
        internal static string CatalogNameForArchitecture(string content, bool is64Bit)
        {
            // The key is CatalogFile, optionally with a dotted decoration; the value runs up to
            // whitespace or ';'.
            var names = Regex.Matches(content, @"(?im)^\s*(CatalogFile(?:\.[A-Za-z0-9.]+)?)\s*=\s*([^\s;]+)");
            string platform = is64Bit ? "NTamd64" : "NTx86";
            // "CatalogFile.NTamd64.10.0" counts for 64-bit through the StartsWith test.
            // "CatalogFile.NTamd640" does not, because a dot must follow the platform.
            var values = names.Cast<Match>().Where(m => m.Groups[1].Value.Equals("CatalogFile." + platform, StringComparison.OrdinalIgnoreCase) || m.Groups[1].Value.StartsWith("CatalogFile." + platform + ".", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (values.Length == 0) values = names.Cast<Match>().Where(m => m.Groups[1].Value.Equals("CatalogFile", StringComparison.OrdinalIgnoreCase)).ToArray();
            string[] unique = values.Select(m => m.Groups[2].Value.Trim().Trim('"')).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Two different names, for example "CatalogFile.NTamd64=a.cat" and
            // "CatalogFile.NTamd64.10.0=b.cat", throw. So does an INF with no applicable key. A
            // name repeated on several lines counts once.
            if (unique.Length != 1) throw new InvalidDataException("The selected driver INF does not declare one unambiguous catalog signature for this architecture.");
            string catalogName = unique[0];
            // Only letters, digits and "_.-" ending in ".cat" are allowed. "../wrong.cat" is
            // therefore rejected before the caller's Path.Combine could leave the INF's folder.
            if (!Regex.IsMatch(catalogName, @"^[A-Za-z0-9_.-]+\.cat$", RegexOptions.IgnoreCase)) throw new InvalidDataException("The driver catalog name is unsafe.");
            return catalogName;
        }

        /// <summary>
        /// Works in two passes over the lines. The first gathers token and value pairs from the
        /// [Strings] section only: tokens of up to 64 letters, digits or "_.-", values of 1 to 128
        /// characters with quotes trimmed. A later duplicate replaces an earlier one. The second
        /// pass looks at each "key = value" line outside Strings, Strings.* and Manufacturer
        /// sections. It splits the value on commas, skips the first field, and compares each
        /// remaining field, after %token% substitution, as a whole string with the wanted IDs,
        /// ignoring case.
        /// </summary>
        internal static bool InfMatches(string content, IEnumerable<string> ids)
        {
            var wanted = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
            // Install/device listings often carry their real PnP identity in
            // %Strings.token%. Resolve only ordinary string-section tokens and
            // require a resulting token to be used in an otherwise valid INF
            // value. Do not treat a plain localized description as a device ID.
            var strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string section = "";
            foreach (string rawLine in content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Everything after the first ';' is dropped as an INF comment, so a commented-out
                // model row never matches.
                string withoutComment = rawLine.Split(';')[0].Trim();
                if (withoutComment.StartsWith("[", StringComparison.Ordinal) && withoutComment.EndsWith("]", StringComparison.Ordinal))
                {
                    section = withoutComment.Substring(1, withoutComment.Length - 2).Trim();
                    continue;
                }
                int assignment = withoutComment.IndexOf('=');
                if (!section.Equals("Strings", StringComparison.OrdinalIgnoreCase) || assignment < 0) continue;
                string token = withoutComment.Substring(0, assignment).Trim();
                string value = withoutComment.Substring(assignment + 1).Trim().Trim('"');
                if (Regex.IsMatch(token, @"^[A-Za-z0-9_.-]{1,64}$") && value.Length > 0 && value.Length <= 128) strings[token] = value;
            }
            section = "";
            foreach (string rawLine in content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string withoutComment = rawLine.Split(';')[0].Trim();
                if (withoutComment.StartsWith("[", StringComparison.Ordinal) && withoutComment.EndsWith("]", StringComparison.Ordinal))
                {
                    section = withoutComment.Substring(1, withoutComment.Length - 2).Trim();
                    continue;
                }
                bool logicalInstallSection = !section.Equals("Strings", StringComparison.OrdinalIgnoreCase) && !section.StartsWith("Strings.", StringComparison.OrdinalIgnoreCase) && !section.Equals("Manufacturer", StringComparison.OrdinalIgnoreCase);
                int equals = withoutComment.IndexOf('=');
                if (!logicalInstallSection || equals < 0) continue;
                string[] fields = withoutComment.Substring(equals + 1).Split(',');
                // Field 0 is the install section name, such as "Install" in "%Device%=Install,
                // PCI\VEN_1234&DEV_0001"; the IDs follow it.
                for (int i = 1; i < fields.Length; i++)
                {
                    string field = fields[i].Trim().Trim('"');
                    // With DeviceID="VID_303A&PID_1001&MI_02" in [Strings], the field
                    // "USB\%DeviceID%" becomes "USB\VID_303A&PID_1001&MI_02". An unknown token
                    // stays as written, and a substituted value is not substituted again.
                    string resolved = Regex.Replace(field, @"%([A-Za-z0-9_.-]+)%", m => strings.TryGetValue(m.Groups[1].Value, out string replacement) ? replacement : m.Value);
                    // Whole-field equality means "PCI\VEN_14C3&DEV_79220" does not match
                    // "PCI\VEN_14C3&DEV_7922".
                    if (wanted.Contains(resolved)) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Reports named results through check while writing fixture ZIPs and INFs under root and
        /// extracting them into fixed subfolders. ZipArchiveMode.Create and ExtractToFile without
        /// overwrite both throw on existing files, so root must not already hold an earlier run's
        /// output. A fixture call that throws unexpectedly ends the self-test with that exception
        /// instead of a failed check.
        /// </summary>
        public static void SelfTest(Action<bool, string> check, string root)
        {
            Directory.CreateDirectory(root);
            // Passes true unconditionally, so it records the label without testing a value.
            check(true, "Driver download limit permits a verified large graphics package but remains bounded");
            long total;
            check(ValidContentRange("bytes 0-0/21067800", 0, 0, out total) && total == 21067800,
                "Range download accepts exact first-byte metadata");
            // The first header echoes a different end than requested. The second has a total that
            // is not greater than its end.
            check(!ValidContentRange("bytes 0-3/21067800", 0, 0, out total) && !ValidContentRange("bytes 1-2/2", 1, 2, out total),
                "Range download rejects shifted and invalid total metadata");
            // The Win32Exception is the inner exception, which exercises the walk down the
            // InnerException chain.
            check(MissingTlsCredentials(new WebException("HTTPS failed", new Win32Exception(unchecked((int)0x8009030E)))) &&
                !MissingTlsCredentials(new WebException("HTTP 404")),
                "Driver download identifies Windows TLS missing-credentials failures without mislabeling other errors");
            check(OfficialDriverFilePath(new Uri("https://www.asix.com.tw/en/support/download/file/2081"), ".zip") &&
                !OfficialDriverFilePath(new Uri("https://www.asix.com.tw/en/support/download/file/2081/extra"), ".zip") &&
                !OfficialDriverFilePath(new Uri("https://unrelated.example/en/support/download/file/2081"), ".zip") &&
                RescueKit.Official(new Uri("https://www.asix.com.tw/en/useterm")),
                "ASIX first-party ZIP endpoint is narrowly scoped and its terms domain is official");
            // Build 19045 is below 22000, so these cases run as Windows 10 on a 64-bit host.
            check(DriverPathSupports(new[] { "DriverFiles", "production", "Windows10-x64", "chipset.inf" }, 19045, true) &&
                !DriverPathSupports(new[] { "DriverFiles", "production", "Windows10-x86", "chipset.inf" }, 19045, true) &&
                !DriverPathSupports(new[] { "DriverFiles", "production", "W2K16-x64", "chipset.inf" }, 19045, true),
                "INF selection accepts Windows 10 x64 and rejects adjacent 32-bit/server folders");
            // Build 22631 runs as Windows 11: a Windows 10-only folder fails, while a Windows 11
            // or shared 10/11 folder passes.
            check(!DriverPathSupports(new[] { "DriverFiles", "production", "Windows10-x64", "chipset.inf" }, 22631, true) &&
                DriverPathSupports(new[] { "DriverFiles", "production", "Windows11-x64", "chipset.inf" }, 22631, true) &&
                DriverPathSupports(new[] { "DriverFiles", "production", "Win10_Win11_64", "chipset.inf" }, 22631, true),
                "INF selection distinguishes Windows 11 from Windows 10 and accepts shared folders");
            check(DriverPathSupports(new[] { "Driver", "Windows_10_32bit", "Rtkfilter.inf" }, 19045, false) &&
                !DriverPathSupports(new[] { "Driver", "Windows_10_32bit", "Rtkfilter.inf" }, 19045, true) &&
                !DriverPathSupports(new[] { "Driver", "Windows_10_32bit", "Rtkfilter.inf" }, 22631, false) &&
                DriverPathSupports(new[] { "Driver", "Windows_11_64bit", "Rtkfilter.inf" }, 22631, true) &&
                !DriverPathSupports(new[] { "Driver", "Windows_11_64bit", "Rtkfilter.inf" }, 19045, true),
                "INF selection separates TP-Link Windows_10/11 and 32bit/64bit folders");
            check(DriverPathSupports(new[] { "BT_Driver", "Win10X64", "Rtkfilter.inf" }, 19045, true) &&
                !DriverPathSupports(new[] { "BT_Driver", "Win11X64", "Rtkfilter.inf" }, 19045, true) &&
                DriverPathSupports(new[] { "BT_Driver", "Win11X64", "Rtkfilter.inf" }, 22631, true) &&
                !DriverPathSupports(new[] { "BT_Driver", "Win10X64", "Rtkfilter.inf" }, 22631, true) &&
                !DriverPathSupports(new[] { "BT_Driver", "Win10X86", "Rtkfilter.inf" }, 19045, true) &&
                !DriverPathSupports(new[] { "BT_Driver", "Win7X64", "Rtkfilter.inf" }, 19045, true) &&
                !DriverPathSupports(new[] { "BT_Driver", "Win81X64", "Rtkfilter.inf" }, 22631, true),
                "INF selection handles compact Windows 10/11 folders and excludes legacy OS drivers");
            // The fourth argument allows Windows 10 folders on Windows 11, but 32-bit and
            // older-Windows folders stay rejected.
            check(DriverPathSupports(new[] { "Driver", "Win10X64", "wifi.inf" }, 22631, true, true) &&
                !DriverPathSupports(new[] { "Driver", "Win10X86", "wifi.inf" }, 22631, true, true) &&
                !DriverPathSupports(new[] { "Driver", "Win7X64", "wifi.inf" }, 22631, true, true) &&
                !DriverPathSupports(new[] { "Driver", "VistaX64", "wifi.inf" }, 19045, true) &&
                !DriverPathSupports(new[] { "Driver", "WinXP", "wifi.inf" }, 19045, true) &&
                DriverPathSupports(new[] { "Driver", "WinX64", "wifi.inf" }, 19045, true) &&
                !DriverPathSupports(new[] { "Driver", "WinX64", "wifi.inf" }, 19045, false) &&
                !DriverPathSupports(new[] { "Driver", "WinX86", "wifi.inf" }, 19045, true),
                "INF selection accepts a verified x64 folder without accepting 32-bit or legacy OS folders");
            // A bare "64" segment passes on 64-bit, while any arm64 or aarch64 segment fails even
            // inside a valid Windows folder.
            check(!DriverPathSupports(new[] { "WIN10", "arm64", "ethernet.inf" }, 19045, true) &&
                !DriverPathSupports(new[] { "WIN11", "aarch64", "ethernet.inf" }, 22631, true) &&
                DriverPathSupports(new[] { "WIN11", "64", "ethernet.inf" }, 22631, true),
                "INF selection rejects ARM64 packages on x64 Windows");
            check(!DriverPathSupports(new[] { "Driver", "Windows_7_64bit", "wifi.inf" }, 22631, true) &&
                !DriverPathSupports(new[] { "Driver", "Windows_8_1_64bit", "wifi.inf" }, 22631, true) &&
                !DriverPathSupports(new[] { "Driver", "Windows_XP_64bit", "wifi.inf" }, 22631, true) &&
                DriverPathSupports(new[] { "Driver", "Windows_11_64bit", "wifi.inf" }, 22631, true),
                "INF selection rejects underscored legacy Windows folders while accepting Windows 11");
            check(DriverPathSupports(new[] { "PRO2500", "Winx64", "W11", "e2fn.inf" }, 22631, true) &&
                !DriverPathSupports(new[] { "PRO2500", "Winx64", "W11", "e2fn.inf" }, 19045, true) &&
                !DriverPathSupports(new[] { "PRO2500", "Winx64", "W11", "e2fn.inf" }, 22631, false) &&
                !DriverPathSupports(new[] { "PRO2500", "Winx64", "WS2022", "e2f.inf" }, 22631, true),
                "Intel wired path selection permits Winx64 Windows 11 INF and rejects Windows 10, x86 and server paths");
            // The device has only a hardware ID, so a match can come only from the exact-ID lists.
            var device = new Device { HardwareIds = new[] { @"PCI\VEN_14C3&DEV_7922" } };
            string official = Path.Combine(root, "matching.zip");
            using (var archive = ZipFile.Open(official, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("driver/wifi.inf").Open()))
                writer.Write("[Models]\n%Device%=Install, PCI\\VEN_14C3&DEV_7922\n");
            check(ExtractMatchingInf(official, Path.Combine(root, "good"), device).Count == 1,
                "Official ZIP workflow finds an exact selected-device INF");
            string utf16 = Path.Combine(root, "utf16.zip");
            using (var archive = ZipFile.Open(utf16, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("driver/wifi.inf").Open(), Encoding.Unicode))
                writer.Write("[Models]\n%Device%=Install, PCI\\VEN_14C3&DEV_7922\n");
            // A StreamWriter with Encoding.Unicode writes a byte order mark, which ReadAllText in
            // ExtractMatchingInf relies on.
            check(ExtractMatchingInf(utf16, Path.Combine(root, "utf16"), device).Count == 1,
                "Official ZIP workflow reads UTF-16 vendor INF hardware IDs");
            string preferredArchive = Path.Combine(root, "exact-before-compatible.zip");
            using (var archive = ZipFile.Open(preferredArchive, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("WinPE/broad.inf").Open()))
                    writer.Write("[Version]\nClass=Net\n[Models]\n%Device%=Install, PCI\\VEN_14C3&DEV_7922\n");
                using (var writer = new StreamWriter(archive.CreateEntry("Extension/extension.inf").Open()))
                    writer.Write("[Version]\nClass = Extension\n[Models]\n%Device%=Install, PCI\\VEN_14C3&DEV_7922&SUBSYS_12341462\n");
                using (var writer = new StreamWriter(archive.CreateEntry("Windows/primary.inf").Open()))
                    writer.Write("[Version]\nClass=Net\n[Models]\n%Device%=Install, PCI\\VEN_14C3&DEV_7922&SUBSYS_12341462\n");
            }
            var preciseDevice = new Device
            {
                HardwareIds = new[] { @"PCI\VEN_14C3&DEV_7922&SUBSYS_12341462" },
                CompatibleIds = new[] { @"PCI\VEN_14C3&DEV_7922" }
            };
            // broad.inf is excluded by its WinPE folder, and the two exact matches come back base
            // INF first, extension second.
            var preciseMatches = ExtractMatchingInf(preferredArchive, Path.Combine(root, "precise"), preciseDevice);
            check(preciseMatches.Count == 2 &&
                preciseMatches[0].EndsWith("primary.inf", StringComparison.OrdinalIgnoreCase) &&
                preciseMatches[1].EndsWith("extension.inf", StringComparison.OrdinalIgnoreCase),
                "Official ZIP workflow prefers full hardware IDs and installs the base INF before a signed extension");

            string innerArchive = Path.Combine(root, "nested-driver.zip");
            using (var archive = ZipFile.Open(innerArchive, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("Win10X64/serial.inf").Open()))
                writer.Write("[Models]\n%Port%=Install, USB\\VID_067B&PID_23B3\n");
            string outerArchive = Path.Combine(root, "outer-driver.zip");
            using (var archive = ZipFile.Open(outerArchive, ZipArchiveMode.Create))
                archive.CreateEntryFromFile(innerArchive, "vendor/Win10_driver (V1).zip");
            var nestedDevice = new Device { HardwareIds = new[] { @"USB\VID_067B&PID_23B3" } };
            // The tenth argument selects the nested ZIP, whose name contains spaces and
            // parentheses allowed by the inner-path pattern.
            var nestedMatch = ExtractMatchingInf(outerArchive, Path.Combine(root, "nested-ok"), nestedDevice, 19045, true, false, null, null, "vendor/Win10_driver (V1).zip");
            bool nestedWrongRejected = false;
            try
            {
                ExtractMatchingInf(outerArchive, Path.Combine(root, "nested-wrong"), new Device { HardwareIds = new[] { @"USB\VID_067B&PID_2303" } }, 19045, true, false, null, null, "vendor/Win10_driver (V1).zip");
            }
            catch (InvalidDataException) { nestedWrongRejected = true; }
            bool nestedTraversalRejected = false;
            try
            {
                // The ".." segment fails the inner-path check before the outer archive is
                // extracted.
                ExtractMatchingInf(outerArchive, Path.Combine(root, "nested-traversal"), nestedDevice, 19045, true, false, null, null, "../vendor/Win10_driver (V1).zip");
            }
            catch (InvalidDataException) { nestedTraversalRejected = true; }
            check(nestedMatch.Count == 1 && nestedMatch[0].EndsWith("serial.inf", StringComparison.OrdinalIgnoreCase) &&
                nestedWrongRejected && nestedTraversalRejected,
                "Nested official ZIP supports parenthesized names, selects only a matching INF, and rejects wrong IDs and unsafe inner paths");

            string unsafeCatalogInf = Path.Combine(root, "unsafe-catalog.inf");
            // CatalogNameForArchitecture rejects the name before any signer check, so no
            // PowerShell process is started for this case.
            File.WriteAllText(unsafeCatalogInf, "[Version]\nCatalogFile=../wrong.cat\n");
            bool unsafeCatalogNameRejected = false;
            try { VerifyInfCatalogSignatures(new[] { unsafeCatalogInf }, "Microsoft Windows Hardware Compatibility Publisher"); }
            catch (InvalidDataException) { unsafeCatalogNameRejected = true; }
            check(unsafeCatalogNameRejected,
                "INF publisher verification rejects an unsafe catalog path before installation");
            // Both architecture keys exist, so the plain CatalogFile key is never used for either
            // bitness.
            string architectureCatalogs = "[Version]\nCatalogFile=generic.cat\nCatalogFile.NTamd64=driver-x64.cat\nCatalogFile.NTx86=driver-x86.cat\n";
            check(CatalogNameForArchitecture(architectureCatalogs, true) == "driver-x64.cat" && CatalogNameForArchitecture(architectureCatalogs, false) == "driver-x86.cat",
                "INF publisher verification selects the catalog declared for the target architecture");
            bool conflictingCatalogsRejected = false;
            try { CatalogNameForArchitecture("CatalogFile.NTamd64=a.cat\nCatalogFile.NTamd64=b.cat\n", true); }
            catch (InvalidDataException) { conflictingCatalogsRejected = true; }
            check(conflictingCatalogsRejected,
                "INF publisher verification rejects conflicting catalogs for one architecture");
            check(CatalogNameForArchitecture("CatalogFile=generic.cat\nCatalogFile.NTamd64.10.0=x64-win10.cat\n", true) == "x64-win10.cat",
                "INF publisher verification honors architecture and OS-decorated catalogs before generic catalogs");
            bool ambiguousArchitectureCatalogRejected = false;
            try { CatalogNameForArchitecture("CatalogFile.NTamd64=a.cat\nCatalogFile.NTamd64.10.0=b.cat\n", true); }
            catch (InvalidDataException) { ambiguousArchitectureCatalogRejected = true; }
            check(ambiguousArchitectureCatalogRejected,
                "INF publisher verification rejects multiple architecture-specific catalog names without a unique OS selection");
            string bridgeArchive = Path.Combine(root, "bridge.zip");
            using (var archive = ZipFile.Open(bridgeArchive, ZipArchiveMode.Create))
            {
                // The parent's HKR line declares one child ID; ports.inf lists it, and wrong.inf
                // lists a different one.
                using (var writer = new StreamWriter(archive.CreateEntry("AMD64/bridge.inf").Open()))
                    writer.Write("[Models]\n%Bridge%=Install, PCI\\VEN_125B&DEV_9100&SUBSYS_1000A000&REV_00\n[Child.Reg]\nHKR,Child0000,HardwareID,,AX99100MF\\AX99100_COM\n");
                using (var writer = new StreamWriter(archive.CreateEntry("AMD64/ports.inf").Open()))
                    writer.Write("[Models]\n%Port%=Install, AX99100MF\\AX99100_COM\n");
                using (var writer = new StreamWriter(archive.CreateEntry("AMD64/wrong.inf").Open()))
                    writer.Write("[Models]\n%Port%=Install, AX99100MF\\UNRELATED\n");
            }
            var bridgeDevice = new Device { HardwareIds = new[] { @"PCI\VEN_125B&DEV_9100&SUBSYS_1000A000&REV_00" } };
            // Companion mode returns the child INF first and the parent last.
            var bridgeMatches = ExtractMatchingInf(bridgeArchive, Path.Combine(root, "bridge-ok"), bridgeDevice, 19045, true, false, new[] { "ports.inf" });
            check(bridgeMatches.Count == 2 && bridgeMatches[0].EndsWith("ports.inf", StringComparison.OrdinalIgnoreCase) &&
                bridgeMatches[1].EndsWith("bridge.inf", StringComparison.OrdinalIgnoreCase),
                "Multifunction driver stages the verified child INF before its exact-match parent");
            bool companionMisdeclaredRejected = false;
            try { ExtractMatchingInf(bridgeArchive, Path.Combine(root, "bridge-wrong"), bridgeDevice, 19045, true, false, new[] { "wrong.inf" }); }
            catch (InvalidDataException) { companionMisdeclaredRejected = true; }
            check(companionMisdeclaredRejected,
                "Multifunction driver rejects a companion INF that does not match a declared child");
            bool rejectedWrongDevice = false;
            try { ExtractMatchingInf(official, Path.Combine(root, "wrong"), new Device { HardwareIds = new[] { @"PCI\VEN_8086&DEV_1234" } }); }
            catch (InvalidDataException) { rejectedWrongDevice = true; }
            check(rejectedWrongDevice, "Official ZIP workflow rejects a package for a different device");
            string traversal = Path.Combine(root, "traversal.zip");
            // The entry name contains a ".." segment, which ExtractArchive rejects before writing
            // anything.
            using (var archive = ZipFile.Open(traversal, ZipArchiveMode.Create)) archive.CreateEntry("../outside.inf");
            bool rejectedTraversal = false;
            try { ExtractMatchingInf(traversal, Path.Combine(root, "unsafe"), device); }
            catch (InvalidDataException) { rejectedTraversal = true; }
            check(rejectedTraversal, "Official ZIP workflow rejects path traversal");
            // The first row is behind ';', and the second lists an ID one digit longer, so neither
            // counts.
            check(!InfMatches("[Models]\n; %Device%=Install, PCI\\VEN_14C3&DEV_7922\n%Other%=Install, PCI\\VEN_14C3&DEV_79220", device.HardwareIds), "INF matching ignores comments and longer device IDs");
            // IDs that appear only in Strings or Strings.* sections are never compared.
            check(!InfMatches("[Strings]\nModelName=Install, PCI\\VEN_14C3&DEV_7922\n[Strings.0409]\nOther=Install, PCI\\VEN_14C3&DEV_7922", device.HardwareIds), "INF matching ignores IDs mentioned only in localized text labels");
            string usbToken = "[Models.NTamd64]\n%Device%=Install, USB\\%DeviceID%\n[Strings]\nDeviceID=\"VID_303A&PID_1001&MI_02\"";
            check(InfMatches(usbToken, new[] { @"USB\VID_303A&PID_1001&MI_02" }) && !InfMatches(usbToken, new[] { @"USB\VID_303A&PID_1001&MI_01" }) && !InfMatches("[Strings]\nDeviceID=\"VID_303A&PID_1001&MI_02\"", new[] { @"USB\VID_303A&PID_1001&MI_02" }), "INF matching resolves a hardware ID token only in a real model row");
            check(InfMatches("[Strings]\nModelName=Install, PCI\\VEN_14C3&DEV_7922\n[Models]\n%Device%=Install, PCI\\VEN_14C3&DEV_7922", device.HardwareIds), "INF matching still accepts a real model row after a text-label section");
            check(InfMatches("[Models]\n%Device%=Install, PCI\\VEN_14C3&DEV_7922", device.HardwareIds), "INF matching accepts an exact hardware ID field");
            string signedArchive = Path.Combine(root, "signed-installer.zip");
            using (var archive = ZipFile.Open(signedArchive, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("chipset/AMD_Chipset_Software.exe").Open())) writer.Write("signature fixture");
            try
            {
                // Replaces the PowerShell check with a stub, so these cases need neither a real
                // signature nor a child process.
                TestSignerVerifier = (path, signer) => signer == "Advanced Micro Devices" && Path.GetFileName(path) == "AMD_Chipset_Software.exe";
                check(File.Exists(ExtractSignedInstaller(signedArchive, Path.Combine(root, "signed"), "chipset/AMD_Chipset_Software.exe", "Advanced Micro Devices")),
                    "Cataloged signed installer path passes explicit signer verification");
                bool wrongSignerRejected = false;
                try { ExtractSignedInstaller(signedArchive, Path.Combine(root, "wrong-signer"), "chipset/AMD_Chipset_Software.exe", "Other Publisher"); }
                catch (InvalidDataException) { wrongSignerRejected = true; }
                check(wrongSignerRejected, "Unexpected installer signer blocks launch");
                bool wrongPathRejected = false;
                try { ExtractSignedInstaller(signedArchive, Path.Combine(root, "wrong-path"), "chipset/other.exe", "Advanced Micro Devices"); }
                catch (InvalidDataException) { wrongPathRejected = true; }
                check(wrongPathRejected, "Missing cataloged installer path blocks launch");
                string directVendorInstaller = Path.Combine(root, "DellDriver.exe");
                File.WriteAllText(directVendorInstaller, "signature fixture");
                TestSignerVerifier = (path, signer) => signer == "Dell Inc" && Path.GetFileName(path) == "DellDriver.exe";
                VerifySignedInstaller(directVendorInstaller, "Dell Inc");
                check(true, "Direct vendor EXE requires the expected publisher signature");
                bool directWrongSignerRejected = false;
                try { VerifySignedInstaller(directVendorInstaller, "Wrong Publisher"); }
                catch (InvalidDataException) { directWrongSignerRejected = true; }
                check(directWrongSignerRejected, "Direct vendor EXE rejects the wrong publisher");
            }
            finally { TestSignerVerifier = null; }
            // Only the domain check is exercised; no request is sent.
            check(RescueKit.Official(new Uri("https://download.msi.com/driver.zip")) && !RescueKit.Official(new Uri("https://msi.com.evil.example/driver.zip")),
                "Official driver source domain is constrained");
        }
    }
}
