// Stand-in for Microsoft.Web.Administration: only the members that the project calls, over the XML of the config file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// One element of the configuration file; attributes are read and written as strings.
    /// </summary>
    public class ConfigurationElement
    {
        internal XElement Element { get; private set; }

        internal ConfigurationElement(XElement element)
        {
            Element = element;
        }

        public object this[string attributeName]
        {
            get => GetAttributeValue(attributeName);
            set => SetAttributeValue(attributeName, value);
        }

        /// <summary>
        /// The attribute's text, or null when the element does not set it.
        /// </summary>
        public object GetAttributeValue(string attributeName) => (string)Element.Attribute(attributeName);

        public void SetAttributeValue(string attributeName, object value)
        {
            Element.SetAttributeValue(attributeName, value is bool b ? (b ? "true" : "false") : value?.ToString());
        }

        internal string GetString(string name, string defaultValue = "") => (string)Element.Attribute(name) ?? defaultValue;

        internal long GetLong(string name) => long.TryParse((string)Element.Attribute(name), out var value) ? value : 0;

        internal bool GetBool(string name, bool defaultValue) => bool.TryParse((string)Element.Attribute(name), out var value) ? value : defaultValue;

        internal TEnum GetEnum<TEnum>(string name, TEnum defaultValue) where TEnum : struct
            => Enum.TryParse((string)Element.Attribute(name), true, out TEnum value) ? value : defaultValue;

        internal XElement GetOrAddChild(string elementName)
        {
            var child = Element.Element(elementName);
            if (child == null)
            {
                child = new XElement(elementName);
                Element.Add(child);
            }
            return child;
        }

        /// <summary>
        /// The item element names of the collections that do not use &lt;add&gt;.
        /// </summary>
        static readonly Dictionary<string, string> s_itemNames = new Dictionary<string, string>
        {
            { "fastCgi", "application" },
            { "environmentVariables", "environmentVariable" },
        };

        static ConfigurationElementCollection CreateCollection(XElement element)
            => new ConfigurationElementCollection(element, s_itemNames.TryGetValue(element.Name.LocalName, out var itemName) ? itemName : "add");

        /// <summary>
        /// The items of this element (its &lt;add&gt; elements, or &lt;application&gt; of fastCgi ...).
        /// </summary>
        public ConfigurationElementCollection GetCollection() => CreateCollection(Element);

        public ConfigurationElementCollection GetCollection(string collectionName) => CreateCollection(GetOrAddChild(collectionName));

        /// <summary>
        /// Removes the element from the file (kept in memory until committed).
        /// </summary>
        public void Delete()
        {
            Element.Remove();
        }
    }

    /// <summary>
    /// The items of a configuration collection: the child elements with the item name, in file order.
    /// </summary>
    public abstract class ConfigurationElementCollectionBase<T> : ConfigurationElement, IEnumerable<T> where T : ConfigurationElement
    {
        readonly string _itemName;

        internal ConfigurationElementCollectionBase(XElement element, string itemName)
            : base(element)
        {
            _itemName = itemName;
        }

        internal abstract T CreateItem(XElement element);

        IEnumerable<XElement> Items => Element.Elements(_itemName);

        public int Count => Items.Count();

        public T this[int index] => CreateItem(Items.ElementAt(index));

        public T CreateElement() => CreateItem(new XElement(_itemName));

        public T CreateElement(string elementTagName) => CreateItem(new XElement(elementTagName));

        public T Add(T element)
        {
            Element.Add(element.Element);
            return element;
        }

        /// <summary>
        /// Puts the element at the given position among the items.
        /// </summary>
        public T AddAt(int index, T element)
        {
            var items = Items.ToList();
            if (index < items.Count)
                items[index].AddBeforeSelf(element.Element);
            else
                Element.Add(element.Element);
            return element;
        }

        public void Remove(T element) => element.Delete();

        public void Clear() => Items.Remove();

        /// <summary>
        /// Enumerates a snapshot, so items may be deleted while enumerating.
        /// </summary>
        public IEnumerator<T> GetEnumerator() => Items.ToList().Select(CreateItem).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ConfigurationElementCollection : ConfigurationElementCollectionBase<ConfigurationElement>
    {
        internal ConfigurationElementCollection(XElement element, string itemName)
            : base(element, itemName)
        {
        }

        internal override ConfigurationElement CreateItem(XElement element) => new ConfigurationElement(element);
    }

    public sealed class ConfigurationSection : ConfigurationElement
    {
        internal ConfigurationSection(XElement element)
            : base(element)
        {
        }
    }
}
