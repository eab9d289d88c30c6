/*
 * Changes a Windows service's start mode through WMI. It finds the service's Win32_Service
 * instance with a WQL query on the escaped service name, then invokes ChangeStartMode with the
 * enum's name, such as Automatic, as the argument.
 */
using System;
using System.Management;
using System.ServiceProcess;

namespace LanvoTro.Cleaner
{
    internal static class ServiceHelper
    {
        /// <summary>
        /// ServiceController cannot change the start mode, so it is changed through WMI. A non-zero
        /// result of Win32_Service.ChangeStartMode throws.
        /// </summary>
        public static void ChangeStartMode(ServiceController svc, ServiceStartMode mode)
        {
            // Backslashes are doubled before quotes are escaped, so a name like a'b becomes a\'b
            // inside the single-quoted WQL literal. In the other order, the backslash just added
            // before the quote would be doubled too.
            var escapedName = svc.ServiceName.Replace("\\", "\\\\").Replace("'", "\\'");
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Service WHERE Name = '" + escapedName + "'"))
            using (var services = searcher.Get())
            {
                // When no service matches, the loop never runs and nothing is thrown.
                foreach (ManagementObject service in services)
                {
                    var result = Convert.ToUInt32(service.InvokeMethod("ChangeStartMode", new object[] { mode.ToString() }));
                    if (result != 0)
                        throw new InvalidOperationException($"ChangeStartMode of {svc.ServiceName} returned {result}");
                }
            }
        }
    }
}
