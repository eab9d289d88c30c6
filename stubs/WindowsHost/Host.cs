// Stand-in support: where the Windows stand-ins keep their state, %windir% or /Windows.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace LanvoTro.Cleaner.Stubs
{
    internal static class Host
    {
        public const string ServicesFile = "system32/services.xml";

        public static string PathOf(string file)
        {
            var windir = Environment.GetEnvironmentVariable("windir");
            return Path.Combine(string.IsNullOrEmpty(windir) ? "/Windows" : windir, file);
        }

        /// <summary>
        /// A missing file reads as an empty document.
        /// </summary>
        public static XDocument Load(string file, string root)
        {
            var path = PathOf(file);
            return File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement(root));
        }

        public static void Save(XDocument document, string file)
        {
            var path = PathOf(file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            document.Save(path);
        }

        /// <summary>
        /// Service names are compared as Windows does, ignoring case.
        /// </summary>
        public static XElement Service(XDocument services, string name)
        {
            return services.Root.Elements("service").FirstOrDefault(s => string.Equals((string)s.Attribute("name"), name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
