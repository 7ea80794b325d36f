/*
 * Collects Windows network information and writes it as a series of tables into one XML section
 * through the shared static XmlHelper. Execute opens the file and the "NETWORK" section, then runs
 * each collector in turn. Most collectors query WMI adapter classes, while GetNetStat reads the
 * raw TCP and UDP tables from iphlpapi.dll and decodes them by hand. GetServiceTable must run
 * before GetNetStat, because the port-to-service lookup reads the list it fills.
 */
using System;
using System.IO;
using System.Management;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Collections;
using Provider.Util;

namespace tallaLix
{
    /// <summary>
    /// Static only: every method writes through the shared helper field, so none of the Get methods
    /// can run until Execute has created and opened it.
    /// </summary>
    class NetworkInfoCollector
    {
        // for value of function: errorcode
        private const int NO_ERROR = 0;
        /// <summary>
        /// Win32 error code returned when the supplied buffer is too small; the size out-parameter
        /// then holds the size needed.
        /// </summary>
        private const int ERROR_INSUFFICIENT_BUFFER = 122;

        //for state of ports
        private const int MIB_TCP_STATE_CLOSED = 1;
        private const int MIB_TCP_STATE_LISTEN = 2;
        private const int MIB_TCP_STATE_SYN_SENT = 3;
        private const int MIB_TCP_STATE_SYN_RCVD = 4;
        private const int MIB_TCP_STATE_ESTAB = 5;
        private const int MIB_TCP_STATE_FIN_WAIT1 = 6;
        private const int MIB_TCP_STATE_FIN_WAIT2 = 7;
        private const int MIB_TCP_STATE_CLOSE_WAIT = 8;
        private const int MIB_TCP_STATE_CLOSING = 9;
        private const int MIB_TCP_STATE_LAST_ACK = 10;
        private const int MIB_TCP_STATE_TIME_WAIT = 11;
        private const int MIB_TCP_STATE_DELETE_TCB = 12;

        /// <summary>
        /// Five 4-byte fields, so each TCP row takes 20 bytes in the buffer; the fields are filled
        /// by hand in GetNetStat, not by marshaling.
        /// </summary>
        private struct MIB_TCPROW
        {
            public uint dwState;
            public uint dwLocalAddr;
            public uint dwLocalPort;
            public uint dwRemoteAddr;
            public uint dwRemotePort;
        }
        /// <summary>
        /// dwNumEntries is read from the first 4 bytes of the buffer, and the table array is then
        /// sized to that count.
        /// </summary>
        private struct MIB_TCPTABLE
        {
            public uint dwNumEntries;
            public MIB_TCPROW[] table;
        }

        /// <summary>
        /// Two 4-byte fields, so each UDP row takes 8 bytes in the buffer.
        /// </summary>
        private struct MIB_UDPROW
        {
            public uint dwLocalAddr;
            public uint dwLocalPort;
        }
        private struct MIB_UDPTABLE
        {
            public uint dwNumEntries;
            public MIB_UDPROW[] table;
        }
        /// <summary>
        /// Both imports take a managed byte array, so the native table lands in it as raw bytes for
        /// GetNetStat to decode.
        /// </summary>
        [DllImport("iphlpapi.dll", SetLastError = true)]
        private static extern int GetTcpTable(byte[] pTcpTable, out int pdwSize, bool bOrder);
        [DllImport("iphlpapi.dll", SetLastError = true)]
        public static extern int GetUdpTable(byte[] pUdpTable, out int pdwSize, bool bOrder);

        //for service
        private struct svcinfo
        {
            /// <summary>
            /// Port and protocol are kept as the strings parsed from the services file, so lookups
            /// compare the decimal text of a port.
            /// </summary>
            public string servicename;
            public string port;
            public string protocol;
        }
        /// <summary>
        /// Created in Execute and used by every collector method; every table written during one
        /// run goes into the same document.
        /// </summary>
        private static XmlHelper helper;
        /// <summary>
        /// Filled by GetServiceTable and read by GetServByPort; it is null until GetServiceTable
        /// has run.
        /// </summary>
        private static ArrayList ServiceTable;

        /// <summary>
        /// Writes one row per WMI adapter, keyed by DeviceID; the 7 passed to InsertCols matches
        /// the seven values inserted per row.
        /// </summary>
        private static int GetNetworkAdapters()
        {
            helper.CreateTable("Network Adapters");
            helper.InsertCols(7);

            ManagementObjectSearcher mos = new ManagementObjectSearcher("select * from Win32_NetworkAdapter");
            foreach (ManagementObject mo in mos.Get())
            {
                String buf;
                // Each WMI property may be null, and null is written as an empty string rather
                // than skipped, so every row keeps all seven columns.
                Object t = mo.Properties["DeviceID"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.CreateRow(buf);
                helper.InsertSTR("Adapter Index", buf);

                t = mo.Properties["Name"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("Product Name", buf);

                t = mo.Properties["AdapterType"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("Adapter Type", buf);

                t = mo.Properties["Description"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("Description", buf);

                t = mo.Properties["MACAddress"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("MAC Address", buf);

                t = mo.Properties["Manufacturer"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("Manufacturer", buf);

                t = mo.Properties["ServiceName"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("Service Name", buf);

                helper.CloseRow();
            }

            helper.CloseTable();
            return 0;
        }

        /// <summary>
        /// Writes one row per adapter configuration, keyed by its Index, with 14 values per row
        /// matching InsertCols(14).
        /// </summary>
        private static int GetNetworkAdapterConfiguration() // Win32_NetworkAdapterConfiguration
        {
            helper.CreateTable("Network Adapter Configuration");
            helper.InsertCols(14);

            ManagementObjectSearcher mos = new ManagementObjectSearcher("select * from Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject mo in mos.Get())
            {
                String buf;
                Object t = mo.Properties["Index"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.CreateRow(buf);

                // If Index is missing or not an integer, Parse throws, the empty catch swallows
                // it, and the column gets 0 while the row key stays the raw text.
                int value = 0;
                try
                {
                    value = Int32.Parse(buf);
                }
                catch (Exception)
                {
                }
                helper.InsertDEC("Adapter Index", value);

                t = mo.Properties["Description"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("Description", buf);

                t = mo.Properties["DHCPEnabled"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("DHCP Enabled", buf);

                t = mo.Properties["DHCPLeaseExpires"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("DHCP Lease Expires", buf);

                t = mo.Properties["DHCPLeaseObtained"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("DHCP Lease Obtained", buf);

                t = mo.Properties["DHCPServer"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("DHCP Server", buf);

                t = mo.Properties["DNSHostName"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("DNS Host Name", buf);

                t = mo.Properties["DNSDomain"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("DNS Domain", buf);

                t = mo.Properties["IPEnabled"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("IP Enabled", buf);

                t = mo.Properties["WINSPrimaryServer"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("WINS Primary Server", buf);

                t = mo.Properties["WINSSecondaryServer"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("WINS Secondary Server", buf);

                t = mo.Properties["WINSEnableLMHostsLookup"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("WINS Enable LMHosts Lookup", buf);

                t = mo.Properties["WINSHostLookupFile"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("WINS Host Lookup File", buf);

                t = mo.Properties["WINSScopeID"].Value;
                buf = (t == null) ? "" : t.ToString();
                helper.InsertSTR("WINS Scope ID", buf);

                helper.CloseRow();
            }

            helper.CloseTable();
            return 0;
        }

        /// <summary>
        /// Writes only the first entry of each address, subnet and gateway array, so an adapter
        /// with several addresses shows just one.
        /// </summary>
        private static int GetIPAddresses()
        {
            helper.CreateTable("IP Addresses");
            helper.InsertCols(4);

            ManagementObjectSearcher mos = new ManagementObjectSearcher("select Index,IPAddress,IPSubnet,DefaultIPGateway from Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject mo in mos.Get())
            {
                String buf;
                Object t = mo.Properties["IPAddress"].Value;
                // Adapters with no IPAddress value get no row at all, unlike the other WMI tables,
                // which write one row for every object.
                if (t != null)
                {
                    helper.CreateRow();

                    t = mo.Properties["Index"].Value;
                    buf = (t == null) ? null : t.ToString();
                    helper.InsertSTR("Adapter Index", buf);

                    t = mo.Properties["IPAddress"].Value;
                    // IPAddress is an array property, so it is cast and only element 0 is used.
                    String[] ipaddress = t as String[];
                    helper.InsertSTR("IP Address", ipaddress[0]);

                    t = mo.Properties["IPSubnet"].Value;
                    buf = (t != null) ? ((String[])t)[0] : null;
                    helper.InsertSTR("IP Subnet", buf);

                    t = mo.Properties["DefaultIPGateway"].Value;
                    buf = (t != null) ? ((String[])t)[0] : null;
                    helper.InsertSTR("Default IP Gateway", buf);

                    helper.CloseRow();
                }
            }

            helper.CloseTable();
            return 0;
        }

        /// <summary>
        /// Writes one row for each DNS server of each adapter that lists any, two columns per row.
        /// </summary>
        private static int GetDNS_Servers()
        {
            helper.CreateTable("DNS Servers");
            helper.InsertCols(2);

            ManagementObjectSearcher mos = new ManagementObjectSearcher("select Index,DNSServerSearchOrder from Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject mo in mos.Get())
            {
                Object t;
                t = mo.Properties["DNSServerSearchOrder"].Value;
                // Adapters with no server list are skipped. Index falls back to 0 if it cannot be
                // parsed.
                if (t != null)
                {
                    t = mo.Properties["Index"].Value;
                    int index = 0;
                    try
                    {
                        index = Int32.Parse(t.ToString());
                    }
                    catch (Exception)
                    {
                    }
                    t = mo.Properties["DNSServerSearchOrder"].Value;
                    String[] servers = t as String[];
                    int i = 0;
                    foreach (String s in servers)
                    {
                        // The row key combines the adapter index and the server's position, e.g.
                        // adapter 7 with two servers gives keys "7-0" and "7-1", so keys stay
                        // distinct within an adapter.
                        helper.CreateRow(index.ToString() + "-" + i.ToString());
                        helper.InsertDEC("Adapter Index", index);
                        helper.InsertSTR("DNS Server", s);
                        helper.CloseRow();
                        i++;
                    }
                }
            }

            helper.CloseTable();
            return 0;
        }

        /// <summary>
        /// Works like GetDNS_Servers but over DNSDomainSuffixSearchOrder, one row per suffix, keyed
        /// "index-position".
        /// </summary>
        private static int GetDNSDomainSearchOrder()
        {
            helper.CreateTable("DNS Domain Search Order");
            helper.InsertCols(2);

            ManagementObjectSearcher mos = new ManagementObjectSearcher("select Index,DNSDomainSuffixSearchOrder from Win32_NetworkAdapterConfiguration");
            foreach (ManagementObject mo in mos.Get())
            {
                Object t;
                t = mo.Properties["DNSDomainSuffixSearchOrder"].Value;
                if (t != null)
                {
                    t = mo.Properties["Index"].Value;
                    int index = 0;
                    try
                    {
                        index = Int32.Parse(t.ToString());
                    }
                    catch (Exception)
                    {
                    }
                    t = mo.Properties["DNSDomainSuffixSearchOrder"].Value;                
                    String[] domains = t as String[];
                    int i = 0;
                    foreach (String s in domains)
                    {
                        helper.CreateRow(index.ToString() + "-" + i.ToString());
                        helper.InsertDEC("Adapter Index", index);
                        helper.InsertSTR("Domain", s);
                        helper.CloseRow();
                        i++;
                    }
                }
            }

            helper.CloseTable();
            return 0;
        }

        /// <summary>
        /// Rebuilds ServiceTable on each call; if the services file does not exist, the list stays
        /// empty and every later lookup returns null.
        /// </summary>
        private static int GetServiceTable() // read ports list file into ServiceTable
        {
            ServiceTable = new ArrayList();
            // Standard Windows location of the services file, under the system directory's
            // drivers\etc folder.
            String filename = System.Environment.SystemDirectory + "\\drivers\\etc\\services";
            if (File.Exists(filename))
            {
                StreamReader sr = new StreamReader(filename);
                for (; ; )
                {
                    String buf = sr.ReadLine();
                    if (buf == null) break;

                    // Blank lines and lines whose first character is '#' are comments; other lines
                    // still go through the parse below.
                    if (buf.Length == 0 || buf[0] == '#') continue;

                    try
                    {
                        // The capturing group keeps the separators in the result, so fields[1] is
                        // the whitespace and fields[2] the port/protocol token; e.g. "http 80/tcp
                        // www" gives name "http" and token "80/tcp".
                        String[] fields = Regex.Split(buf, "(\\s+)");
                        String servicename = fields[0];
                        // The same capturing split turns "80/tcp" into "80", "/", "tcp", so the
                        // port is element 0 and the protocol element 2.
                        String[] portfields = Regex.Split(fields[2], "(/)");
                        String port = portfields[0];
                        String protocolname = portfields[2];
                        svcinfo tmp = new svcinfo();
                        tmp.servicename = servicename;
                        tmp.port = port;
                        tmp.protocol = protocolname;
                        // A line with too few fields throws IndexOutOfRangeException before this
                        // Add, and the empty catch drops that line.
                        ServiceTable.Add(tmp);
                    }
                    catch
                    {
                    }
                }
                sr.Close();
            }

            return 0;
        }

        /// <summary>
        /// Maps the numeric MIB TCP state (1 to 12) to its netstat-style name.
        /// </summary>
        private static String convert_state(UInt32 state)  // convert state(number) to string
        {
            String buf = "";
            switch (state)
            {
                case MIB_TCP_STATE_CLOSED: buf = "CLOSED"; break;
                case MIB_TCP_STATE_LISTEN: buf = "LISTENING"; break;
                case MIB_TCP_STATE_SYN_SENT: buf = "SYN_SENT"; break;
                case MIB_TCP_STATE_SYN_RCVD: buf = "SYN_RECEIVED"; break;
                case MIB_TCP_STATE_ESTAB: buf = "ESTABLISHED"; break;
                case MIB_TCP_STATE_FIN_WAIT1: buf = "FIN_WAIT1"; break;
                case MIB_TCP_STATE_FIN_WAIT2: buf = "FIN_WAIT2"; break;
                case MIB_TCP_STATE_CLOSE_WAIT: buf = "CLOSE_WAIT"; break;
                case MIB_TCP_STATE_CLOSING: buf = "CLOSING"; break;
                case MIB_TCP_STATE_LAST_ACK: buf = "LAST_ACK"; break;
                case MIB_TCP_STATE_TIME_WAIT: buf = "TIME_WAIT"; break;
                case MIB_TCP_STATE_DELETE_TCB: buf = "DELETE_TCB"; break;
                // Any value outside 1 to 12 becomes "UNKNOWN" rather than an error.
                default: buf = "UNKNOWN"; break;
            }
            return buf;
        }

        /// <summary>
        /// Linear search over ServiceTable; returns the name of the first entry whose port text
        /// equals the number, or null when none does.
        /// </summary>
        private static String GetServByPort(UInt32 port)  // use ServiceTable to look up
        {
            String buf = null;
            String targetport = port.ToString();
            for (int i = 0; i < ServiceTable.Count; i++)
            {
                svcinfo tmp = (svcinfo)ServiceTable[i];
                // Protocol is not compared, so when a port is listed for both tcp and udp, the
                // entry that comes first in the file wins for both.
                if (tmp.port.Equals(targetport))
                {
                    buf = tmp.servicename;
                    break;
                }
            }
            return buf;
        }

        /// <summary>
        /// Returns 1 if the TCP table cannot be read and 2 for the UDP table. In those cases no
        /// NETSTAT table is written, and Execute ignores the value.
        /// </summary>
        private static int GetNetStat()
        {
            // Small starting buffers; if a table does not fit, the API reports the size needed and
            // the buffer is reallocated before the second call.
            byte[] table = new byte[100];
            byte[] table2 = new byte[100];

            // tcp table
            {
                int size = 0;
                int errorcode = GetTcpTable(table, out size, true);
                // Only ERROR_INSUFFICIENT_BUFFER causes reallocation; for any other error the
                // second call below gets the same buffer and fails the same way.
                if (errorcode == ERROR_INSUFFICIENT_BUFFER)
                {
                    table = new byte[size];
                }

                // This call runs even when the first one succeeded, reading the table again into
                // the buffer it already fits in.
                errorcode = GetTcpTable(table, out size, true);
                if (errorcode != NO_ERROR)
                {
                    return 1;
                }
            }

            // convert to structure
            int iter = 0;
            MIB_TCPTABLE tcptable = new MIB_TCPTABLE();
            // Buffer layout: a 4-byte entry count, then 20 bytes per row in field order; iter
            // moves through it 4 bytes at a time.
            tcptable.dwNumEntries = BitConverter.ToUInt32(table, iter);
            iter += 4;

            tcptable.table = new MIB_TCPROW[tcptable.dwNumEntries];
            for (int i = 0; i < tcptable.dwNumEntries; i++)
            {
                tcptable.table[i].dwState = BitConverter.ToUInt32(table, iter);
                iter += 4;

                tcptable.table[i].dwLocalAddr = BitConverter.ToUInt32(table, iter);
                iter += 4;

                // The port is in network byte order in the low two bytes of its field, so bytes
                // 0x00 0x50 give (0x00 << 8) | 0x50 = 80; the field still takes 4 bytes.
                tcptable.table[i].dwLocalPort = ((0x0000ff00 & ((UInt32)table[iter]) << 8) | (0x000000ff & ((UInt32)table[iter + 1])));
                iter += 4;

                tcptable.table[i].dwRemoteAddr = BitConverter.ToUInt32(table, iter);
                iter += 4;

                tcptable.table[i].dwRemotePort = ((0x0000ff00 & ((UInt32)table[iter]) << 8) | (0x000000ff & ((UInt32)table[iter + 1])));
                iter += 4;
            }

            // udp table
            {
                int size = 0;
                int errorcode = GetUdpTable(table2, out size, true);
                if (errorcode == ERROR_INSUFFICIENT_BUFFER)
                {
                    table2 = new byte[size];
                }

                errorcode = GetUdpTable(table2, out size, true);
                if (errorcode != NO_ERROR)
                {
                    return 2;
                }
            }

            // convert to structure
            iter = 0;
            MIB_UDPTABLE udptable = new MIB_UDPTABLE();
            // Same layout as the TCP table: a 4-byte count followed by 8 bytes per row.
            udptable.dwNumEntries = BitConverter.ToUInt32(table2, iter);
            iter += 4;

            udptable.table = new MIB_UDPROW[udptable.dwNumEntries];
            for (int i = 0; i < udptable.dwNumEntries; i++)
            {
                udptable.table[i].dwLocalAddr = BitConverter.ToUInt32(table2, iter);
                iter += 4;

                // Decoded the same big-endian way as the TCP ports.
                udptable.table[i].dwLocalPort = ((0x0000ff00 & ((UInt32)table2[iter]) << 8) | (0x000000ff & ((UInt32)table2[iter + 1])));
                iter += 4;
            }

            helper.CreateTable("NETSTAT");
            helper.InsertCols(8);

            // insert into xml
            String protocol;
            String tlocaladdr;
            int tlocalport;
            String tlocalservice;
            String tremoteaddr;
            int tremoteport;
            String tremoteservice;
            String tstate;
            // Writes the TCP rows first, then the UDP rows, into one eight-column table.
            for (int i = 0; i < tcptable.dwNumEntries; i++)
            {

                protocol = "TCP";

                // The address uint keeps the byte order it had in the buffer, which is the network
                // order the IPAddress(long) constructor expects.
                tlocaladdr = new IPAddress(tcptable.table[i].dwLocalAddr).ToString();

                tlocalport = (int)tcptable.table[i].dwLocalPort;
                tlocalservice = GetServByPort(tcptable.table[i].dwLocalPort);

                tremoteaddr = new IPAddress(tcptable.table[i].dwRemoteAddr).ToString();

                // When the remote address is 0 (for example a listening socket), the remote port
                // column is forced to 0.
                if(tcptable.table[i].dwRemoteAddr == 0)
                    tremoteport = 0;
                else
                    tremoteport = (int)tcptable.table[i].dwRemotePort;
                
                // The service lookup still uses the decoded remote port, even when the port column
                // was zeroed above.
                tremoteservice = GetServByPort(tcptable.table[i].dwRemotePort);
                tstate = convert_state(tcptable.table[i].dwState);

                // Row key is port plus protocol, e.g. "80/TCP", so two TCP connections on the same
                // local port get the same key.
                helper.CreateRow(tlocalport.ToString()+ "/" + protocol);
                helper.InsertASC("Protocol", protocol);
                helper.InsertASC("Local Address", tlocaladdr);
                helper.InsertDEC("Local Port", tlocalport);
                helper.InsertASC("Local Service", tlocalservice);
                helper.InsertASC("Remote Address", tremoteaddr);
                helper.InsertDEC("Remote Port", tremoteport);
                helper.InsertASC("Remote Service", tremoteservice);
                helper.InsertASC("State", tstate);
                helper.CloseRow();
            }

            for (int i = 0; i < udptable.dwNumEntries; i++)
            {
                protocol = "UDP";

                tlocaladdr = new IPAddress(udptable.table[i].dwLocalAddr).ToString();

                tlocalport = (int)udptable.table[i].dwLocalPort;
                tlocalservice = GetServByPort(udptable.table[i].dwLocalPort);

                // UDP rows have no remote end, so fixed placeholders fill the remote and state
                // columns to keep the table at eight columns.
                tremoteaddr = "*";

                tremoteport = 0;

                tremoteservice = "";
                tstate = "";

                helper.CreateRow(tlocalport.ToString() + "/" + protocol);
                helper.InsertASC("Protocol", protocol);
                helper.InsertASC("Local Address", tlocaladdr);
                helper.InsertDEC("Local Port", tlocalport);
                helper.InsertASC("Local Service", tlocalservice);
                helper.InsertASC("Remote Address", tremoteaddr);
                helper.InsertDEC("Remote Port", tremoteport);
                helper.InsertASC("Remote Service", tremoteservice);
                helper.InsertASC("State", tstate);
                helper.CloseRow();
            }


            helper.CloseTable();
            return 0;
        }

        /// <summary>
        /// Returns 0 when every step completes and 1 if any of them throws; the collectors' own
        /// return codes are not checked.
        /// </summary>
        public static int Execute(String path)
        {
            try
            {
                helper = new XmlHelper();
                helper.CreateXml(path);
                helper.CreateSection("NETWORK");

                // Each collector adds its own table to the open section, so the order here sets
                // the order of the tables in the XML.
                GetNetworkAdapters();
                GetNetworkAdapterConfiguration();
                GetIPAddresses();
                GetDNS_Servers();
                GetDNSDomainSearchOrder();
                // Must come before GetNetStat, since GetServByPort would throw on a null
                // ServiceTable.
                GetServiceTable();
                GetNetStat();

                helper.CloseSection();
            }
            catch (Exception)
            {
                // An exception stops the remaining collectors, and CloseSection is skipped.
                return 1;
            }
            finally
            {
                // CloseXml runs on success and after an exception alike.
                helper.CloseXml();
            }
            return 0;
        }

    }

}
