// Stand-in for the Service Control Manager (System.ServiceProcess), over %windir%/system32/services.xml.
using System;
using System.Linq;
using System.Xml.Linq;
using LanvoTro.Cleaner.Stubs;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public enum ServiceStartMode
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4
    }

    public class ServiceController : IDisposable
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status
        {
            get
            {
                var status = (string)Find(Host.Load(Host.ServicesFile, "services")).Attribute("status");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), status);
            }
        }

        /// <summary>
        /// The status is set to Stopped at once, while the real ServiceController only asks the
        /// service to stop, so its Status can show StopPending for a while.
        /// </summary>
        public void Stop()
        {
            var services = Host.Load(Host.ServicesFile, "services");
            Find(services).SetAttributeValue("status", ServiceControllerStatus.Stopped);
            Host.Save(services, Host.ServicesFile);
        }

        public static ServiceController[] GetServices()
        {
            return Host.Load(Host.ServicesFile, "services").Root.Elements("service")
                .Select(s => new ServiceController((string)s.Attribute("name"))).ToArray();
        }

        public void Dispose()
        {
        }

        private XElement Find(XDocument services)
        {
            return Host.Service(services, ServiceName) ?? throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
        }
    }
}
