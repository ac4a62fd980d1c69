// Stand-in for Windows' WMI (System.Management), used where the OS is not Windows. It answers
// "select * from CLASS" with that class's instances from the JSON file named by the environment
// variable WMI_REPOSITORY, read on each query: { "Win32_BIOS": [ { "SerialNumber": "..." } ], ... }.
namespace System.Management
{
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Web.Script.Serialization;

    public class ManagementObjectSearcher
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            this.query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // Only a bare "select * from CLASS" is accepted here. Other queries throw
            // ArgumentException in this stub, whereas System.Management also takes WQL with column
            // lists or where clauses.
            var match = Regex.Match(this.query, @"^\s*select\s+\*\s+from\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ArgumentException("Invalid query: " + this.query);

            var repository = new JavaScriptSerializer().Deserialize<Dictionary<string, List<Dictionary<string, object>>>>(
                File.ReadAllText(Environment.GetEnvironmentVariable("WMI_REPOSITORY")));
            var instances = repository
                .Where(c => string.Equals(c.Key, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                .SelectMany(c => c.Value)
                .Select(properties => new ManagementObject(properties));
            return new ManagementObjectCollection(instances.ToList());
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> instances;

        internal ManagementObjectCollection(List<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return this.instances.GetEnumerator();
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementObject(Dictionary<string, object> properties)
        {
            this.properties = new Dictionary<string, object>(properties, StringComparer.OrdinalIgnoreCase);
        }

        public object this[string propertyName]
        {
            get
            {
                object value;
                // A property that the instance lacks gives null in this stub, unlike
                // System.Management, which throws a ManagementException.
                return this.properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }

        public void Dispose()
        {
        }
    }
}
