// Stand-in for WMI (System.Management): Win32_Service over %windir%/system32/services.xml and
// Win32_Product over %windir%/installer/products.xml.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using LanvoTro.Cleaner.Stubs;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        /// <summary>
        /// Answers SELECT * FROM class WHERE property = 'value' or LIKE 'pattern' (% and _).
        /// </summary>
        public ManagementObjectCollection Get()
        {
            // Only SELECT * with a single = or LIKE condition is accepted, whereas WMI's WQL also
            // allows property lists, AND, OR and other operators.
            var match = Regex.Match(query, @"^SELECT \* FROM (\w+) WHERE (\w+) (=|LIKE) '((?:[^'\\]|\\.)*)'$", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ArgumentException("Invalid query: " + query);
            var value = Regex.Replace(match.Groups[4].Value, @"\\(.)", "$1");
            // Square-bracket character sets of WQL LIKE are matched as literal text here, since
            // Regex.Escape escapes the brackets.
            var pattern = match.Groups[3].Value == "="
                ? Regex.Escape(value)
                : Regex.Escape(value).Replace("%", ".*").Replace("_", ".");
            var wmiClass = match.Groups[1].Value;
            var objects = ManagementObject.Store(wmiClass).Root.Elements()
                .Where(e => Regex.IsMatch((string)e.Attribute(ManagementObject.AttributeOf(match.Groups[2].Value)) ?? "", "^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline))
                .Select(e => new ManagementObject(wmiClass, e));
            return new ManagementObjectCollection(objects);
        }

        // The stand-in holds no WMI connection: there is nothing to release.
        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : List<ManagementObject>, IDisposable
    {
        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects) : base(objects)
        {
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly string wmiClass;
        private readonly XElement instance;

        internal ManagementObject(string wmiClass, XElement instance)
        {
            this.wmiClass = wmiClass;
            this.instance = instance;
        }

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName)
        {
            // Every property comes back as a string or null, while WMI returns typed values such
            // as UInt32 or Boolean.
            return (string)instance.Attribute(AttributeOf(propertyName));
        }

        /// <summary>
        /// Returns the method's result, 0 for success.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            var store = Store(wmiClass);
            var current = Find(store) ?? throw new InvalidOperationException("Not found");
            if (wmiClass.Equals("Win32_Service", StringComparison.OrdinalIgnoreCase) && methodName == "ChangeStartMode")
                current.SetAttributeValue("startMode", args[0]);
            else if (wmiClass.Equals("Win32_Product", StringComparison.OrdinalIgnoreCase) && methodName == "Uninstall")
                current.Remove();
            else
                throw new ArgumentException("Method not found: " + methodName);
            Save(store);
            // This always reports 0, where WMI returns the method's own error code when the call
            // fails.
            return 0u;
        }

        /// <summary>
        /// Removes the instance when it is still there.
        /// </summary>
        public void Delete()
        {
            var store = Store(wmiClass);
            Find(store)?.Remove();
            Save(store);
        }

        internal static XDocument Store(string wmiClass)
        {
            return Host.Load(FileOf(wmiClass), "root");
        }

        /// <summary>
        /// The stored attribute of a property is its name with a lower-case first letter.
        /// </summary>
        internal static string AttributeOf(string propertyName)
        {
            return char.ToLowerInvariant(propertyName[0]) + propertyName.Substring(1);
        }

        private static string FileOf(string wmiClass)
        {
            switch (wmiClass.ToLowerInvariant())
            {
                case "win32_service":
                    return Host.ServicesFile;
                case "win32_product":
                    return "installer/products.xml";
                default:
                    throw new ArgumentException("Invalid class: " + wmiClass);
            }
        }

        private XElement Find(XDocument store)
        {
            return store.Root.Elements().FirstOrDefault(e => (string)e.Attribute("name") == (string)instance.Attribute("name"));
        }

        private void Save(XDocument store)
        {
            Host.Save(store, FileOf(wmiClass));
        }
    }
}
