// Stand-in, not Windows: the machine file (JSON) that describes the stand-in PC. The WMI,
// Windows Update and shell stand-ins read and change it as Windows would; the tools in
// stubs/bin share it. FENVAVIO_MACHINE names the file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace FenvaVio.StandIns
{
    internal static class Machine
    {
        static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("FENVAVIO_MACHINE");
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new NotSupportedException("No stand-in machine file: start FenvaVio with the README start command.");
                return path;
            }
        }
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        public static Dictionary<string, object> Load() { return (Dictionary<string, object>)Json().DeserializeObject(File.ReadAllText(FilePath)); }
        public static void Save(Dictionary<string, object> machine)
        {
            string path = FilePath, temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, Json().Serialize(machine));
            File.Copy(temp, path, true); File.Delete(temp);
        }
        public static List<Dictionary<string, object>> Rows(Dictionary<string, object> machine, string key)
        {
            object value;
            return machine.TryGetValue(key, out value) && value is IEnumerable ? ((IEnumerable)value).OfType<Dictionary<string, object>>().ToList() : new List<Dictionary<string, object>>();
        }
        public static Dictionary<string, object> Classes(Dictionary<string, object> machine)
        {
            object value; return machine.TryGetValue("Wmi", out value) ? (Dictionary<string, object>)value : new Dictionary<string, object>();
        }
        public static string Text(Dictionary<string, object> row, string key) { object v; return row.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : ""; }
        /// <summary>
        /// Windows Update puts a driver's package into the driver store as a third-party oemN.inf,
        /// which pnputil and dism then export; the stand-in package is one INF naming the ID.
        /// </summary>
        public static string AddToStore(Dictionary<string, object> machine, string hardwareId, string version, string provider)
        {
            var store = Rows(machine, "DriverStore"); string published = "oem" + (store.Count + 1) + ".inf";
            var folder = Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("FENVAVIO_MACHINE")), "DriverStore", published.Substring(0, published.Length - 4));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "update.inf"), "[Version]\r\nProvider=%Provider%\r\nDriverVer=01/01/2026," + version + "\r\n[Models]\r\n%Device%=Install, " + hardwareId + "\r\n[Strings]\r\nProvider=\"" + provider + "\"\r\nDevice=\"Windows Update driver\"\r\n");
            store.Add(new Dictionary<string, object> { { "Published", published }, { "Original", "update.inf" }, { "Provider", provider }, { "Version", version }, { "Folder", published.Substring(0, published.Length - 4) } });
            machine["DriverStore"] = store.ToArray();
            return published;
        }

        /// <summary>
        /// A driver now works on every present device that one of the IDs names, as Windows shows
        /// it after an install: problem code 0 and a signed-driver row with the package's data.
        /// </summary>
        public static int InstallDriver(Dictionary<string, object> machine, IEnumerable<string> ids, string version, string provider, string inf)
        {
            var wanted = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase); var classes = Classes(machine); int count = 0;
            var signed = Rows(classes, "Win32_PnPSignedDriver");
            foreach (var device in Rows(classes, "Win32_PnPEntity"))
            {
                var all = new[] { "HardwareID", "CompatibleID" }.SelectMany(k => device.ContainsKey(k) && device[k] is IEnumerable ? ((IEnumerable)device[k]).Cast<object>().Select(Convert.ToString) : new string[0]);
                if (!all.Any(wanted.Contains)) continue;
                device["ConfigManagerErrorCode"] = 0; count++;
                var id = Text(device, "PNPDeviceID");
                var row = signed.FirstOrDefault(r => string.Equals(Text(r, "DeviceID"), id, StringComparison.OrdinalIgnoreCase));
                if (row == null) { row = new Dictionary<string, object> { { "DeviceID", id } }; signed.Add(row); }
                row["DriverVersion"] = version; row["DriverProviderName"] = provider; row["InfName"] = inf; row["DriverDate"] = DateTime.UtcNow.ToString("yyyyMMdd") + "000000.******+000";
            }
            classes["Win32_PnPSignedDriver"] = signed.ToArray();
            return count;
        }
    }
}
