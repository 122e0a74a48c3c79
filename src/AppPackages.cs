/*
 * Drives the WinGet command-line tool for the fixed apps in Catalog. Run and Describe first locate
 * winget.exe and use VerifySource to check that the winget source still has the expected
 * definition. They then run a list, install or show command through Core.Run. On a
 * NoApplicationsFound exit, RefreshAndRetry updates that one source, verifies it again and repeats
 * the command once, and each caller decides what a second miss means.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace FenvaVio
{
    public static class AppPackages
    {
        /// <summary>
        /// Exit code the code treats as package not found. As an int it is negative, yet
        /// ToString("X8") still logs it as 8A150014.
        /// </summary>
        private const int NoApplicationsFound = unchecked((int)0x8A150014);
        public const string RefreshSourceArguments = "source update --name winget --disable-interactivity";
        /// <summary>
        /// Each entry holds a display name, the exact package id passed to --id, and a publisher
        /// page. FeatureTests expects exactly 18 entries.
        /// </summary>
        public static readonly OptionalApp[] Catalog = new OptionalApp[] {
            new OptionalApp("Firefox", "Mozilla.Firefox", "https://www.mozilla.org/firefox/new/"),
            new OptionalApp("Chrome", "Google.Chrome", "https://www.google.com/chrome/"),
            new OptionalApp("7-Zip", "7zip.7zip", "https://www.7-zip.org/"),
            new OptionalApp("VLC", "VideoLAN.VLC", "https://www.videolan.org/vlc/"),
            new OptionalApp("Visual Studio Code", "Microsoft.VisualStudioCode", "https://code.visualstudio.com/download"),
            new OptionalApp("Steam", "Valve.Steam", "https://store.steampowered.com/about/"),
            new OptionalApp("Discord", "Discord.Discord", "https://discord.com/download"),
            new OptionalApp("Zoom", "Zoom.Zoom", "https://zoom.us/download"),
            new OptionalApp("Notepad++", "Notepad++.Notepad++", "https://notepad-plus-plus.org/downloads/"),
            new OptionalApp("Git", "Git.Git", "https://git-scm.com/download/win"),
            new OptionalApp("PowerToys", "Microsoft.PowerToys", "https://learn.microsoft.com/windows/powertoys/install"),
            new OptionalApp("OBS Studio", "OBSProject.OBSStudio", "https://obsproject.com/download"),
            new OptionalApp("WinRAR", "RARLab.WinRAR", "https://www.rarlab.com/download.htm"),
            new OptionalApp("qBittorrent", "qBittorrent.qBittorrent", "https://www.qbittorrent.org/download"),
            new OptionalApp("Epic Games Launcher", "EpicGames.EpicGamesLauncher", "https://store.epicgames.com/download"),
            new OptionalApp("Dropbox", "Dropbox.Dropbox", "https://www.dropbox.com/install"),
            new OptionalApp("Google Drive", "Google.GoogleDrive", "https://www.google.com/drive/download/"),
            new OptionalApp("OneDrive", "Microsoft.OneDrive", "https://www.microsoft.com/microsoft-365/onedrive/download")
        };
        /// <summary>
        /// With installOrUpdate false this builds a non-interactive list query, used to detect the
        /// installed state. With true it builds an interactive install that accepts agreements.
        /// Both pin --exact and the winget source. Apps that Array.IndexOf does not find in Catalog
        /// throw before any text is built.
        /// </summary>
        public static string Command(OptionalApp app, bool installOrUpdate)
        {
            if (Array.IndexOf(Catalog, app) < 0) throw new InvalidDataException("Unknown application.");
            string selector = " --id " + app.Id + " --exact --source winget --accept-source-agreements";
            if (!installOrUpdate) return "list" + selector + " --disable-interactivity";
            return "install" + selector + " --accept-package-agreements --interactive";
        }
        /// <summary>
        /// Returns true only for one source record that passes Official. The export may be a single
        /// object or a JSON array, and an array must hold exactly one element. Null input, bad JSON
        /// or any other exception gives false instead of throwing.
        /// </summary>
        public static bool TrustedSource(string json)
        {
            try
            {
                string value = json.Trim();
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(value)))
                {
                    WingetSource[] sources;
                    if (value.StartsWith("["))
                        sources = (WingetSource[])new DataContractJsonSerializer(typeof(WingetSource[])).ReadObject(stream);
                    else
                    {
                        var source = (WingetSource)new DataContractJsonSerializer(typeof(WingetSource)).ReadObject(stream);
                        return Official(source);
                    }
                    return sources != null && sources.Length == 1 && Official(sources[0]);
                }
            }
            catch { return false; }
        }
        /// <summary>
        /// All three fields are compared exactly and case-sensitively, so a redefined URL fails
        /// even when the name is still winget.
        /// </summary>
        private static bool Official(WingetSource source)
        {
            return source != null && source.Name == "winget" && source.Arg == "https://cdn.winget.microsoft.com/cache" && source.Type == "Microsoft.PreIndexed.Package";
        }
        /// <summary>
        /// Only the per-user WindowsApps path is checked, with no PATH search; a missing file
        /// throws.
        /// </summary>
        public static string Executable()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe");
            if (!File.Exists(path)) throw new InvalidOperationException("Windows App Installer / WinGet is unavailable. Use the publisher page, or install Microsoft's App Installer. Some early Windows 10 versions cannot use WinGet.");
            return path;
        }
        /// <summary>
        /// Called before every command in Run and Describe and again after each refresh. A non-zero
        /// export exit or an export that TrustedSource rejects throws.
        /// </summary>
        public static void VerifySource(string exe)
        {
            int code;
            string source = Core.Run(exe, "source export --name winget", 30000, out code);
            if (code != 0 || !TrustedSource(source))
                throw new InvalidOperationException("The default Microsoft WinGet source could not be verified. Use the publisher page instead.");
        }
        /// <summary>
        /// Refreshes the winget source once and throws if that fails, then re-verifies the source
        /// and reruns the same command with the caller's timeout. It does not loop: a second
        /// NoApplicationsFound comes back through exit for the caller to judge.
        /// </summary>
        private static string RefreshAndRetry(string exe, string command, int timeout, Action<string> log, out int exit)
        {
            log("Microsoft's WinGet catalog did not return the package (0x8A150014). Refreshing the official catalog once...");
            int refresh;
            string refreshText = Core.Run(exe, RefreshSourceArguments, 180000, out refresh);
            log(refreshText);
            log("WinGet source refresh: 0x" + refresh.ToString("X8"));
            if (refresh != 0) throw new InvalidOperationException("Microsoft's WinGet catalog could not be refreshed (0x" + refresh.ToString("X8") + "). Open the official publisher page instead.");
            VerifySource(exe);
            return Core.Run(exe, command, timeout, out exit);
        }
        /// <summary>
        /// No Catalog check here; Describe performs it before calling.
        /// </summary>
        private static string CatalogCommand(OptionalApp app)
        {
            return "show --id " + app.Id + " --exact --source winget --accept-source-agreements --disable-interactivity";
        }
        /// <summary>
        /// In install mode the installed state is logged before and after. The after-check runs
        /// only when the action succeeded or asked for a restart, and its own failures are logged,
        /// not thrown.
        /// </summary>
        public static string Run(OptionalApp app, bool installOrUpdate, Action<string> log)
        {
            string exe = Executable();
            VerifySource(exe);
            int code; string before = null;
            if (installOrUpdate)
            {
                string detect = Core.Run(exe, Command(app, false), 120000, out code);
                // Not found is the normal state before a first install, so it becomes a message
                // rather than an error.
                before = code == NoApplicationsFound ? app.Name + " is not installed." : detect;
                log("APP VERSION BEFORE\n" + before);
            }
            string command = Command(app, installOrUpdate);
            string output = Core.Run(exe, command, installOrUpdate ? 3600000 : 120000, out code);
            if (code == NoApplicationsFound) output = RefreshAndRetry(exe, command, installOrUpdate ? 3600000 : 120000, log, out code);
            log(output);
            log("WinGet result: 0x" + code.ToString("X8"));
            // In list mode a second miss only means the app is absent. In install mode the same
            // code reaches the exception below.
            if (!installOrUpdate && code == NoApplicationsFound) return app.Name + " is not installed. Choose Install or update to add it.";
            // 3010 counts as finished but needing a restart: it is logged and then falls through
            // to the after-check and the normal return.
            if (code == 3010)
                log("RESTART REQUIRED. Save work and restart manually.");
            else if (code == NoApplicationsFound)
                throw new InvalidOperationException(app.Name + " was not found after refreshing Microsoft's WinGet catalog. It may not support this Windows version, region or processor. Open the official publisher page instead.");
            else if (code != 0)
                throw new InvalidOperationException("WinGet did not complete this action (0x" + code.ToString("X8") + "). Review the details or use the official publisher page; no success is assumed.");
            if (installOrUpdate)
            {
                try
                {
                    int afterCode;
                    string verification = Core.Run(exe, Command(app, false), 120000, out afterCode);
                    log("APP VERSION AFTER\n" + (afterCode == NoApplicationsFound ? "Installation could not be confirmed in WinGet yet." : verification));
                }
                catch (Exception ex) { log("App version verification unavailable: " + ex.Message); }
            }
            return output;
        }
        public static string Describe(OptionalApp app)
        {
            if (Array.IndexOf(Catalog, app) < 0) throw new InvalidDataException("Unknown app.");
            string exe = Executable();
            VerifySource(exe);
            int code; string command = CatalogCommand(app);
            string output = Core.Run(exe, command, 120000, out code);
            // Same refresh-once recovery as Run, but the refresh log lines are discarded through
            // an empty delegate.
            if (code == NoApplicationsFound) output = RefreshAndRetry(exe, command, 120000, delegate(string ignored) { }, out code);
            if (code == NoApplicationsFound) throw new InvalidOperationException(app.Name + " is not available after refreshing Microsoft's WinGet catalog for this Windows version, region or processor. Use the official publisher page.");
            if (code != 0) throw new InvalidOperationException("Package details could not be retrieved (0x" + code.ToString("X8") + "). Use the official publisher page.");
            return output;
        }
    }
}
