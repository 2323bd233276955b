// Stand-in for IIS's configuration API (Microsoft.Web.Administration): elements and
// collections kept as XML elements of an applicationHost.config-style file.
namespace Microsoft.Web.Administration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml.Linq;

    public class ConfigurationElement
    {
        internal readonly XElement Element;

        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        public object this[string attributeName]
        {
            // Returns the attribute's raw text, or null when it is absent; the library's indexer
            // returns a typed value, such as a bool for an enabled attribute.
            get { return (string)Element.Attribute(attributeName); }
            set { SetAttributeValue(attributeName, value); }
        }

        public void SetAttributeValue(string attributeName, object value)
        {
            // Any attribute name is written here, while the library checks names against the
            // configuration schema and throws for one it does not know.
            string text = value is bool ? value.ToString().ToLower() : Convert.ToString(value, CultureInfo.InvariantCulture);
            Element.SetAttributeValue(attributeName, text);
        }

        public ConfigurationElement GetChildElement(string elementName)
        {
            return new ConfigurationElement(Child(Element, elementName));
        }

        internal T Get<T>(string attributeName, T defaultValue)
        {
            string text = (string)Element.Attribute(attributeName);
            if (text == null)
                return defaultValue;
            if (typeof(T).IsEnum)
                return (T)Enum.Parse(typeof(T), text);
            if (typeof(T) == typeof(TimeSpan))
                return (T)(object)TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        internal static XElement Child(XElement parent, string elementName)
        {
            XElement child = parent.Element(elementName);
            if (child == null)
            {
                child = new XElement(elementName);
                parent.Add(child);
            }
            return child;
        }
    }

    public class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element) : base(element)
        {
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(Element);
        }
    }

    /// <summary>
    /// The items are the parent's child elements named itemName; keyName is the attribute that
    /// the string indexer matches, which gives null when no item has that key.
    /// </summary>
    public class ConfigurationElementCollectionBase<T> : IEnumerable<T> where T : ConfigurationElement
    {
        internal readonly XElement Parent;
        private readonly string itemName;
        private readonly string keyName;
        private readonly Func<XElement, T> wrap;

        internal ConfigurationElementCollectionBase(XElement parent, string itemName, string keyName, Func<XElement, T> wrap)
        {
            Parent = parent;
            this.itemName = itemName;
            this.keyName = keyName;
            this.wrap = wrap;
        }

        public T this[string key]
        {
            get { return this.FirstOrDefault(x => (string)x.Element.Attribute(keyName) == key); }
        }

        public T CreateElement()
        {
            return wrap(new XElement(itemName));
        }

        public T Add(T element)
        {
            Parent.Add(element.Element);
            return element;
        }

        public void Remove(T element)
        {
            if (element == null)
                throw new ArgumentNullException("element");
            element.Element.Remove();
        }

        public void Clear()
        {
            Parent.Elements(itemName).Remove();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Parent.Elements(itemName).ToList().Select(wrap).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ConfigurationElementCollection : ConfigurationElementCollectionBase<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement parent) : base(parent, "add", "name", e => new ConfigurationElement(e))
        {
        }
    }
}
