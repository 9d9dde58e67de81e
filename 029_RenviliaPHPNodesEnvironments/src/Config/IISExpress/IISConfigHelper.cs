using System;
using System.IO;
using System.Linq;
using Microsoft.Web.Administration;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Environments.Config;

namespace Renvilia.PHP.Config.IISExpress
{
    /// <summary>
    /// php.ini operations of the PHP that a web server site runs through FastCGI: the site's first
    /// <c>*.php</c> handler decides the executable; registering PHP adds its FastCGI application and
    /// handler.
    /// </summary>
    public sealed class IISConfigHelper : PhpBaseConfigHelper
    {
        const string PhpPath = "*.php";
        const string FastCgiModule = "FastCgiModule";

        readonly ServerManagerWrapper _server;

        public IISConfigHelper(ServerManagerWrapper server)
        {
            _server = server ?? throw new ArgumentNullException(nameof(server));
        }

        /// <summary>
        /// Whether the web server's FastCGI module is installed.
        /// </summary>
        public static bool IsIISFastCgiInstalled()
            => File.Exists(Environment.ExpandEnvironmentVariables(@"%windir%\System32\inetsrv\iisfcgi.dll"));

        static bool IsPhpHandler(ConfigurationElement handler)
            => string.Equals((string)handler["path"], PhpPath, StringComparison.OrdinalIgnoreCase);

        static bool IsFastCgiHandler(ConfigurationElement handler)
            => ((string)handler["modules"] ?? string.Empty).IndexOf(FastCgiModule, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// The script processor without its arguments ("php-cgi.exe|-d x=1").
        /// </summary>
        static string GetExecutable(ConfigurationElement handler)
            => ((string)handler["scriptProcessor"] ?? string.Empty).Split('|')[0];

        /// <summary>
        /// The handler that runs .php files, or null when PHP is not registered.
        /// </summary>
        ConfigurationElement ActiveHandler => _server.GetHandlers().FirstOrDefault(IsPhpHandler);

        public override string PhpExecutable
        {
            get
            {
                var handler = ActiveHandler;
                return handler != null ? GetExecutable(handler) : null;
            }
        }

        public override bool IsFastCgi => true;

        public override string PhpName => (string)ActiveHandler?["name"] ?? "php";

        /// <summary>
        /// PHPRC of the executable's FastCGI application, the directory where PHP looks for php.ini.
        /// </summary>
        protected override string GetServerSetPHPDirectory()
        {
            var exe = PhpExecutable;
            var application = _server.GetFastCgiApplications().FirstOrDefault(a => string.Equals((string)a["fullPath"], exe, StringComparison.OrdinalIgnoreCase));
            return (string)application?
                .GetCollection("environmentVariables")
                .FirstOrDefault(v => string.Equals((string)v["name"], "PHPRC", StringComparison.OrdinalIgnoreCase))?["value"];
        }

        protected override bool IsPHPRegistered() => ActiveHandler != null;

        /// <summary>
        /// The PHPs that FastCGI handlers of <c>*.php</c> run, one per executable.
        /// </summary>
        public RemoteObjectCollection<PHPVersion> GetAllPHPVersions()
        {
            EnsurePHPIsRegistered();

            return new RemoteObjectCollection<PHPVersion>(_server.GetHandlers()
                .Where(h => IsPhpHandler(h) && IsFastCgiHandler(h))
                .GroupBy(GetExecutable, StringComparer.OrdinalIgnoreCase)
                .Select(g => new PHPVersion((string)g.First()["name"], GetPHPExecutableVersion(g.Key), g.Key)));
        }

        /// <summary>
        /// Makes the handler, given by its name or its executable, the first one of the site, so it
        /// runs .php files.
        /// </summary>
        public void SelectPHPHandler(string handlerName)
        {
            EnsurePHPIsRegistered();

            var handler = _server.GetHandlers().FirstOrDefault(h => IsPhpHandler(h) &&
                (string.Equals((string)h["name"], handlerName, StringComparison.OrdinalIgnoreCase) || string.Equals(GetExecutable(h), handlerName, StringComparison.OrdinalIgnoreCase)));
            if (handler == null)
                throw new InvalidOperationException(string.Format("The handler '{0}' is not registered.", handlerName));

            var handlers = _server.GetHandlersToChange();
            handlers.FirstOrDefault(h => string.Equals((string)h["name"], (string)handler["name"], StringComparison.OrdinalIgnoreCase))?.Delete();

            var selected = handlers.CreateElement();
            foreach (var name in new[] { "name", "path", "verb", "modules", "scriptProcessor", "resourceType", "requireAccess" })
            {
                if (handler[name] != null)
                    selected[name] = handler[name];
            }
            handlers.AddAt(0, selected);

            _server.CommitChanges();
            PhpExeChanged();
        }

        public PHPConfigInfo GetPHPConfigInfo()
        {
            EnsurePHPIsRegistered();

            var handler = ActiveHandler;
            var modules = (string)handler["modules"] ?? string.Empty;

            return new PHPConfigInfo
            {
                HandlerName = (string)handler["name"],
                Executable = GetExecutable(handler),
                RegistrationType =
                    IsFastCgiHandler(handler) ? PHPRegistrationType.FastCgi :
                    modules.IndexOf("CgiModule", StringComparison.OrdinalIgnoreCase) >= 0 ? PHPRegistrationType.Cgi :
                    modules.IndexOf("IsapiModule", StringComparison.OrdinalIgnoreCase) >= 0 ? PHPRegistrationType.Isapi :
                    PHPRegistrationType.None,
                Version = PhpVersion,
                PHPIniFilePath = PhpIniFilePath,
            };
        }

        /// <summary>
        /// Registers php-cgi.exe: its FastCGI application (with PHPRC set to its directory) and a
        /// handler named after its version, put first, and a php.ini made from the shipped
        /// templates when it has none.
        /// </summary>
        /// <exception cref="ArgumentException">The path is not an existing php-cgi.exe.</exception>
        /// <exception cref="DirectoryNotFoundException">The PHP directory has no <c>ext</c> directory.</exception>
        /// <exception cref="FileNotFoundException">The PHP directory has neither php.ini nor its templates.</exception>
        public void RegisterPHPWithIIS(IElevatedHost host, string phpExe, bool makeRecommendedPhpIniSettings, out string handlerName)
        {
            phpExe = Environment.ExpandEnvironmentVariables(phpExe ?? string.Empty);
            if (!string.Equals(Path.GetFileName(phpExe), "php-cgi.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(phpExe))
                throw new ArgumentException("The path is not an existing php-cgi.exe.", nameof(phpExe));

            var phpDir = Path.GetDirectoryName(phpExe);
            if (!Directory.Exists(Path.Combine(phpDir, "ext")))
                throw new DirectoryNotFoundException(Path.Combine(phpDir, "ext"));

            PreparePHPIniFile(phpDir);

            var applications = _server.GetFastCgiApplications();
            if (!applications.Any(a => string.Equals((string)a["fullPath"], phpExe, StringComparison.OrdinalIgnoreCase)))
            {
                var application = applications.CreateElement();
                application["fullPath"] = phpExe;
                application["monitorChangesTo"] = "php.ini";
                application["activityTimeout"] = "600";
                application["requestTimeout"] = "600";
                application["instanceMaxRequests"] = "10000";
                var variables = application.GetCollection("environmentVariables");
                var maxRequests = variables.CreateElement();
                maxRequests["name"] = "PHP_FCGI_MAX_REQUESTS";
                maxRequests["value"] = "10000";
                variables.Add(maxRequests);
                var phprc = variables.CreateElement();
                phprc["name"] = "PHPRC";
                phprc["value"] = phpDir;
                variables.Add(phprc);
                applications.Add(application);
            }

            handlerName = "php-" + GetPHPExecutableVersion(phpExe);

            var handlers = _server.GetHandlersToChange();
            var name = handlerName;
            handlers.FirstOrDefault(h => string.Equals((string)h["name"], name, StringComparison.OrdinalIgnoreCase))?.Delete();
            var handler = handlers.CreateElement();
            handler["name"] = handlerName;
            handler["path"] = PhpPath;
            handler["verb"] = "GET,HEAD,POST";
            handler["modules"] = FastCgiModule;
            handler["scriptProcessor"] = phpExe;
            handler["resourceType"] = "Either";
            handlers.AddAt(0, handler);

            _server.CommitChanges();
            PhpExeChanged();

            if (makeRecommendedPhpIniSettings)
            {
                MakeRecommendedPHPIniChanges(host);
            }
        }
    }
}
