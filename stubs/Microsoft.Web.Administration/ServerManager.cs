// Stand-in for Microsoft.Web.Administration: only the members that the project calls, over the XML of the config file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Reads applicationHost.config on first use and keeps the changes in memory until
    /// <see cref="CommitChanges"/> writes them back.
    /// </summary>
    public class ServerManager : IDisposable
    {
        readonly string _path;
        readonly Dictionary<string, object> _metadata = new Dictionary<string, object>();
        XDocument _document;

        /// <summary>
        /// The machine's web server configuration.
        /// </summary>
        public ServerManager()
            : this(Environment.ExpandEnvironmentVariables(@"%windir%\System32\inetsrv\config\applicationHost.config"))
        {
        }

        public ServerManager(string applicationHostConfigurationPath)
        {
            _path = applicationHostConfigurationPath ?? throw new ArgumentNullException(nameof(applicationHostConfigurationPath));
        }

        XElement Root => (_document ?? (_document = XDocument.Load(_path, LoadOptions.PreserveWhitespace))).Root;

        XElement GetSectionElement(XElement parent, string sectionPath)
        {
            var element = parent;
            foreach (var name in sectionPath.Split('/'))
            {
                var child = element.Element(name);
                if (child == null)
                {
                    child = new XElement(name);
                    element.Add(child);
                }
                element = child;
            }
            return element;
        }

        internal XElement GetSection(string sectionPath, string locationPath)
        {
            if (string.IsNullOrEmpty(locationPath))
                return GetSectionElement(Root, sectionPath);

            var location = Root.Elements("location").FirstOrDefault(l => string.Equals((string)l.Attribute("path"), locationPath, StringComparison.OrdinalIgnoreCase));
            if (location == null)
            {
                location = new XElement("location", new XAttribute("path", locationPath), new XAttribute("overrideMode", "Allow"));
                Root.Add(location);
            }
            return GetSectionElement(location, sectionPath);
        }

        public SiteCollection Sites => new SiteCollection(GetSection("system.applicationHost/sites", null));

        public ApplicationPoolCollection ApplicationPools => new ApplicationPoolCollection(GetSection("system.applicationHost/applicationPools", null));

        public Configuration GetApplicationHostConfiguration() => new Configuration(this);

        /// <summary>
        /// Kept for the caller; the file itself is not affected.
        /// </summary>
        public void SetMetadata(string metadataType, object value) => _metadata[metadataType] = value;

        /// <summary>
        /// Writes the file with every change made since it was read.
        /// </summary>
        public void CommitChanges()
        {
            if (_document != null)
                _document.Save(_path, SaveOptions.DisableFormatting);
        }

        public void Dispose()
        {
            _document = null;
        }
    }

    public sealed class Configuration
    {
        readonly ServerManager _owner;

        internal Configuration(ServerManager owner)
        {
            _owner = owner;
        }

        public ConfigurationSection GetSection(string sectionPath) => GetSection(sectionPath, null);

        /// <summary>
        /// The section of a location (<c>site/path</c>) in the file, added when missing.
        /// </summary>
        public ConfigurationSection GetSection(string sectionPath, string locationPath) => new ConfigurationSection(_owner.GetSection(sectionPath, locationPath));
    }
}
