using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Xml.Serialization;

namespace LanvoTro.Cleaner
{
    internal static class XmlSerialization
    {
        /// <summary>
        /// A file already at the path is replaced. The file holds connection strings and passwords,
        /// so it is created readable by Administrators and SYSTEM only, not with the rights it would
        /// inherit from its folder (at a drive root every local user may read).
        /// </summary>
        public static void WriteToXmlFile<T>(string filePath, T objectToWrite)
        {
            var security = new FileSecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
                security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl, AccessControlType.Allow));

            // Windows applies the rights only to a file it creates, so an older file goes first.
            File.Delete(filePath);
            using (var writer = new StreamWriter(new FileStream(filePath, FileMode.Create, FileSystemRights.Write, FileShare.None, 4096, FileOptions.None, security)))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, objectToWrite);
            }
        }
    }
}
