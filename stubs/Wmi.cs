// Stand-in for WMI (System.Management), which Mono does not implement. It answers the WQL that
// FenvaVio sends, SELECT props FROM class [WHERE prop = value], from the "Wmi" classes of the
// machine file, in any namespace. Only the members FenvaVio calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FenvaVio.StandIns;

namespace System.Management
{
    public class ManagementException : Exception { public ManagementException(string message) : base(message) { } }
    public class EnumerationOptions { public TimeSpan Timeout { get; set; } }
    public class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> row; readonly string[] selected;
        internal ManagementBaseObject(Dictionary<string, object> row, string[] selected) { this.row = row; this.selected = selected; }
        public object this[string property]
        {
            get
            {
                if (selected != null && !selected.Contains(property, StringComparer.OrdinalIgnoreCase)) throw new ManagementException("Not found");
                // A name missing from the row gives null here, whereas System.Management throws
                // ManagementException for a property the class does not define.
                object value; if (!row.TryGetValue(property, out value)) return null;
                // Every array comes back as string[], whereas real WMI keeps the element type,
                // such as ushort[] for numeric arrays.
                return value is string || !(value is IEnumerable) ? value : ((IEnumerable)value).Cast<object>().Select(Convert.ToString).ToArray();
            }
        }
        public void Dispose() { }
    }
    public class ManagementObject : ManagementBaseObject { internal ManagementObject(Dictionary<string, object> row, string[] selected) : base(row, selected) { } }
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        /// <summary>
        /// Options.Timeout is never read here, whereas real searches honour it.
        /// </summary>
        public EnumerationOptions Options { get; set; }
        public ManagementObjectSearcher(string scope, string query) { this.query = query; Options = new EnumerationOptions(); }
        public ManagementObjectSearcher(string query) : this(@"root\cimv2", query) { }
        public ManagementObjectCollection Get()
        {
            var m = Regex.Match(query.Trim(), @"^SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(.+))?$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ManagementException("Invalid query");
            string[] selected = m.Groups[1].Value.Trim() == "*" ? null : m.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            object rows; Machine.Classes(Machine.Load()).TryGetValue(m.Groups[2].Value, out rows);
            var result = new List<ManagementObject>();
            foreach (var row in (rows as IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>())
            {
                if (m.Groups[3].Success)
                {
                    object value; row.TryGetValue(m.Groups[3].Value, out value);
                    if (!string.Equals(Convert.ToString(value), m.Groups[4].Value.Trim().Trim('\'', '"'), StringComparison.OrdinalIgnoreCase)) continue;
                }
                result.Add(new ManagementObject(row, selected));
            }
            return new ManagementObjectCollection(result);
        }
        public void Dispose() { }
    }
}
