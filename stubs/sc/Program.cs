// Stand-in for sc.exe: `sc delete <name>` removes the service from %windir%/system32/services.xml.
using System;

namespace LanvoTro.Cleaner.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Handles only `delete <name>`; the real sc.exe also takes other commands such as
            // query, start and stop.
            if (args.Length != 2 || !args[0].Equals("delete", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("USAGE: sc delete [service name]");
                return 1;
            }

            var services = Host.Load(Host.ServicesFile, "services");
            var service = Host.Service(services, args[1]);
            if (service == null)
            {
                Console.WriteLine("[SC] OpenService FAILED 1060:");
                Console.WriteLine("The specified service does not exist as an installed service.");
                return 1060;
            }

            service.Remove();
            Host.Save(services, Host.ServicesFile);
            Console.WriteLine("[SC] DeleteService SUCCESS");
            return 0;
        }
    }
}
