/*
 * Stand-in for Windows' WMI licensing classes, the part of System.Management that Licensing calls.
 * Built into the program only off Windows, where Mono's System.Management throws
 * NotImplementedException. Rows come from a text store (ACTIVATIONHELPER_WMI, else wmi.txt beside
 * the exe), read afresh on each Get(): a "[ClassName]" line starts a row, "Property=Value" lines
 * follow and "#" lines are comments. It stands for the licensing service, which licenses
 * products, so every licensing method is refused and no row ever changes.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    enum ManagementStatus
    {
        NotFound = unchecked((int)0x80041002),
        InvalidClass = unchecked((int)0x80041010),
        InvalidQuery = unchecked((int)0x80041017),
        InvalidMethod = unchecked((int)0x8004102E)
    }

    sealed class ManagementException : Exception
    {
        public ManagementException(ManagementStatus code) : base(code.ToString()) { ErrorCode = code; HResult = (int)code; }
        public ManagementStatus ErrorCode { get; private set; }
    }

    sealed class EnumerationOptions { public TimeSpan Timeout; }
    sealed class InvokeMethodOptions { public TimeSpan Timeout; }

    class ManagementBaseObject : IDisposable
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A property the object lacks throws NotFound, as WMI does.
        /// </summary>
        public object this[string name]
        {
            get { object v; if (!values.TryGetValue(name, out v)) throw new ManagementException(ManagementStatus.NotFound); return v; }
            set { values[name] = value; }
        }
        internal bool Has(string name) { return values.ContainsKey(name); }
        public void Dispose() { }
    }

    sealed class ManagementObject : ManagementBaseObject
    {
        /// <summary>
        /// The licensing service's answers: a refresh succeeds, every licensing action is refused.
        /// </summary>
        static readonly Dictionary<string, uint> Answers = new Dictionary<string, uint>
        {
            { "RefreshLicenseStatus", 0u }, { "InstallProductKey", 0xC004F050u },
            { "Activate", 0xC004C003u }, { "DepositOfflineConfirmationId", 0xC004F04Du }
        };
        public ManagementBaseObject GetMethodParameters(string method) { return new ManagementBaseObject(); }
        public ManagementBaseObject InvokeMethod(string method, ManagementBaseObject inParams, InvokeMethodOptions options)
        {
            uint code;
            if (!Answers.TryGetValue(method, out code)) throw new ManagementException(ManagementStatus.InvalidMethod);
            var result = new ManagementBaseObject();
            result["ReturnValue"] = code;
            return result;
        }
    }

    sealed class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> rows;
        internal ManagementObjectCollection(List<ManagementObject> rows) { this.rows = rows; }
        public int Count { get { return rows.Count; } }
        public IEnumerator GetEnumerator() { return rows.GetEnumerator(); }
        public void Dispose() { }
    }

    sealed class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        public ManagementObjectSearcher(string query) { this.query = query; Options = new EnumerationOptions(); }
        public EnumerationOptions Options { get; private set; }

        /// <summary>
        /// Understands "SELECT * FROM C", "... WHERE P IS NOT NULL" and "... WHERE P='v'". A class
        /// with no row in the store throws InvalidClass.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            Match q = Regex.Match(query, @"\A\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)(?:\s+(IS\s+NOT\s+NULL)|\s*=\s*'([^']*)'))?\s*\z", RegexOptions.IgnoreCase);
            if (!q.Success) throw new ManagementException(ManagementStatus.InvalidQuery);
            var rows = Read(q.Groups[1].Value);
            if (rows.Count == 0) throw new ManagementException(ManagementStatus.InvalidClass);
            string prop = q.Groups[2].Value;
            if (prop.Length > 0)
                rows = rows.Where(r => r.Has(prop) && (q.Groups[3].Success || string.Equals(Convert.ToString(r[prop]), q.Groups[4].Value, StringComparison.OrdinalIgnoreCase))).ToList();
            return new ManagementObjectCollection(rows);
        }

        static List<ManagementObject> Read(string cls)
        {
            string path = Environment.GetEnvironmentVariable("ACTIVATIONHELPER_WMI");
            if (string.IsNullOrEmpty(path)) path = Path.Combine(Path.GetDirectoryName(typeof(ManagementObjectSearcher).Assembly.Location), "wmi.txt");
            var rows = new List<ManagementObject>();
            if (!File.Exists(path)) return rows;
            ManagementObject row = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    row = string.Equals(line.Substring(1, line.Length - 2).Trim(), cls, StringComparison.OrdinalIgnoreCase) ? new ManagementObject() : null;
                    if (row != null) rows.Add(row);
                }
                else if (row != null && line.Contains("="))
                {
                    int i = line.IndexOf('=');
                    row[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            return rows;
        }

        public void Dispose() { }
    }
}
