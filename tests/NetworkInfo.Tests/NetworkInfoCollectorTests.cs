using System.IO;
using System.Linq;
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
