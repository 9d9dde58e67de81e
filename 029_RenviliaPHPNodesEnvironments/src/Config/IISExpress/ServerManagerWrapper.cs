using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.Administration;

namespace Renvilia.PHP.Config.IISExpress
{
    /// <summary>
    /// The web server configuration as the PHP config helper sees it: the handlers of one site and
    /// path (or of the server when no site is given) and the FastCGI applications of the server.
    /// </summary>
    public sealed class ServerManagerWrapper
    {
        const string HandlersSection = "system.webServer/handlers";
        const string FastCgiSection = "system.webServer/fastCgi";

        readonly ServerManager _serverManager;

        public ServerManagerWrapper(ServerManager serverManager, bool isExpress, string siteName, string virtualPath)
        {
            _serverManager = serverManager;
            IsExpress = isExpress;
            // "Site" and "/app" give the location "Site/app"; the site root gives "Site".
            LocationPath = string.IsNullOrEmpty(siteName) ? null : siteName + (virtualPath ?? string.Empty).TrimEnd('/');
        }

        public bool IsExpress { get; }

        /// <summary>
        /// The location whose handlers are changed, or null for the server.
        /// </summary>
        public string LocationPath { get; }

        Configuration Configuration => _serverManager.GetApplicationHostConfiguration();

        /// <summary>
        /// The handlers that apply: the location's before the server's, as the web server merges them.
        /// </summary>
        public IList<ConfigurationElement> GetHandlers()
        {
            var handlers = Configuration.GetSection(HandlersSection).GetCollection().ToList();
            if (LocationPath != null)
                handlers.InsertRange(0, Configuration.GetSection(HandlersSection, LocationPath).GetCollection());
            return handlers;
        }

        /// <summary>
        /// The handlers collection that changes are written to.
        /// </summary>
        public ConfigurationElementCollection GetHandlersToChange() => Configuration.GetSection(HandlersSection, LocationPath).GetCollection();

        public ConfigurationElementCollection GetFastCgiApplications() => Configuration.GetSection(FastCgiSection).GetCollection();

        public void CommitChanges() => _serverManager.CommitChanges();
    }
}
