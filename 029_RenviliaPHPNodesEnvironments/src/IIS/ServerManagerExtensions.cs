using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudioTools;
using Microsoft.Web.Administration;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    /// <summary>
    /// Port and URL queries over the sites of a web server configuration.
    /// </summary>
    internal static class ServerManagerExtensions
    {
        public static int GenerateSSLPort(this ServerManager serverManager) => HttpsBindingHelper.GenerateSSLPort(serverManager);

        /// <summary>
        /// The ports of every binding of the protocol ("http", "https"), without repeats.
        /// </summary>
        public static IEnumerable<int> GetOccupiedPortsForProtocol(this ServerManager serverManager, string protocol)
            => (from site in serverManager.Sites
                from binding in site.Bindings
                where string.Equals(binding.Protocol, protocol, StringComparison.OrdinalIgnoreCase)
                let port = BindingUtility.GetPortFromBinding(binding.BindingInformation)
                where port != -1
                select port).Distinct().ToList();

        /// <summary>
        /// The URLs that serve the directory: one for each http or https binding of every site with
        /// a virtual directory mapped to it, with the application and virtual directory path.
        /// </summary>
        public static IList<Uri> GetURLsFromPath(this ServerManager serverManager, string path)
        {
            var urls = new List<Uri>();
            foreach (var site in serverManager.Sites)
            {
                foreach (var application in site.Applications)
                {
                    foreach (var directory in application.VirtualDirectories)
                    {
                        if (!CommonUtils.IsSameDirectory(Environment.ExpandEnvironmentVariables(directory.PhysicalPath), path))
                            continue;

                        var urlPath = application.Path.TrimEnd('/') + directory.Path;
                        foreach (var binding in site.Bindings)
                        {
                            if (!binding.IsIPPortHostBinding)
                                continue;

                            var port = BindingUtility.GetPortFromBinding(binding.BindingInformation);
                            if (port != -1)
                                urls.Add(new UriBuilder(binding.Protocol, Utils.NormalizeBindingHost(binding.Host), port, urlPath).Uri);
                        }
                    }
                }
            }
            return urls;
        }
    }
}
