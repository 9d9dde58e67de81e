// Stand-in for the IIS administration COM library: only the members that the project calls, over the XML of the config file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace AppHostAdminLibrary
{
    public interface IAppHostElement
    {
        string Name { get; }

        /// <summary>
        /// The element's default collection: applications of a site, virtual directories of an
        /// application, bindings, pools.
        /// </summary>
        IAppHostElementCollection Collection { get; }

        IAppHostChildElementCollection ChildElements { get; }

        IAppHostPropertyCollection Properties { get; }
    }

    public interface IAppHostElementCollection
    {
        uint Count { get; }

        IAppHostElement this[object index] { get; }

        IAppHostElement CreateNewElement(string elementName);

        /// <summary>
        /// Adds the element at the given item position; -1 appends it.
        /// </summary>
        void AddElement(IAppHostElement element, int position);
    }

    public interface IAppHostChildElementCollection
    {
        IAppHostElement this[object index] { get; }
    }

    public interface IAppHostPropertyCollection
    {
        IAppHostProperty this[object index] { get; }
    }

    public interface IAppHostProperty
    {
        string Name { get; }

        /// <summary>
        /// A whole number as <see cref="int"/>, true/false as <see cref="bool"/>, otherwise the text;
        /// an attribute that is not set reads as an empty string.
        /// </summary>
        object Value { get; set; }
    }

    /// <summary>
    /// Elements over the XML of the configuration file.
    /// </summary>
    internal sealed class XmlAppHostElement : IAppHostElement, IAppHostElementCollection, IAppHostChildElementCollection, IAppHostPropertyCollection
    {
        static readonly Dictionary<string, string> s_itemNames = new Dictionary<string, string>
        {
            { "sites", "site" },
            { "site", "application" },
            { "application", "virtualDirectory" },
            { "bindings", "binding" },
        };

        internal readonly XElement Element;

        public XmlAppHostElement(XElement element)
        {
            Element = element;
        }

        public string Name => Element.Name.LocalName;

        string ItemName => s_itemNames.TryGetValue(Name, out var name) ? name : "add";

        IEnumerable<XElement> Items => Element.Elements(ItemName);

        public IAppHostElementCollection Collection => this;

        public IAppHostChildElementCollection ChildElements => this;

        public IAppHostPropertyCollection Properties => this;

        public uint Count => (uint)Items.Count();

        IAppHostElement IAppHostElementCollection.this[object index] => new XmlAppHostElement(Items.ElementAt(Convert.ToInt32(index)));

        IAppHostElement IAppHostChildElementCollection.this[object index]
        {
            get
            {
                var name = (string)index;
                var child = Element.Element(name);
                if (child == null)
                {
                    child = new XElement(name);
                    Element.Add(child);
                }
                return new XmlAppHostElement(child);
            }
        }

        IAppHostProperty IAppHostPropertyCollection.this[object index] => new Property(Element, (string)index);

        public IAppHostElement CreateNewElement(string elementName) => new XmlAppHostElement(new XElement(elementName));

        public void AddElement(IAppHostElement element, int position)
        {
            var added = ((XmlAppHostElement)element).Element;
            var items = Items.ToList();
            if (position >= 0 && position < items.Count)
                items[position].AddBeforeSelf(added);
            else
                Element.Add(added);
        }

        sealed class Property : IAppHostProperty
        {
            readonly XElement _element;

            public Property(XElement element, string name)
            {
                _element = element;
                // Attribute names are matched without case, as "Id" and "id" name the same one.
                Name = element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))?.Name.LocalName ?? name;
            }

            public string Name { get; }

            public object Value
            {
                get
                {
                    var text = (string)_element.Attribute(Name) ?? string.Empty;
                    if (int.TryParse(text, out var number))
                        return number;
                    if (bool.TryParse(text, out var flag))
                        return flag;
                    return text;
                }
                set
                {
                    _element.SetAttributeValue(Name, value is bool b ? (b ? "true" : "false") : Convert.ToString(value));
                }
            }
        }
    }
}
