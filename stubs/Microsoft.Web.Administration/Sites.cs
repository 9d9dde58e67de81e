// Stand-in for Microsoft.Web.Administration: only the members that the project calls, over the XML of the config file.
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(XElement element) : base(element, "site") { }

        internal override Site CreateItem(XElement element) => new Site(element);

        public Site this[string name] => this.FirstOrDefault(site => string.Equals(site.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Adds a site with the next free id, one binding and a root application whose root virtual
        /// directory maps to the physical path.
        /// </summary>
        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            var site = CreateElement();
            site.Name = name;
            site.Id = this.Select(s => s.Id).DefaultIfEmpty(0).Max() + 1;
            var binding = site.Bindings.CreateElement();
            binding.Protocol = bindingProtocol;
            binding.BindingInformation = bindingInformation;
            site.Bindings.Add(binding);
            site.Applications.Add("/", physicalPath);
            // Neither this Add nor the application and directory Adds below check for an existing
            // name or path, so duplicates are written; the real collections reject a duplicate
            // key.
            return Add(site);
        }
    }

    public sealed class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element) { }

        public string Name { get => GetString("name"); set => SetAttributeValue("name", value); }

        public long Id { get => GetLong("id"); set => SetAttributeValue("id", value); }

        public ApplicationCollection Applications => new ApplicationCollection(Element);

        /// <summary>
        /// Even reading adds a missing bindings child, which a later commit saves; the real class
        /// adds nothing by reading.
        /// </summary>
        public BindingCollection Bindings => new BindingCollection(GetOrAddChild("bindings"));
    }

    public sealed class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(XElement element) : base(element, "application") { }

        internal override Application CreateItem(XElement element) => new Application(element);

        public Application this[string path] => this.FirstOrDefault(app => string.Equals(app.Path, path, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Adds an application whose root virtual directory maps to the physical path.
        /// </summary>
        public Application Add(string path, string physicalPath)
        {
            var application = CreateElement();
            application.Path = path;
            application.VirtualDirectories.Add("/", physicalPath);
            return Add(application);
        }
    }

    public sealed class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element) { }

        public string Path { get => GetString("path"); set => SetAttributeValue("path", value); }

        public string ApplicationPoolName { get => GetString("applicationPool"); set => SetAttributeValue("applicationPool", value); }

        public VirtualDirectoryCollection VirtualDirectories => new VirtualDirectoryCollection(Element);
    }

    public sealed class VirtualDirectoryCollection : ConfigurationElementCollectionBase<VirtualDirectory>
    {
        internal VirtualDirectoryCollection(XElement element) : base(element, "virtualDirectory") { }

        internal override VirtualDirectory CreateItem(XElement element) => new VirtualDirectory(element);

        public VirtualDirectory this[string path] => this.FirstOrDefault(dir => string.Equals(dir.Path, path, StringComparison.OrdinalIgnoreCase));

        public VirtualDirectory Add(string path, string physicalPath)
        {
            var directory = CreateElement();
            directory.Path = path;
            directory.PhysicalPath = physicalPath;
            return Add(directory);
        }
    }

    public sealed class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XElement element) : base(element) { }

        public string Path { get => GetString("path"); set => SetAttributeValue("path", value); }

        public string PhysicalPath { get => GetString("physicalPath"); set => SetAttributeValue("physicalPath", value); }
    }

    public sealed class BindingCollection : ConfigurationElementCollectionBase<Binding>
    {
        internal BindingCollection(XElement element) : base(element, "binding") { }

        internal override Binding CreateItem(XElement element) => new Binding(element);
    }

    /// <summary>
    /// A site binding; for http and https the information reads "ip:port:host".
    /// </summary>
    public sealed class Binding : ConfigurationElement
    {
        internal Binding(XElement element) : base(element) { }

        public string Protocol { get => GetString("protocol"); set => SetAttributeValue("protocol", value); }

        public string BindingInformation { get => GetString("bindingInformation"); set => SetAttributeValue("bindingInformation", value); }

        public bool IsIPPortHostBinding =>
            string.Equals(Protocol, "http", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Protocol, "https", StringComparison.OrdinalIgnoreCase);

        string[] Parts
        {
            get
            {
                var info = BindingInformation;
                var last = info.LastIndexOf(':');
                var middle = last > 0 ? info.LastIndexOf(':', last - 1) : -1;
                return middle < 0 ? null : new[] { info.Substring(0, middle), info.Substring(middle + 1, last - middle - 1), info.Substring(last + 1) };
            }
        }

        /// <summary>
        /// The host name; empty when the binding answers any host.
        /// </summary>
        public string Host => IsIPPortHostBinding ? Parts?[2] ?? string.Empty : string.Empty;

        /// <summary>
        /// The address ("*" or empty is any address) and port, or null when they cannot be read.
        /// </summary>
        public IPEndPoint EndPoint
        {
            get
            {
                var parts = IsIPPortHostBinding ? Parts : null;
                if (parts == null || !int.TryParse(parts[1], out var port))
                    return null;
                var address = parts[0] == "*" || parts[0].Length == 0 ? IPAddress.Any : IPAddress.Parse(parts[0].Trim('[', ']'));
                return new IPEndPoint(address, port);
            }
        }
    }
}
