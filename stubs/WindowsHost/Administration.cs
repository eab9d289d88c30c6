// Stand-in for IIS (Microsoft.Web.Administration), over %windir%/system32/inetsrv/config/applicationHost.config.
// The run state, which IIS does not keep in that file, is a state attribute (absent: Started).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using LanvoTro.Cleaner.Stubs;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting = 0,
        Started = 1,
        Stopping = 2,
        Stopped = 3,
        Unknown = 4
    }

    public sealed class ServerManager : IDisposable
    {
        internal const string ConfigFile = "system32/inetsrv/config/applicationHost.config";
        private readonly XDocument config = Host.Load(ConfigFile, "configuration");

        public ServerManager()
        {
            var applicationHost = config.Root.Element("system.applicationHost");
            Sites = (applicationHost?.Element("sites")?.Elements("site") ?? Enumerable.Empty<XElement>()).Select(e => new Site(e)).ToList();
            ApplicationPools = (applicationHost?.Element("applicationPools")?.Elements("add") ?? Enumerable.Empty<XElement>()).Select(e => new ApplicationPool(e)).ToList();
        }

        public List<Site> Sites { get; }

        public List<ApplicationPool> ApplicationPools { get; }

        /// <summary>
        /// Writes names and auto-start flags.
        /// </summary>
        public void CommitChanges()
        {
            Host.Save(config, ConfigFile);
        }

        public void Dispose()
        {
        }
    }

    public abstract class ConfigurationElement
    {
        protected readonly XElement Element;
        private readonly string loadedName;

        internal ConfigurationElement(XElement element)
        {
            Element = element;
            loadedName = Name;
        }

        public string Name
        {
            get => (string)Element.Attribute("name");
            set => Element.SetAttributeValue("name", value);
        }

        public ObjectState State => (ObjectState)Enum.Parse(typeof(ObjectState), (string)Element.Attribute("state") ?? "Started");

        /// <summary>
        /// Takes effect at once, without CommitChanges, as in IIS.
        /// </summary>
        public void Stop()
        {
            // Stop returns nothing in this stub, while IIS's Site.Stop and ApplicationPool.Stop
            // return the resulting ObjectState.
            Element.SetAttributeValue("state", ObjectState.Stopped);
            var config = Host.Load(ServerManager.ConfigFile, "configuration");
            var stored = config.Descendants(Element.Name).First(e => (string)e.Attribute("name") == loadedName && e.Parent.Name == Element.Parent.Name);
            stored.SetAttributeValue("state", ObjectState.Stopped);
            Host.Save(config, ServerManager.ConfigFile);
        }

        protected bool Flag(string name) => (bool?)Element.Attribute(name) ?? true;
    }

    public sealed class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element)
        {
            Applications = element.Elements("application").Select(a => new Application(a)).ToList();
        }

        public bool ServerAutoStart
        {
            get => Flag("serverAutoStart");
            set => Element.SetAttributeValue("serverAutoStart", value);
        }

        public List<Application> Applications { get; }
    }

    public sealed class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element)
        {
        }

        public bool AutoStart
        {
            get => Flag("autoStart");
            set => Element.SetAttributeValue("autoStart", value);
        }
    }

    public sealed class Application
    {
        internal Application(XElement element)
        {
            VirtualDirectories = element.Elements("virtualDirectory").Select(v => new VirtualDirectory { PhysicalPath = (string)v.Attribute("physicalPath") }).ToList();
        }

        public List<VirtualDirectory> VirtualDirectories { get; }
    }

    public sealed class VirtualDirectory
    {
        /// <summary>
        /// A plain property here: a new path is never written back to the XML, unlike IIS, where
        /// setting PhysicalPath and calling CommitChanges saves it.
        /// </summary>
        public string PhysicalPath { get; set; }
    }
}
