/*
 * Collects independent static Windows helpers that share no state: a MoveFileEx binding with its
 * flags, an administrator check, service lookups by exact name, and HKEY_LOCAL_MACHINE key access
 * in the view matching OS bitness.
 */
using System;
using Microsoft.Win32;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Principal;

namespace LanvoTro.Cleaner
{
    internal static class Helper
    {
        [DllImport("kernel32.dll", EntryPoint = "MoveFileEx", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// Bit flags meant to be OR-combined; DelayUntilReboot | ReplaceExisting passes 5.
        /// </summary>
        [Flags]
        public enum MoveFileFlags
        {
            None = 0,
            ReplaceExisting = 1,
            CopyAllowed = 2,
            DelayUntilReboot = 4,
            WriteThrough = 8,
            CreateHardlink = 16,
            FailIfNotTrackable = 32
        }

        public static bool IsElevated
        {
            get
            {
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static bool IsServiceInstalled(string serviceName)
        {
            // get list of Windows services
            ServiceController[] services = ServiceController.GetServices();

            // try to find service name
            foreach (ServiceController service in services)
            {
                // Ordinary string equality, so a name differing only in case is not found.
                if (service.ServiceName == serviceName)
                    return true;
            }

            return false;
        }

        public static string GetPathOfService(string serviceName)
        {
            // Doubles backslashes and escapes single quotes so the name stays inside the WQL
            // literal; null becomes an empty name.
            string escapedName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name = '" + escapedName + "'"))
            using (ManagementObjectCollection services = searcher.Get())
            {
                foreach (ManagementObject queryObj in services)
                {
                    // Returns the first match's PathName; reaching the end means no service
                    // matched.
                    return queryObj.GetPropertyValue("PathName").ToString();
                }
            }

            return null;
        }

        public static RegistryKey GetRegistryKey(string keyPath, bool writable = false)
        {
            // Picks the 64-bit view on 64-bit Windows so a 32-bit process isn't redirected to
            // WOW6432Node.
            var registryView = System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            var localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView);
            // A null or empty path returns the hive root itself.
            if (!string.IsNullOrEmpty(keyPath))
                return localKey.OpenSubKey(keyPath, writable);
            else
                return localKey;
        }
    }
}
