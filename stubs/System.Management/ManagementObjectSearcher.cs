// Stand-in for System.Management (WMI) off Windows, where the real package throws PlatformNotSupportedException.
// It holds only the members that NetworkInfoCollector calls, and answers the two WMI classes it queries,
// Win32_NetworkAdapter and Win32_NetworkAdapterConfiguration, from this machine's state at the time of the query:
// .NET's network interfaces and /etc/resolv.conf. Every property of the class is handed back, whatever the select
// list names; what Linux does not hold (DHCP lease times, WINS) is null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace System.Management
{
    public class ManagementObjectSearcher
    {
        private readonly String className;
        private String[] resolv;

        // takes the class named after "from" in a WQL select
        public ManagementObjectSearcher(String query)
        {
            String[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            className = words[Array.FindIndex(words, w => w.Equals("from", StringComparison.OrdinalIgnoreCase)) + 1];
        }

        public ManagementObjectCollection Get()
        {
            // A class other than these two throws ArgumentException here, at Get; real WMI reports
            // an invalid class as a ManagementException.
            Func<NetworkInterface, Dictionary<String, Object>> properties = className switch
            {
                "Win32_NetworkAdapter" => Adapter,
                "Win32_NetworkAdapterConfiguration" => Configuration,
                _ => throw new ArgumentException("Invalid class " + className),
            };
            resolv = File.Exists("/etc/resolv.conf") ? File.ReadAllLines("/etc/resolv.conf") : new String[0];
            ManagementObjectCollection result = new ManagementObjectCollection();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                result.Add(new ManagementObject(properties(ni)));
            return result;
        }

        private static Dictionary<String, Object> Adapter(NetworkInterface ni)
        {
            byte[] mac = ni.GetPhysicalAddress().GetAddressBytes();
            return new Dictionary<String, Object>
            {
                ["DeviceID"] = Index(ni.GetIPProperties()).ToString(),
                ["Name"] = ni.Name,
                ["AdapterType"] = ni.NetworkInterfaceType.ToString(),
                ["Description"] = ni.Description,
                ["MACAddress"] = mac.Any(b => b != 0) ? String.Join(":", mac.Select(b => b.ToString("X2"))) : null,
                ["Manufacturer"] = null,
                ["ServiceName"] = Path.GetFileName(new FileInfo("/sys/class/net/" + ni.Name + "/device/driver").LinkTarget),
            };
        }

        private Dictionary<String, Object> Configuration(NetworkInterface ni)
        {
            IPInterfaceProperties ip = ni.GetIPProperties();
            UnicastIPAddressInformation[] unicast = ip.UnicastAddresses
                .OrderBy(a => a.Address.AddressFamily != AddressFamily.InterNetwork).ToArray();
            bool enabled = unicast.Length > 0;
            String[] dhcp = ip.DhcpServerAddresses.Select(a => a.ToString()).ToArray();
            return new Dictionary<String, Object>
            {
                ["Index"] = (uint)Index(ip),
                ["Description"] = ni.Description,
                ["IPEnabled"] = enabled,
                ["IPAddress"] = enabled ? unicast.Select(a => a.Address.ToString()).ToArray() : null,
                ["IPSubnet"] = enabled ? unicast.Select(a => a.Address.AddressFamily == AddressFamily.InterNetwork
                    ? a.IPv4Mask.ToString() : a.PrefixLength.ToString()).ToArray() : null,
                ["DefaultIPGateway"] = ip.GatewayAddresses.Count > 0 ? ip.GatewayAddresses.Select(g => g.Address.ToString()).ToArray() : null,
                ["DNSServerSearchOrder"] = enabled ? Resolv("nameserver") : null,
                ["DNSDomainSuffixSearchOrder"] = enabled ? Resolv("search") : null,
                ["DNSDomain"] = Resolv("domain").FirstOrDefault(),
                ["DNSHostName"] = Dns.GetHostName(),
                ["DHCPEnabled"] = dhcp.Length > 0,
                ["DHCPServer"] = dhcp.FirstOrDefault(),
                ["DHCPLeaseExpires"] = null,
                ["DHCPLeaseObtained"] = null,
                ["WINSPrimaryServer"] = null,
                ["WINSSecondaryServer"] = null,
                ["WINSEnableLMHostsLookup"] = null,
                ["WINSHostLookupFile"] = null,
                ["WINSScopeID"] = null,
            };
        }

        // the interface's index as the OS numbers it
        private static int Index(IPInterfaceProperties ip)
        {
            return ip.GetIPv4Properties().Index;
        }

        // the words after the keyword on each of its lines in /etc/resolv.conf, in order
        private String[] Resolv(String keyword)
        {
            return resolv.Select(l => l.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
                .Where(w => w.Length > 1 && w[0] == keyword).SelectMany(w => w.Skip(1)).ToArray();
        }
    }

    /// <summary>
    /// In this stub the collection is a plain List; System.Management's ManagementObjectCollection
    /// is only enumerable and disposable, with no Add or indexer.
    /// </summary>
    public class ManagementObjectCollection : List<ManagementObject>
    {
    }

    public class ManagementObject
    {
        public ManagementObject(Dictionary<String, Object> values)
        {
            foreach (KeyValuePair<String, Object> v in values)
                Properties[v.Key] = new PropertyData(v.Value);
        }

        /// <summary>
        /// Because this is a Dictionary, a name that is missing throws KeyNotFoundException; the
        /// real PropertyDataCollection throws ManagementException instead.
        /// </summary>
        public Dictionary<String, PropertyData> Properties { get; } = new Dictionary<String, PropertyData>();
    }

    public class PropertyData
    {
        public PropertyData(Object value)
        {
            Value = value;
        }

        public Object Value { get; }
    }
}
