// Stand-in for IIS's configuration API (Microsoft.Web.Administration): the server is the
// applicationHost.config-style XML file named by APPHOST_CONFIG, on this machine for every host.
namespace Microsoft.Web.Administration
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped
    }

    /// <summary>
    /// A site or pool: its state is kept in the file, and one without a state is Started.
    /// </summary>
    public class StartableElement : ConfigurationElement
    {
        internal StartableElement(XElement element) : base(element)
        {
        }

        public string Name
        {
            get { return Get("name", ""); }
        }

        public ObjectState State
        {
            get { return Get("state", ObjectState.Started); }
        }

        /// <summary>
        /// Only writes a state attribute; the library starts the live object and returns its state.
        /// </summary>
        public void Start()
        {
            SetAttributeValue("state", ObjectState.Started);
        }

        public void Stop()
        {
            SetAttributeValue("state", ObjectState.Stopped);
        }
    }

    public class ServerManager
    {
        private readonly string path;
        private readonly XDocument document;

        public ServerManager()
        {
            // Unlike the library, which opens the machine's applicationHost.config, this reads the
            // file named by APPHOST_CONFIG or applicationHost.config in the working directory.
            path = Environment.GetEnvironmentVariable("APPHOST_CONFIG");
            if (String.IsNullOrEmpty(path))
                path = "applicationHost.config";
            document = File.Exists(path) ? XDocument.Load(path) : new XDocument(new XElement("configuration"));
        }

        public static ServerManager OpenRemote(string serverName)
        {
            // Ignores serverName and opens the same local file; the library connects to the named
            // machine.
            return new ServerManager();
        }

        private XElement ApplicationHost
        {
            get { return ConfigurationElement.Child(document.Root, "system.applicationHost"); }
        }

        public SiteCollection Sites
        {
            get { return new SiteCollection(ConfigurationElement.Child(ApplicationHost, "sites")); }
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get { return new ApplicationPoolCollection(ConfigurationElement.Child(ApplicationHost, "applicationPools")); }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(document.Root);
        }

        public void CommitChanges()
        {
            document.Save(path);
        }
    }

    public class Configuration
    {
        private readonly XElement root;

        internal Configuration(XElement root)
        {
            this.root = root;
        }

        /// <summary>
        /// Finds or makes the section under &lt;location path="locationPath"&gt;, one element for
        /// each '/'-separated part of sectionPath.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement location = root.Elements("location").FirstOrDefault(x => (string)x.Attribute("path") == locationPath);
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath));
                root.Add(location);
            }
            foreach (string part in sectionPath.Split('/'))
                location = ConfigurationElement.Child(location, part);
            return new ConfigurationSection(location);
        }
    }
}
