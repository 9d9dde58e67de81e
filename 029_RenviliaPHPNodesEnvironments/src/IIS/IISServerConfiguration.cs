/*
 * Wraps one IIS or IIS Express installation, optionally scoped to a site and virtual path, and
 * exposes PHP handler registration, PHP config lookup, port, HTTPS binding and URL queries over
 * its applicationHost.config. The static GetConfig and GetConfigAsync load the version object
 * through IISVersionHelper. GetSiteConfig and GetSiteConfigAsync build a new instance of the same
 * product type, scoped to a site. The ServerManager and IISConfigHelper are built together,
 * lazily, by Initialize on first access to either property, and Refresh rebuilds them. Many public
 * methods turn known exception types into RaiseException calls with a resource key, or return a
 * fallback value.
 */
using Renvilia.PHP.Config.IISExpress;
using Renvilia.PHP.Nodes.Environments.Config;
using Renvilia.PHP.Nodes.Environments.IIS.VersionManager;
using Microsoft.Web.Administration;
using Microsoft.Win32;
using Renvilia.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

#nullable enable

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    sealed class IISServerConfiguration : PhpBaseConfiguration
    {
        /// <summary>
        /// Version object for the chosen product; IsExpress treats a null value as not Express.
        /// </summary>
        private readonly IisVersion _version;
        /// <summary>
        /// Both scope fields are null for instances from the public static GetConfig methods and
        /// are handed unchanged to ServerManagerWrapper.
        /// </summary>
        private readonly string? _siteName;
        private readonly string? _virtualPath;
        private ServerManager? _server;
        private IISConfigHelper? _configHelper;
        /// <summary>
        /// Cached once it is non-empty; Initialize and Refresh never clear it, so the first path
        /// found is kept for the object's lifetime.
        /// </summary>
        private string? _applicationHostConfigPath;

        public string InstallPath => _version.InstallPath;
        /// <summary>
        /// Full path to the executable
        /// </summary>
        public string ExecutablePath => Path.Combine(InstallPath, "iisexpress.exe");

        public string ApplicationHostConfigPath
        {
            get
            {
                // An empty result is not cached, so the lookup runs again on the next read.
                if (string.IsNullOrEmpty(_applicationHostConfigPath))
                {
                    if (IsExpress)
                    {
                        // The Express path comes from the Visual Studio local IIS service (the
                        // solution-level config file), so the call is marshaled to the UI thread.
                        _applicationHostConfigPath = ShellUtils.GetUIThread().Invoke(() => IISWebServerUtils.GetIisExpressHostConfigPath());
                    }
                    else
                    {
                        // Full IIS always uses the machine-wide file under the Windows directory.
                        _applicationHostConfigPath = Environment.ExpandEnvironmentVariables(@"%windir%\System32\inetsrv\config\applicationHost.config");
                    }
                }
                return _applicationHostConfigPath!;
            }
        }

        public bool IsExpress => _version is not null && _version.ProductType == (uint)IisProductType.IisExpress;

        /// <summary>
        /// Lazy accessor: the first read runs Initialize, which sets this field and _server
        /// together. If Initialize throws, the exception reaches the caller and the next read tries
        /// again.
        /// </summary>
        private IISConfigHelper IISConfigHelper
        {
            get
            {
                if (_configHelper is null)
                    Initialize();
                return _configHelper!;
            }
        }

        /// <summary>
        /// Shares the lazy path with IISConfigHelper, so reading either property sets up both.
        /// </summary>
        private ServerManager ServerManager
        {
            get
            {
                if (_server is null)
                    Initialize();
                return _server!;
            }
        }

        protected override PhpBaseConfigHelper ConfigHelper => IISConfigHelper;

        /// <summary>
        /// Returns null only when IIS Express is requested and its version object cannot be
        /// created; for full IIS, the result of CreateIISObject is passed on as is.
        /// </summary>
        private static IISServerConfiguration? GetConfig(bool iisExpress, string? siteName, string? virtualPath)
        {
            var instance = IISVersionHelper.CreateIISObject(iisExpress ? IisProductType.IisExpress : IisProductType.Iis);

            if (iisExpress && instance is null) //If IIS Express version CANNOT be loaded
                return null;

            return new IISServerConfiguration(instance, siteName, virtualPath);
        }

        /// <summary>
        /// Async twin of GetConfig with the same null rule.
        /// </summary>
        private static async Task<IISServerConfiguration?> GetConfigAsync(bool iisExpress, string? siteName, string? virtualPath)
        {
            var instance = await IISVersionHelper.CreateIISObjectAsync(iisExpress ? IisProductType.IisExpress : IisProductType.Iis);

            if (iisExpress && instance is null) //If IIS Express version CANNOT be loaded
                return null;

            return new IISServerConfiguration(instance, siteName, virtualPath);
        }

        public static IISServerConfiguration? GetConfig(bool requireIISExpressPhp) => GetConfig(requireIISExpressPhp, null, null);

        /// <summary>
        /// The site path is applicationPath followed directly by virtualPath, so "/app" and "/sub"
        /// give "/app/sub" before the trailing slash check.
        /// </summary>
        public IISServerConfiguration? GetSiteConfig(string siteName, string applicationPath, string virtualPath)
            => GetConfig(IsExpress, siteName, PathUtils.EnsureNoTrailingSlash(applicationPath + virtualPath));

        public static Task<IISServerConfiguration?> GetConfigAsync(bool requireIISExpressPhp) => GetConfigAsync(requireIISExpressPhp, null, null);

        public Task<IISServerConfiguration?> GetSiteConfigAsync(string siteName, string applicationPath, string virtualPath)
            => GetConfigAsync(IsExpress, siteName, PathUtils.EnsureNoTrailingSlash(applicationPath + virtualPath));

        private IISServerConfiguration(IisVersion version, string? siteName = null, string? virtualPath = null)
        {
            _version = version;
            _siteName = siteName;
            _virtualPath = virtualPath;
        }

        /// <summary>
        /// Order matters: for Express, the user IIS directory and config file are set up before
        /// ServerManager opens the config path. An empty path falls back to the parameterless
        /// ServerManager constructor.
        /// </summary>
        private void Initialize()
        {
            try
            {
                EnsureIisDirectory();

                string configPath = ApplicationHostConfigPath;

                _server = string.IsNullOrEmpty(configPath) ? new ServerManager() : new ServerManager(configPath);

                var configWrapper = new ServerManagerWrapper(_server, IsExpress, _siteName, _virtualPath);

                _configHelper = new IISConfigHelper(configWrapper);
            }
            finally 
            {
                // If the helper was never created (some step threw on a first run), _server is
                // reset so the lazy properties see null and retry on the next access.
                if (_configHelper is null)
                {
                    _server = null;
                }
            }
        }

        /// <summary>
        /// Only IIS Express needs this. The setup runs on the UI thread, keeps an existing
        /// directory (overrideExisting false) and then makes sure the applicationHost.config file
        /// exists.
        /// </summary>
        private void EnsureIisDirectory()
        {
            if (IsExpress)
            {
                ShellUtils.GetUIThread().Invoke(() =>
                {
                    var version = (IisExpressVersion)_version;
                    version.SetupIisDirectory(overrideExisting: false);
                    IISWebServerUtils.EnsureIisExpressConfigFileIsCreated();
                });
            }
        }

        /// <summary>
        /// Refreshes information about the settings.
        /// This method needs to be called when there were any changes to the underlying configuration (e.g. when a new site was mapped).
        /// </summary>
        public void Refresh()
        {
            // Builds a new ServerManager and helper but keeps the cached
            // ApplicationHostConfigPath.
            Initialize();
        }

        /// <summary>
        /// Helper class to help create and configure a new site for a project
        /// </summary>
        public CreateVirtualDirectoryHelper GetVirtualDirectoryHelper(string projectUrl, string rootPath, string siteNameSuggestion)
        {
            if (projectUrl == null)
                throw new ArgumentNullException(nameof(projectUrl));
            if (rootPath == null)
                throw new ArgumentNullException(nameof(rootPath));
            // rootPath must name an existing directory; a missing one is rejected before the
            // server is touched.
            if (!Directory.Exists(rootPath))
                throw new ArgumentException("empty", nameof(rootPath));

            // Reading ServerManager here can trigger Initialize.
            return new CreateVirtualDirectoryHelper(ServerManager, projectUrl, rootPath, siteNameSuggestion);
        }

        public HttpsBindingHelper GetHttpsBindingHelper()
        {
            // Uses _siteName, which is null for configurations not built through GetSiteConfig.
            return new HttpsBindingHelper(ServerManager, _siteName);
        }

        public int GenerateNewSSLPort()
        {
            try
            {
                return ServerManager.GenerateSSLPort();
            }
            catch
            {
                // Any exception from port generation yields the fixed port 44300.
                return 44300;
            }
        }

        public IEnumerable<int> GetOccupiedPortsForProtocol(string protocol)
        {
            try
            {
                return ServerManager.GetOccupiedPortsForProtocol(protocol);
            }
            catch
            {
                // Any failure is reported as no occupied ports.
                return Enumerable.Empty<int>();
            }
        }

        /// <summary>
        /// Returns null when one of the two handled exceptions occurs and RaiseException returns;
        /// other exception types propagate.
        /// </summary>
        public IEnumerable<PHPVersion>? GetAllPHPRuntimes()
        {
            RemoteObjectCollection<PHPVersion>? phpConfigs = null;
            try
            {
                phpConfigs = IISConfigHelper.GetAllPHPVersions();
            }
            catch (FileNotFoundException ex)
            {
                RaiseException("ErrorPHPIniNotFound", ex);
            }
            catch (InvalidOperationException ex)
            {
                RaiseException("ErrorPHPIsNotRegistered", ex);
            }

            return phpConfigs;
        }

        /// <summary>
        /// Selects a specified php handler for the current site/section.
        /// </summary>
        /// <param name="phpHandlerName">Handler name</param>
        public void SelectPHPHandler(string phpHandlerName)
        {
            try
            {
                // Three exception types map to resource keys: a locked handler section, a missing
                // php.ini, or PHP not registered.
                IISConfigHelper.SelectPHPHandler(phpHandlerName);
            }
            catch (FileLoadException ex)
            {
                RaiseException("ErrorSomeHandlersLocked", ex);
            }
            catch (FileNotFoundException ex)
            {
                RaiseException("ErrorPHPIniNotFound", ex);
            }
            catch (InvalidOperationException ex)
            {
                RaiseException("ErrorPHPIsNotRegistered", ex);
            }
        }

        /// <summary>
        /// Retrieves information about the php configuration (the active php configuration).
        /// </summary>
        public PHPConfigInfo? GetPHPConfigInfo()
        {
            PHPConfigInfo? resultConfigInfo = null;
            try
            {
                resultConfigInfo = IISConfigHelper.GetPHPConfigInfo();
            }
            catch (FileNotFoundException ex)
            {
                RaiseException("ErrorPHPIniNotFound", ex);
            }
            catch (InvalidOperationException ex)
            {
                RaiseException("ErrorPHPIsNotRegistered", ex);
            }
            return resultConfigInfo;
        }

        public void InstallPHP(IElevatedHost host, string phpExe, bool makeRecommendedPhpIniSettings, out string handlerName)
        {
            // Set first so the out parameter has a value on the handled error paths.
            handlerName = string.Empty;
            try
            {
                IISConfigHelper.RegisterPHPWithIIS(host, phpExe, makeRecommendedPhpIniSettings, out handlerName);
            }
            catch (ArgumentException ex)
            {
                RaiseException("ErrorInvalidPHPExecutablePath", ex);
            }
            catch (FileNotFoundException ex)
            {
                RaiseException("ErrorNoPHPFilesInDirectory", ex);
            }
            catch (DirectoryNotFoundException ex)
            {
                RaiseException("ErrorNoExtDirectory", ex);
            }
        }

#nullable disable
        /// <summary>
        /// Returns null on any failure, so callers must null-check.
        /// </summary>
        public IList<Uri> TryGetUrlsForPath(string path)
        {
            try
            {
                return ServerManager.GetURLsFromPath(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private Uri TryGetUrlForPath(string path, string protocol)
        {
            Uri result = null;
            var urls = TryGetUrlsForPath(path);
            if (urls != null && urls.Count > 0)
            {
                result = urls.Where(url => url.Scheme == protocol)
                    .FirstOrDefault();
            }
            return result;
        }

        public Uri TryGetUnsecureUrlForPath(string path)
        {
            return TryGetUrlForPath(path, "http");
        }

        public Uri TryGetSecureUrlForPath(string path)
        {
            return TryGetUrlForPath(path, "https");
        }

    }
}
