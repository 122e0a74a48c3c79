// Stand-in for the Windows Update agent's COM objects (Microsoft.Update.Session and
// Microsoft.Update.UpdateColl). Offers come from "Updates" in the machine file; an install
// changes the stand-in PC as Windows would: a driver's device works, a firmware offer stays
// staged until a restart (stubs/bin/restart-windows), and a restart request sets Windows'
// pending-restart registry key.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FenvaVio.StandIns
{
    public class UpdateIdentity { public string UpdateID { get; set; } public int RevisionNumber { get; set; } }
    public class InstallationBehavior { public bool CanRequestUserInput { get; set; } }
    public class Update
    {
        internal Dictionary<string, object> Row;
        public UpdateIdentity Identity { get; set; }
        public InstallationBehavior InstallationBehavior { get; set; }
        public string Title { get; set; }
        public string DriverHardwareID { get; set; }
        public string DriverClass { get; set; }
        public string EulaText { get; set; }
        public bool EulaAccepted { get; set; }
        public bool IsDownloaded { get; set; }
        public void AcceptEula() { EulaAccepted = true; }
    }
    [ComVisible(true), ProgId("Microsoft.Update.UpdateColl")]
    public class UpdateCollection
    {
        internal readonly List<Update> List = new List<Update>();
        public int Count { get { return List.Count; } }
        public Update Item(int index) { return List[index]; }
        public int Add(Update update) { List.Add(update); return List.Count - 1; }
    }
    public class UpdateResult { public int ResultCode { get; set; } public int HResult { get; set; } }
    public class SearchResult { public int ResultCode { get; set; } public UpdateCollection Updates { get; set; } }
    public class OperationResult : UpdateResult
    {
        internal List<UpdateResult> Each = new List<UpdateResult>();
        public bool RebootRequired { get; set; }
        public UpdateResult GetUpdateResult(int index) { return Each[index]; }
    }
    public class UpdateSearcher
    {
        /// <summary>
        /// Online is never read here, and Search always reads the machine file, whereas the real
        /// searcher uses Online to choose between an online and a cached search.
        /// </summary>
        public bool Online { get; set; }
        /// <summary>Criteria are "name=value" terms joined by "and", as the agent accepts them.</summary>
        public SearchResult Search(string criteria)
        {
            var terms = Regex.Split(criteria, @"\s+and\s+", RegexOptions.IgnoreCase).Select(t => t.Split(new[] { '=' }, 2)).ToList();
            var found = new UpdateCollection();
            foreach (var row in Machine.Rows(Machine.Load(), "Updates"))
            {
                bool ok = terms.All(t =>
                {
                    string name = t[0].Trim(), value = t[1].Trim().Trim('\'');
                    // Every offer counts as a driver here: a Type term matches only 'Driver',
                    // whereas the real agent also returns software updates for Type='Software'.
                    string actual = name == "IsInstalled" || name == "IsHidden" ? (Convert.ToBoolean(row.ContainsKey(name) ? row[name] : false) ? "1" : "0") : name == "Type" ? "Driver" : Machine.Text(row, name);
                    return string.Equals(actual, value, StringComparison.OrdinalIgnoreCase);
                });
                if (ok) found.Add(new Update
                {
                    Row = row, Title = Machine.Text(row, "Title"), DriverHardwareID = Machine.Text(row, "DriverHardwareID"), DriverClass = Machine.Text(row, "DriverClass"), EulaText = Machine.Text(row, "EulaText"),
                    IsDownloaded = Machine.Text(row, "IsDownloaded") == "True", Identity = new UpdateIdentity { UpdateID = Machine.Text(row, "UpdateID"), RevisionNumber = Convert.ToInt32(row["RevisionNumber"]) },
                    InstallationBehavior = new InstallationBehavior { CanRequestUserInput = Machine.Text(row, "CanRequestUserInput") == "True" }
                });
            }
            return new SearchResult { ResultCode = 2, Updates = found };
        }
    }
    public class UpdateDownloader
    {
        public UpdateCollection Updates { get; set; }
        public OperationResult Download()
        {
            var machine = Machine.Load(); var result = new OperationResult { ResultCode = 2 };
            foreach (var u in Updates.List)
            {
                var row = Machine.Rows(machine, "Updates").FirstOrDefault(r => Machine.Text(r, "UpdateID") == u.Identity.UpdateID);
                bool ok = row != null && u.EulaAccepted;
                if (ok) row["IsDownloaded"] = true; else result.ResultCode = 4;
                result.Each.Add(new UpdateResult { ResultCode = ok ? 2 : 4, HResult = ok ? 0 : unchecked((int)0x80240016) });
            }
            Machine.Save(machine); return result;
        }
    }
    public class UpdateInstaller
    {
        public UpdateCollection Updates { get; set; }
        /// <summary>
        /// ParentHwnd and AllowSourcePrompts are stored but never read, whereas the real installer
        /// uses them when it shows prompts.
        /// </summary>
        public int ParentHwnd { get; set; }
        public bool AllowSourcePrompts { get; set; }
        public bool RebootRequiredBeforeInstallation { get { return Machine.Text(Machine.Load(), "RebootRequiredBeforeInstallation") == "True"; } }
        public OperationResult Install()
        {
            var machine = Machine.Load(); var result = new OperationResult { ResultCode = 2 };
            foreach (var u in Updates.List)
            {
                var row = Machine.Rows(machine, "Updates").FirstOrDefault(r => Machine.Text(r, "UpdateID") == u.Identity.UpdateID);
                bool ok = row != null && Machine.Text(row, "IsDownloaded") == "True";
                if (ok)
                {
                    row["IsInstalled"] = true;
                    if (u.DriverClass == "Firmware") row["Staged"] = true;
                    else Machine.InstallDriver(machine, new[] { u.DriverHardwareID }, Machine.Text(row, "DriverVersion"), Machine.Text(row, "DriverProvider"), Machine.AddToStore(machine, u.DriverHardwareID, Machine.Text(row, "DriverVersion"), Machine.Text(row, "DriverProvider")));
                    if (u.DriverClass == "Firmware" || Machine.Text(row, "RebootRequired") == "True") result.RebootRequired = true;
                }
                else result.ResultCode = 4;
                result.Each.Add(new UpdateResult { ResultCode = ok ? 2 : 4, HResult = ok ? 0 : unchecked((int)0x80240022) });
            }
            Machine.Save(machine);
            if (result.RebootRequired) Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired").Close();
            return result;
        }
    }
    [ComVisible(true), ProgId("Microsoft.Update.Session")]
    public class UpdateSession
    {
        public string ClientApplicationID { get; set; }
        public UpdateSearcher CreateUpdateSearcher() { return new UpdateSearcher(); }
        public UpdateDownloader CreateUpdateDownloader() { return new UpdateDownloader(); }
        public UpdateInstaller CreateUpdateInstaller() { return new UpdateInstaller(); }
    }
    /// <summary>Stand-in for WScript.Shell: a shortcut is saved as a small text file.</summary>
    [ComVisible(true), ProgId("WScript.Shell")]
    public class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut { FullName = path }; }
    }
    public class Shortcut
    {
        public string FullName { get; set; }
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The real WScript shortcut writes a binary shell-link file, but tests read these
        /// key=value lines back as text.
        /// </summary>
        public void Save() { System.IO.File.WriteAllText(FullName, "[Shortcut]\nTarget=" + TargetPath + "\nArguments=" + Arguments + "\nWorkingDirectory=" + WorkingDirectory + "\nDescription=" + Description + "\n"); }
    }
}
