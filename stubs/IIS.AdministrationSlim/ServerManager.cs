// Stand-in for the IIS administration COM library: only the members that the project calls, over the XML of the config file.
using System;
using System.IO;
using System.Xml.Linq;
using AppHostAdminLibrary;

namespace IIS.AdministrationSlim
{
    /// <summary>
    /// The applicationHost.config of the machine's web server, or of the user's lightweight web
    /// server (Documents\IISExpress\config).
    /// </summary>
    public sealed class ServerManager
    {
        readonly string _path;
        AppHostConfigManager _configuration;

        public ServerManager(bool isExpress)
        {
            _path = isExpress
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "IISExpress", "config", "applicationhost.config")
                : Environment.ExpandEnvironmentVariables(@"%windir%\System32\inetsrv\config\applicationHost.config");
        }

        /// <summary>
        /// Reads the file on first use; later calls give the same, possibly changed, configuration.
        /// </summary>
        public AppHostConfigManager GetApplicationHostConfiguration()
            => _configuration ?? (_configuration = new AppHostConfigManager(XDocument.Load(_path, LoadOptions.PreserveWhitespace)));

        /// <summary>
        /// Writes the configuration back when it was marked dirty.
        /// </summary>
        public void CommitChanges()
        {
            if (_configuration != null && _configuration.IsDirty)
            {
                _configuration.Document.Save(_path, SaveOptions.DisableFormatting);
                _configuration.IsDirty = false;
            }
        }
    }

    public sealed class AppHostConfigManager
    {
        internal readonly XDocument Document;
        internal bool IsDirty;

        internal AppHostConfigManager(XDocument document)
        {
            Document = document;
            ConfigFile = new AppHostConfigFile(document);
        }

        public AppHostConfigFile ConfigFile { get; }

        public void SetDirty() => IsDirty = true;
    }

    public sealed class AppHostConfigFile
    {
        readonly XDocument _document;

        internal AppHostConfigFile(XDocument document)
        {
            _document = document;
        }

        /// <summary>
        /// The section at a path such as "system.applicationHost/sites", or null when the file has
        /// none. Only the root (empty) configuration path is read.
        /// </summary>
        public IAppHostElement GetAdminSection(string sectionName, string configPath)
        {
            var element = _document.Root;
            foreach (var name in sectionName.Split('/'))
            {
                element = element.Element(name);
                if (element == null)
                    return null;
            }
            return new XmlAppHostElement(element);
        }
    }
}
