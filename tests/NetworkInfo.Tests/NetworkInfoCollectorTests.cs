using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Xml.Linq;
using Xunit;

namespace tallaLix.Tests
{
    public class NetworkInfoCollectorTests
    {
        private static XElement Run(int expected)
        {
            string path = Path.GetTempFileName();
            Assert.Equal(expected, NetworkInfoCollector.Execute(path));
            XElement root = XDocument.Load(path).Root;
            File.Delete(path);
            return root.Elements("Section").Single(s => (string)s.Attribute("name") == "NETWORK");
        }

        private static XElement[] Rows(XElement section, string table)
        {
            return section.Elements("Table").Single(t => (string)t.Attribute("name") == table).Elements("Row").ToArray();
        }

        private static string Value(XElement row, string column)
        {
            return row.Elements().Single(v => (string)v.Attribute("name") == column).Value;
        }

        private static string[] Resolv(string keyword)
        {
            return File.ReadAllLines("/etc/resolv.conf").Select(l => l.Split(' ', '\t'))
                .Where(w => w[0] == keyword).SelectMany(w => w.Skip(1).Where(x => x != "")).ToArray();
        }

        [Fact]
        public void WmiTablesShowThisMachine()
        {
            XElement section = Run(1);
            string[] indexes = NetworkInterface.GetAllNetworkInterfaces()
                .Select(ni => ni.GetIPProperties().GetIPv4Properties().Index.ToString()).ToArray();
            Assert.Equal(indexes, Rows(section, "Network Adapters").Select(r => (string)r.Attribute("key")));
            Assert.Equal(indexes, Rows(section, "Network Adapter Configuration").Select(r => (string)r.Attribute("key")));

            XElement lo = Rows(section, "IP Addresses").Single(r => Value(r, "Adapter Index") == "1");
            Assert.Equal("127.0.0.1", Value(lo, "IP Address"));
            Assert.Equal("255.0.0.0", Value(lo, "IP Subnet"));

            foreach (var (table, column, keyword) in new[] { ("DNS Servers", "DNS Server", "nameserver"), ("DNS Domain Search Order", "Domain", "search") })
            {
                XElement[] rows = Rows(section, table).Where(r => Value(r, "Adapter Index") == "1").ToArray();
                Assert.Equal(Resolv(keyword), rows.Select(r => Value(r, column)));
                Assert.Equal(rows.Select((r, i) => "1-" + i), rows.Select(r => (string)r.Attribute("key")));
            }
        }

        [Fact]
        public void WritesWellFormedNetworkSection()
        {
            Run(1);
        }

        [Fact]
        public void OutputInMissingFolderReturnsOne()
        {
            Assert.Equal(1, NetworkInfoCollector.Execute(Path.Combine(Path.GetTempPath(), "no-such-dir", "x.xml")));
        }
    }
}
