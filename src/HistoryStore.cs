using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace FenvaVio
{
    /// <summary>
    /// One change attempt. Outcome stays "Started" until the operation ends.
    /// </summary>
    [DataContract]
    public class HistoryEntry
    {
        [DataMember] public string Id = Guid.NewGuid().ToString("N");
        [DataMember] public string StartedUtc = DateTime.UtcNow.ToString("o");
        [DataMember] public string Operation, Outcome, Details;
        [DataMember] public bool RestartRequested;
        [DataMember] public HardwareReport Before, After;
        [DataMember] public string BackupFolder;
    }

    /// <summary>
    /// One JSON file per record in the History folder, at most 50 records, oldest removed first.
    /// </summary>
    public class HistoryStore
    {
        const int Limit = 50;
        readonly string folder;
        public HistoryStore(string folder) { this.folder = folder; }
        /// <summary>
        /// FenvaVio's own folder under LocalAppData, as the legal notice names it.
        /// </summary>
        internal static string AppFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriVioStudio", "FenvaVio"); } }
        public static string DefaultPath { get { return Path.Combine(AppFolder, "History"); } }

        /// <summary>
        /// Newest first. A record that cannot be read is skipped.
        /// </summary>
        public List<HistoryEntry> Load()
        {
            var list = new List<HistoryEntry>();
            if (!Directory.Exists(folder)) return list;
            foreach (var file in Directory.GetFiles(folder, "*.json"))
                try { using (var s = File.OpenRead(file)) list.Add((HistoryEntry)new DataContractJsonSerializer(typeof(HistoryEntry)).ReadObject(s)); } catch { }
            return list.Where(e => e != null).OrderByDescending(e => e.StartedUtc, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Written to a temporary file and swapped in, so a record is never half-written; the same
        /// Id updates the same record.
        /// </summary>
        public void Save(HistoryEntry entry)
        {
            if (entry == null || !Regex.IsMatch(entry.Id ?? "", "^[A-Za-z0-9-]{1,64}$")) throw new InvalidDataException("Invalid history record identity.");
            Directory.CreateDirectory(folder);
            string final = Path.Combine(folder, entry.Id + ".json"), temp = final + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var s = File.Create(temp)) new DataContractJsonSerializer(typeof(HistoryEntry)).WriteObject(s, entry);
                if (File.Exists(final)) File.Replace(temp, final, null); else File.Move(temp, final);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            foreach (var old in Load().Skip(Limit)) File.Delete(Path.Combine(folder, old.Id + ".json"));
        }

        public void Clear()
        {
            if (Directory.Exists(folder)) foreach (var file in Directory.GetFiles(folder, "*.json")) File.Delete(file);
        }

        /// <summary>
        /// A restart request holds only while the boot that recorded it is still the current boot.
        /// </summary>
        public static bool NeedsRestart(HistoryEntry entry, string bootId)
        {
            return entry != null && entry.RestartRequested && entry.Before != null && !string.IsNullOrEmpty(entry.Before.BootId) && entry.Before.BootId == bootId;
        }
    }
}
