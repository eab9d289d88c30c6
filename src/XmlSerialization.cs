using System.IO;
using System.Xml.Serialization;

namespace LanvoTro.Cleaner
{
    internal static class XmlSerialization
    {
        /// <summary>
        /// A file already at the path is replaced.
        /// </summary>
        public static void WriteToXmlFile<T>(string filePath, T objectToWrite)
        {
            using (var writer = new StreamWriter(filePath, false))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, objectToWrite);
            }
        }
    }
}
