// Stand-in for System.Management, whose searcher Mono can't run: WMI's Win32_Process instances
// (ProcessId, ParentProcessId) read from /proc, filtered by the query's "Where Property = value".
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; }
    }

    public class ManagementObject
    {
        internal Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An unknown name throws KeyNotFoundException in this stub, where System.Management throws
        /// ManagementException.
        /// </summary>
        public object GetPropertyValue(string propertyName) { return properties[propertyName]; }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        internal List<ManagementObject> objects = new List<ManagementObject>();

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }

        // Holds no handle: the objects were read from /proc.
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ObjectQuery query) { this.query = query; }

        public void Dispose() { }

        public ManagementObjectCollection Get()
        {
            // Any other query, such as another class, another operator or a property list, throws
            // NotSupportedException here, whereas System.Management hands it to WMI.
            Match m = Regex.Match(query.QueryString, @"^\s*select\s+\*\s+from\s+Win32_Process(?:\s+where\s+(\w+)\s*=\s*'?([^']*?)'?)?\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                throw new NotSupportedException("Unsupported query: " + query.QueryString);
            }
            ManagementObjectCollection result = new ManagementObjectCollection();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                uint pid;
                string stat;
                if (!uint.TryParse(Path.GetFileName(dir), out pid)) continue;
                try { stat = File.ReadAllText(dir + "/stat"); } catch (IOException) { continue; }
                // After the command name in parentheses come the state, then the parent's id.
                ManagementObject process = new ManagementObject();
                process.properties["ProcessId"] = pid;
                process.properties["ParentProcessId"] = uint.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                if (!m.Groups[1].Success || Convert.ToString(process.GetPropertyValue(m.Groups[1].Value)) == m.Groups[2].Value)
                {
                    result.objects.Add(process);
                }
            }
            return result;
        }
    }
}
