// Stand-in for WMI (System.Management), which only Windows has: it answers the two queries that
// NvApiBridgeReader makes. Win32_OperatingSystem describes this machine; Win32_VideoController lists
// the adapters in the environment setting WMI_VIDEO_CONTROLLERS, as NAME=DRIVERVERSION pairs
// separated by ';', read at each Get().
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// The WMI namespace a query runs in
    /// </summary>
    public class ManagementScope
    {
        /// <summary>
        /// Scope of the given namespace path
        /// </summary>
        /// <param name="path">Namespace path, e.g. \\.\root\CIMV2</param>
        public ManagementScope(string path)
        {
        }
    }

    /// <summary>
    /// A WQL query
    /// </summary>
    public class ObjectQuery
    {
        /// <summary>
        /// Query text
        /// </summary>
        internal string QueryString;

        /// <summary>
        /// Query of the given WQL text
        /// </summary>
        /// <param name="query">WQL text, e.g. Select * from Win32_OperatingSystem</param>
        public ObjectQuery(string query)
        {
            QueryString = query;
        }
    }

    /// <summary>
    /// Runs a query in a scope
    /// </summary>
    public class ManagementObjectSearcher : IDisposable
    {
        ObjectQuery query;

        /// <summary>
        /// Searcher of the given query
        /// </summary>
        /// <param name="scope">WMI namespace</param>
        /// <param name="query">WQL query</param>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.query = query;
        }

        /// <summary>
        /// Instances of the WMI class named after 'from' in the query
        /// </summary>
        /// <returns>The instances</returns>
        public ManagementObjectCollection Get()
        {
            string[] words = query.QueryString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string wmiClass = words[Array.FindIndex(words, w => w.Equals("from", StringComparison.OrdinalIgnoreCase)) + 1];
            ManagementObjectCollection c = new ManagementObjectCollection();

            if (wmiClass.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
            {
                // "Service Pack 1" gives 1; an OS that names no service pack gives 0.
                string sp = Environment.OSVersion.ServicePack;
                ushort spMajor;
                ushort.TryParse(sp.Substring(sp.LastIndexOf(' ') + 1), out spMajor);

                ManagementObject m = new ManagementObject();
                m.properties["Caption"] = Environment.OSVersion.VersionString;
                m.properties["ServicePackMajorVersion"] = spMajor;
                m.properties["OSArchitecture"] = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
                c.objects.Add(m);
            }
            else if (wmiClass.Equals("Win32_VideoController", StringComparison.OrdinalIgnoreCase))
            {
                string adapters = Environment.GetEnvironmentVariable("WMI_VIDEO_CONTROLLERS") ?? "";
                foreach (string adapter in adapters.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = adapter.LastIndexOf('=');
                    ManagementObject m = new ManagementObject();
                    m.properties["Name"] = adapter.Substring(0, eq);
                    m.properties["DriverVersion"] = adapter.Substring(eq + 1);
                    c.objects.Add(m);
                }
            }

            return c;
        }

        /// <summary>
        /// Nothing to release: the stand-in holds no WMI handles
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The instances a query found
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        internal List<ManagementObject> objects = new List<ManagementObject>();

        /// <summary>
        /// Enumerates the instances as ManagementObject
        /// </summary>
        /// <returns>Enumerator over the instances</returns>
        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        /// <summary>
        /// Nothing to release: the stand-in holds no WMI handles
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One WMI instance
    /// </summary>
    public class ManagementObject
    {
        internal Dictionary<string, object> properties = new Dictionary<string, object>();

        /// <summary>
        /// Value of the named property
        /// </summary>
        /// <param name="propertyName">Property name</param>
        /// <returns>Property value</returns>
        public object this[string propertyName]
        {
            get
            {
                return properties[propertyName];
            }
        }
    }
}
