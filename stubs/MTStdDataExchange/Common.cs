// Stand-in for the maker's MTStdDataExchange.Common: the XML file and string conversions behind DataInput and DataOutput.
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace MTStdDataExchange.Common
{
    public static class MTStdXml
    {
        public static T Read<T>(string file)
        {
            using (var reader = XmlReader.Create(file))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static T ReadFrom<T>(string xml)
        {
            using (var reader = new StringReader(xml))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        public static void Write<T>(string file, T data)
        {
            var dir = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            using (var writer = new StreamWriter(file, false, new UTF8Encoding(false)))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, data);
            }
        }

        public static string WriteTo<T>(T data)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, data);
                return writer.ToString();
            }
        }
    }
}
