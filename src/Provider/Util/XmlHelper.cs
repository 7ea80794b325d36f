using System;
using System.Text;
using System.Xml;

namespace Provider.Util
{
    // Writes a collector's report: one root element holding sections, a section tables,
    // a table rows, and a row one element per value, named after the value's type
    // (STR, ASC, DEC) with the column's name as its attribute.
    class XmlHelper
    {
        private XmlWriter writer;
        private int rows;

        public void CreateXml(String path)
        {
            XmlWriterSettings settings = new XmlWriterSettings();
            // false leaves out the byte order mark, so the file starts directly with the XML
            // declaration.
            settings.Encoding = new UTF8Encoding(false);
            settings.Indent = true;
            writer = XmlWriter.Create(path, settings);
            // This root stays open until CloseXml, and WriteEndDocument there also closes any
            // section, table or row left open.
            writer.WriteStartElement("SystemInfo");
        }

        // closes whatever is still open, so the file stays well-formed; nothing to do when CreateXml failed
        public void CloseXml()
        {
            if (writer == null) return;
            writer.WriteEndDocument();
            // Clearing writer makes a second CloseXml do nothing.
            writer.Close();
            writer = null;
        }

        /// <summary>
        /// This and every other writing method needs CreateXml to have succeeded first, since
        /// writer is null before that and after CloseXml.
        /// </summary>
        public void CreateSection(String name)
        {
            writer.WriteStartElement("Section");
            writer.WriteAttributeString("name", name);
        }

        public void CloseSection()
        {
            writer.WriteEndElement();
        }

        public void CreateTable(String name)
        {
            writer.WriteStartElement("Table");
            writer.WriteAttributeString("name", name);
            // Keyless row numbering restarts here, once per table.
            rows = 0;
        }

        public void InsertCols(int count)
        {
            // This must be called before the first row, while the table's start tag is still open;
            // XmlWriter throws InvalidOperationException for an attribute written later.
            writer.WriteAttributeString("cols", count.ToString());
        }

        public void CloseTable()
        {
            writer.WriteEndElement();
        }

        // a row without a key of its own is keyed by its number in the table, from 1
        public void CreateRow()
        {
            CreateRow((++rows).ToString());
        }

        public void CreateRow(String key)
        {
            writer.WriteStartElement("Row");
            writer.WriteAttributeString("key", key);
        }

        public void CloseRow()
        {
            writer.WriteEndElement();
        }

        public void InsertSTR(String name, String value)
        {
            InsertValue("STR", name, value);
        }

        public void InsertASC(String name, String value)
        {
            InsertValue("ASC", name, value);
        }

        public void InsertDEC(String name, int value)
        {
            InsertValue("DEC", name, value.ToString());
        }

        // a null value gives an empty element
        private void InsertValue(String type, String name, String value)
        {
            writer.WriteStartElement(type);
            writer.WriteAttributeString("name", name);
            // WriteString escapes markup characters such as < and &.
            writer.WriteString(value);
            writer.WriteEndElement();
        }
    }
}
