/*
 * Checks the publisher's release channel and fetches its installer, and every network step
 * requires the running assembly to carry a valid publisher signature. Check reads JSON metadata
 * from the fixed HTTPS feed through Get. Get refuses to run when Ready is false, does not follow
 * redirects and accepts only status 200. Validate then ties the download URL to the feed's host.
 * Download validates again, streams into a side file, and moves that file into place only after
 * both its SHA-256 and its signature match. The automatic-check switch and the last-check time are
 * kept as small text files in the app folder.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace FenvaVio
{
    /// <summary>
    /// Release metadata from the publisher's release channel.
    /// </summary>
    [DataContract]
    public class AppRelease
    {
        /// <summary>
        /// All four fields come from the JSON feed and are null when a key is absent. Validate
        /// rejects a release whose Version, DownloadUrl or Sha256 is missing or malformed.
        /// </summary>
        [DataMember] public string Version, Notes, DownloadUrl, Sha256;
    }

    /// <summary>
    /// FenvaVio's own update check, as the notices describe it: only a build that carries a valid
    /// signature of its publisher is ready; metadata comes over HTTPS from the publisher's host;
    /// an installer is accepted only from that host, with the matching SHA-256 and the same
    /// publisher signature. Nothing is installed.
    /// </summary>
    public static class AppUpdater
    {
        const string Publisher = "TorriVio Studio";
        static readonly Uri Feed = new Uri("https://www.torriviostudio.example/fenvavio/releases/latest.json");
        static string AutomaticFile { get { return Path.Combine(HistoryStore.AppFolder, "automatic-updates.txt"); } }
        static string LastCheckFile { get { return Path.Combine(HistoryStore.AppFolder, "last-update-check.txt"); } }
        /// <summary>
        /// Lazy, so the running assembly is checked once per process, on the first read of Ready.
        /// The result is cached even when it is false.
        /// </summary>
        static readonly Lazy<bool> ready = new Lazy<bool>(() => Signed(Assembly.GetExecutingAssembly().Location));

        /// <summary>
        /// An unsigned file has no certificate, so no signature check is even started for it.
        /// </summary>
        static bool Signed(string path)
        {
            // The first try only requires that a certificate can be read from the file. The second
            // asks VendorDriver whether the file has a valid signer named Publisher. An exception
            // from either step counts as unsigned.
            try { X509Certificate.CreateFromSignedFile(path); } catch { return false; }
            try { return VendorDriver.ValidSigner(path, Publisher); } catch { return false; }
        }
        public static bool Ready { get { return ready.Value; } }
        /// <summary>
        /// Only the exact text "true", after trimming, switches this on. A missing file or any
        /// other content means off.
        /// </summary>
        public static bool Automatic { get { return File.Exists(AutomaticFile) && File.ReadAllText(AutomaticFile).Trim() == "true"; } }
        public static void SetAutomatic(bool on) { Directory.CreateDirectory(HistoryStore.AppFolder); File.WriteAllText(AutomaticFile, on ? "true" : "false"); }

        /// <summary>
        /// At most one automatic check a day.
        /// </summary>
        public static bool ShouldAutomaticCheck()
        {
            DateTime last;
            // A check is due when there is no record, when the stored text does not parse, or when
            // at least a day has passed. For example, a stamp from 30 hours ago gives 30 h >= 24
            // h, so the result is true. RoundtripKind keeps the UTC kind of the "o" stamp that
            // MarkAutomaticCheck writes.
            return !File.Exists(LastCheckFile) || !DateTime.TryParse(File.ReadAllText(LastCheckFile).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out last) || DateTime.UtcNow - last.ToUniversalTime() >= TimeSpan.FromDays(1);
        }
        public static void MarkAutomaticCheck() { Directory.CreateDirectory(HistoryStore.AppFolder); File.WriteAllText(LastCheckFile, DateTime.UtcNow.ToString("o")); }

        static HttpWebResponse Get(Uri uri)
        {
            if (!Ready) throw new InvalidOperationException("Update checks require a valid publisher signature.");
            // Adds TLS 1.2 to the process-wide protocol set and keeps the protocols already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            // Redirects are not followed, so a reply always comes from the URI that was asked for.
            // Both timeouts are 30 seconds.
            request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
            var response = (HttpWebResponse)request.GetResponse();
            if (response.StatusCode != HttpStatusCode.OK) { response.Close(); throw new InvalidDataException("The release channel did not return the expected file."); }
            return response;
        }

        public static AppRelease Check()
        {
            AppRelease release;
            using (var response = Get(Feed)) using (var s = response.GetResponseStream())
            {
                var buffer = new MemoryStream(); s.CopyTo(buffer);
                // Metadata over 65536 bytes is refused before it reaches the JSON parser.
                if (buffer.Length > 65536) throw new InvalidDataException("Release metadata is too large.");
                buffer.Position = 0; release = (AppRelease)new DataContractJsonSerializer(typeof(AppRelease)).ReadObject(buffer);
            }
            // The release is validated against the same Feed it was read from, so its DownloadUrl
            // must be on the feed's host.
            Validate(release, Feed);
            return release;
        }

        public static void Download(AppRelease release, string path)
        {
            // Validated again because the caller supplies the release object.
            Validate(release, Feed);
            // The installer is written under a side name and moved to path only after both checks
            // pass. The finally block removes the side file on any failure.
            string partial = path + ".partial";
            try
            {
                using (var response = Get(new Uri(release.DownloadUrl))) using (var input = response.GetResponseStream()) using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[65536]; long total = 0; int count;
                    // 512L << 20 is 536,870,912 bytes. The running total is tested before each
                    // write, so no more than that reaches disk.
                    while ((count = input.Read(buffer, 0, buffer.Length)) > 0) { total += count; if (total > 512L << 20) throw new InvalidDataException("The installer download is too large."); output.Write(buffer, 0, count); }
                }
                // The digest must equal the published hex string, ignoring case. The file must
                // then pass the same Signed test as the running assembly.
                if (!RescueKit.Hash(partial).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The installer does not match its published SHA-256.");
                if (!Signed(partial)) throw new InvalidDataException("The installer does not carry the same valid publisher signature.");
                // File.Move does not overwrite an existing file, so anything already at path is
                // deleted first.
                if (File.Exists(path)) File.Delete(path);
                File.Move(partial, path);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }

        /// <summary>
        /// HTTPS metadata whose installer lives on the same host as the feed, with a SHA-256.
        /// </summary>
        public static void Validate(AppRelease release, Uri feedUri)
        {
            Version version; Uri download;
            // Every condition must hold: a parseable Version, an https feed, an absolute https
            // download URL on the default port with no user info, the same host as the feed
            // (compared ignoring case), and exactly 64 hex digits of SHA-256. For example, a
            // DownloadUrl on the feed's host with an explicit port 8443 fails IsDefaultPort.
            if (release == null || !System.Version.TryParse(release.Version ?? "", out version) || feedUri == null || feedUri.Scheme != "https"
                || !Uri.TryCreate(release.DownloadUrl, UriKind.Absolute, out download) || download.Scheme != "https" || !download.IsDefaultPort || download.UserInfo != ""
                || !string.Equals(download.Host, feedUri.Host, StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(release.Sha256 ?? "", "^[A-Fa-f0-9]{64}$"))
                throw new InvalidDataException("The release metadata is not valid for this publisher's release channel.");
        }
    }
}
