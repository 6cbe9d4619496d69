// Stand-in for the maker's MT.Framework.Configuration: settings read from an XML file by XmlSerializer.
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace MT.Framework.Configuration
{
    public static class ConfigManager
    {
        /// <summary>
        /// Reads T from the file: its root element, else the first element named like T (a section of a component's file).
        /// </summary>
        public static T ReadConfig<T>(string file)
        {
            var doc = XDocument.Load(file);
            var name = typeof(T).Name;
            var node = doc.Root.Name.LocalName == name ? doc.Root : doc.Root.Descendants(name).FirstOrDefault();
            if (node == null) throw new InvalidDataException(name + " not found in " + file);
            using (var reader = node.CreateReader())
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
