/*
 * Runs NetworkInfoCollector.Execute into a temporary file and checks the NETWORK section of the
 * XML it writes against this machine's own state: interface indexes from .NET, the loopback
 * address, /etc/resolv.conf entries, and sockets the test opens itself. Run loads the file,
 * deletes it and returns that section, while Rows and Value pick out tables by name and values by
 * their name attribute. When Execute returns anything but 0, the assert inside Run fails the test
 * before any parsing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Xml.Linq;
using Xunit;

namespace tallaLix.Tests
{
    public class NetworkInfoCollectorTests
    {
        private static XElement Run()
        {
            string path = Path.GetTempFileName();
            Assert.Equal(0, NetworkInfoCollector.Execute(path));
            XElement root = XDocument.Load(path).Root;
            File.Delete(path);
            // Single throws unless there is exactly one NETWORK section, so this also checks that
            // the section appears only once.
            return root.Elements("Section").Single(s => (string)s.Attribute("name") == "NETWORK");
        }

        private static XElement[] Rows(XElement section, string table)
        {
            return section.Elements("Table").Single(t => (string)t.Attribute("name") == table).Elements("Row").ToArray();
        }

        private static string Value(XElement row, string column)
        {
            // Matches on the name attribute whatever the element is called (STR, ASC or DEC), and
            // the row must hold exactly one value with that name.
            return row.Elements().Single(v => (string)v.Attribute("name") == column).Value;
        }

        private static string[] Resolv(string keyword)
        {
            // Splits each line on spaces and tabs and keeps the words after the keyword, dropping
            // empty ones; for example, "search a  b" gives a and b.
            return File.ReadAllLines("/etc/resolv.conf").Select(l => l.Split(' ', '\t'))
                .Where(w => w[0] == keyword).SelectMany(w => w.Skip(1).Where(x => x != "")).ToArray();
        }

        [Fact]
        public void WmiTablesShowThisMachine()
        {
            XElement section = Run();
            // The row keys of both adapter tables must equal these IPv4 indexes in the order .NET
            // lists the interfaces, with one row per interface.
            string[] indexes = NetworkInterface.GetAllNetworkInterfaces()
                .Select(ni => ni.GetIPProperties().GetIPv4Properties().Index.ToString()).ToArray();
            Assert.Equal(indexes, Rows(section, "Network Adapters").Select(r => (string)r.Attribute("key")));
            Assert.Equal(indexes, Rows(section, "Network Adapter Configuration").Select(r => (string)r.Attribute("key")));

            XElement lo = Rows(section, "IP Addresses").Single(r => Value(r, "Adapter Index") == "1");
            Assert.Equal("127.0.0.1", Value(lo, "IP Address"));
            Assert.Equal("255.0.0.0", Value(lo, "IP Subnet"));

            foreach (var (table, column, keyword) in new[] { ("DNS Servers", "DNS Server", "nameserver"), ("DNS Domain Search Order", "Domain", "search") })
            {
                // The DNS rows for adapter 1 must list resolv.conf's entries in file order and be
                // keyed "1-0", "1-1" and so on: the adapter index, then the position counted from
                // 0.
                XElement[] rows = Rows(section, table).Where(r => Value(r, "Adapter Index") == "1").ToArray();
                Assert.Equal(Resolv(keyword), rows.Select(r => Value(r, column)));
                Assert.Equal(rows.Select((r, i) => "1-" + i), rows.Select(r => (string)r.Attribute("key")));
            }
        }

        [Fact]
        public void NetstatShowsThisMachinesSockets()
        {
            // the services file that the collector reads: off Windows, a file of that name in the working directory
            string services = Environment.SystemDirectory + "\\drivers\\etc\\services";
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint; the
            // listener, a connected pair and a bound UDP socket give the collector known rows to
            // find.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using TcpClient client = new TcpClient("127.0.0.1", port);
            using TcpClient accepted = listener.AcceptTcpClient();
            using UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            // Off Windows, names the listener's port "nitest" in a services file so that the Local
            // Service column can be checked; the finally block deletes the file again.
            if (!OperatingSystem.IsWindows())
                File.WriteAllText(services, "# test\nnitest\t" + port + "/tcp\n");
            try
            {
                XElement[] rows = Rows(Run(), "NETSTAT");
                // Both the listening socket and the accepted side of the connection use the
                // listener's port, so the "port/TCP" key gives one LISTENING row and one
                // ESTABLISHED row, whose remote port is the client's.
                XElement[] tcp = rows.Where(r => (string)r.Attribute("key") == port + "/TCP").ToArray();
                XElement listening = tcp.Single(r => Value(r, "State") == "LISTENING");
                Assert.Equal("127.0.0.1", Value(listening, "Local Address"));
                if (!OperatingSystem.IsWindows())
                    Assert.Equal("nitest", Value(listening, "Local Service"));
                int clientPort = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                Assert.Equal(clientPort.ToString(), Value(tcp.Single(r => Value(r, "State") == "ESTABLISHED"), "Remote Port"));

                int udpPort = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                XElement u = rows.Single(r => (string)r.Attribute("key") == udpPort + "/UDP");
                Assert.Equal("127.0.0.1", Value(u, "Local Address"));
                // A UDP socket has no peer, which the table shows as "*".
                Assert.Equal("*", Value(u, "Remote Address"));
            }
            finally
            {
                listener.Stop();
                if (!OperatingSystem.IsWindows())
                    File.Delete(services);
            }
        }

        [Fact]
        public void WritesTheSixTablesInTheNetworkSection()
        {
            // Assert.Equal compares the sequences element by element, so the order of the tables
            // matters as well as their names.
            Assert.Equal(new[] { "Network Adapters", "Network Adapter Configuration", "IP Addresses", "DNS Servers", "DNS Domain Search Order", "NETSTAT" },
                Run().Elements("Table").Select(t => (string)t.Attribute("name")));
        }

        [Fact]
        public void OutputInMissingFolderReturnsOne()
        {
            // Writing into a folder that does not exist must make Execute return 1 rather than
            // throw.
            Assert.Equal(1, NetworkInfoCollector.Execute(Path.Combine(Path.GetTempPath(), "no-such-dir", "x.xml")));
        }
    }
}
