// Stand-in for IIS's configuration API (Microsoft.Web.Administration): sites as
// <sites><site> elements with their applications and bindings.
namespace Microsoft.Web.Administration
{
    using System;
    using System.Linq;
    using System.Xml.Linq;

    public class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(XElement parent) : base(parent, "site", "name", e => new Site(e))
        {
        }

        public Site Add(string name, string physicalPath, int port)
        {
            return Add(name, "http", "*:" + port + ":", physicalPath);
        }

        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            int id = this.Select(x => x.Get("id", 0)).DefaultIfEmpty(0).Max() + 1;
            Site site = Add(CreateElement());
            site.SetAttributeValue("name", name);
            site.SetAttributeValue("id", id);
            site.Applications.Add("/", physicalPath);
            site.Bindings.Add(bindingInformation, bindingProtocol);
            return site;
        }

        public Site Add(string name, string bindingInformation, string physicalPath, byte[] certificateHash)
        {
            Site site = Add(name, "https", bindingInformation, physicalPath);
            site.Bindings.First().SetAttributeValue("certificateHash", BitConverter.ToString(certificateHash).Replace("-", ""));
            return site;
        }
    }

    public class Site : StartableElement
    {
        internal Site(XElement element) : base(element)
        {
        }

        public bool ServerAutoStart
        {
            get { return Get("serverAutoStart", true); }
            set { SetAttributeValue("serverAutoStart", value); }
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(Element); }
        }

        public BindingCollection Bindings
        {
            get { return new BindingCollection(Child(Element, "bindings")); }
        }
    }

    public class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(XElement parent) : base(parent, "application", "path", e => new Application(e))
        {
        }

        public Application Add(string path, string physicalPath)
        {
            Application application = Add(CreateElement());
            application.SetAttributeValue("path", path);
            application.Element.Add(new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath)));
            return application;
        }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element)
        {
        }

        public string Path
        {
            get { return Get("path", ""); }
        }

        public string ApplicationPoolName
        {
            get { return Get("applicationPool", ""); }
            set { SetAttributeValue("applicationPool", value); }
        }

        public string EnabledProtocols
        {
            get { return Get("enabledProtocols", "http"); }
            set { SetAttributeValue("enabledProtocols", value); }
        }
    }

    public class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        internal BindingCollection(XElement parent) : base(parent, "binding", "bindingInformation", e => new Binding(e))
        {
        }

        public Binding Add(string bindingInformation, string bindingProtocol)
        {
            Binding binding = Add(CreateElement());
            binding.SetAttributeValue("protocol", bindingProtocol);
            binding.SetAttributeValue("bindingInformation", bindingInformation);
            return binding;
        }
    }

    public class Binding : ConfigurationElement
    {
        /// <summary>
        /// Exposes no Protocol, BindingInformation or CertificateHash properties, unlike the
        /// library's Binding; the values are reached only through the string indexer.
        /// </summary>
        internal Binding(XElement element) : base(element)
        {
        }
    }
}
