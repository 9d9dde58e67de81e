/*
 * Serves PHP configuration for an IIS or IIS Express installation: the base class's operations run
 * through an IISConfigHelper, and this class adds PHP version selection, registration and site
 * lookup. Two server managers are created together on first use. One serves site editing through
 * CreateVirtualDirectoryHelper and URL lookup; the other, a Microsoft.Web.Administration manager,
 * is wrapped for the helper and, for Express, opens the applicationhost.config under the Express
 * directory. Helper failures are mapped to PhpConfigurationException through RaiseException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudioTools;
using IIS.AdministrationSlim;
using AppHostAdminLibrary;
using Renvilia.PHP.Config.IISExpress;
using Renvilia.PHP.Nodes.Environments.Config;
using PHP.VisualStudio.Configuration.Version;

namespace PHP.VisualStudio.Configuration
{
    public sealed class IISServerConfiguration : PhpBaseConfiguration, IServerConfiguration
    {
        private readonly IisVersion _version;
        private ServerManager _server;
        private ServerManagerWrapper _mgmtUnitWrapper;
        private IISConfigHelper _configHelper;
        private string _site;
        private string _virtualDir;

        public IisVersion Version { get { return _version; } }

        /// <summary>
        /// ProductType is fetched from the version object on every access.
        /// </summary>
        public bool IsExpress { get { return _version.ProductType == 2; } }

        private ServerManager ServerManager { get { EnsureServer(); return _server; } }

        private IISConfigHelper IISConfigHelper { get { return (IISConfigHelper)this.ConfigHelper; } }

        /// <summary>
        /// EnsureServer runs first because the helper is built over _mgmtUnitWrapper, which exists
        /// only once the servers are created; the helper is then kept for later calls.
        /// </summary>
        protected override PhpBaseConfigHelper ConfigHelper
        {
            get 
            {
                EnsureServer();
                if (_configHelper == null)
                {
                    _configHelper = new IISConfigHelper(_mgmtUnitWrapper);
                }
                return _configHelper;
            }
        }

        /// <summary>
        /// Both managers are created only while _server is null, so they are built once and never
        /// replaced. For Express, the configuration path is built from the version's IisDirectory,
        /// so the version must be an IisExpressVersion; otherwise the default
        /// Microsoft.Web.Administration ServerManager is used.
        /// </summary>
        private void EnsureServer()
        {
            if (_server == null)
            {
                _server = new ServerManager(IsExpress);
                // The PHP handlers are read through the configuration API, over the same file.
                var configPath = IsExpress ? Path.Combine(((IisExpressVersion)_version).IisDirectory, "config", "applicationhost.config") : null;
                _mgmtUnitWrapper = new ServerManagerWrapper(configPath != null ? new Microsoft.Web.Administration.ServerManager(configPath) : new Microsoft.Web.Administration.ServerManager(), IsExpress, _site, _virtualDir);
            }
        }

        /// <summary>
        /// Only version is required; site and virtualDir are kept solely to hand to the wrapper in
        /// EnsureServer.
        /// </summary>
        internal IISServerConfiguration(IisVersion version, string site, string virtualDir)
        {
            if (version == null)
                throw new ArgumentNullException("version");

            _version = version;
            _site = site;
            _virtualDir = virtualDir;
        }

        #region IIIServerConfiguration Members

        /// <summary>
        /// RaiseException always throws, so this method only ever returns the helper's own result.
        /// </summary>
        public IList<PHPVersion> GetAllPHPVersions()
        {
            RemoteObjectCollection<PHPVersion> phpVersions = null;
            try
            {
                phpVersions = IISConfigHelper.GetAllPHPVersions();
            }
            catch (FileNotFoundException)
            {
                RaiseException("ErrorPHPIniNotFound");
            }
            catch (InvalidOperationException)
            {
                RaiseException("ErrorPHPIsNotRegistered");
            }
            return phpVersions;
        }

        public void SelectPHPVersion(string phpCgiExe)
        {
            try
            {
                IISConfigHelper.SelectPHPHandler(phpCgiExe);                
            }
            catch (FileLoadException)
            {
                RaiseException("ErrorSomeHandlersLocked");
            }
            catch (FileNotFoundException)
            {
                RaiseException("ErrorPHPIniNotFound");
            }   
            catch (InvalidOperationException)
            {
                RaiseException("ErrorPHPIsNotRegistered");
            }
        }

        public void InstallPHP(string phpExe, bool makeRecommendedPhpIniSettings)
        {
            try
            {
                // The first argument is passed as null and the out value is discarded.
                IISConfigHelper.RegisterPHPWithIIS(null, phpExe, makeRecommendedPhpIniSettings, out _);
            }
            catch (ArgumentException)
            {
                RaiseException("ErrorInvalidPHPExecutablePath");
            }
            catch (FileNotFoundException)
            {
                RaiseException("ErrorNoPHPFilesInDirectory");
            }
            catch (DirectoryNotFoundException)
            {
                RaiseException("ErrorNoExtDirectory");
            }
        }
        #endregion

        /// <summary>
        /// For Express, SetupIisDirectory(false) runs before ServerManager is read, because reading
        /// it may create the managers, which take their configuration path from IisDirectory.
        /// </summary>
        public CreateVirtualDirectoryHelper CreateVirtualDirectoryHelper(string url, string physicalPath, string siteNameSuggestion = null)
        {
            if (this.IsExpress)
                (this._version as IisExpressVersion).SetupIisDirectory(false);
            return new CreateVirtualDirectoryHelper(this.ServerManager, url, physicalPath, siteNameSuggestion);
        }

        public bool TryGetUrlForPath(string rootPath, out string url)
        {
            url = string.Empty;
            var manager = this.ServerManager.GetApplicationHostConfiguration();
            var sitesSection = manager.ConfigFile.GetAdminSection("system.applicationHost/sites", string.Empty);
            if (sitesSection == null)
                throw new InvalidOperationException("Can't find sites section");

            foreach (var site in sitesSection.GetEnumerator())
            {
                foreach(var app in site.GetApplicationEnumerator())
                {
                    foreach(var vdir in app.GetVirtualDirectoryEnumerator())
                    {
                        if (CommonUtils.IsSameDirectory(vdir.Properties["physicalpath"].Value.ToString(), rootPath))
                        {
                            foreach (var binding in site.GetBindingsEnumerator())
                            {
                                var info = new BindingInfo(binding);
                                var path = vdir.Properties["path"].Value.ToString();
                                var port = 0;
                                if (int.TryParse(info.Port, out port))
                                {
                                    var builder = new UriBuilder(info.Protocol, info.HostName, port, path);
                                    url = builder.Uri.ToString();
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
