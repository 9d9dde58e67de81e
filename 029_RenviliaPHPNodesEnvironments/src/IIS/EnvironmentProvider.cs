/*
 * Lists the PHP environments available under IIS and IIS Express for a project. GetHosts yields
 * one entry per host, and each entry's factory runs the matching async scan. Each scan adds every
 * WebPI product version for that host, skipping 64-bit versions on 32-bit Windows, and then adds
 * the server-configured php exe only when its directory is not already listed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.WebPiFeed;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    [Export(typeof(IPhpEnvironmentProvider))]
    internal class EnvironmentProvider : IPhpEnvironmentProvider
    {
        public const string PHPCgiExe = "php-cgi.exe";

        private async Task<IEnumerable<IPhpEnvironment>> GetIISExpressEnvironmentsAsync(IProjectFolder project)
        {
            // Directories of environments already listed, compared ignoring case, so the
            // configured exe is not added a second time for the same PHP folder.
            var phpdirs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            var list = new List<IPhpEnvironment>();

            //
            // IIS Express WebPI environments
            // 
            foreach (var env in from built in
                           from key in WebPIIConfiguration.GetSupportedProductVersions(ProductIdFlags.IIS)
                           where key.IsForIISExpress() && (Environment.Is64BitOperatingSystem || !key.Is64Bit())
                           select new { key, conf = new WebPIIConfiguration(key) }
                               into a
                               select new { a.key, env = new WebPIIISExpressEnvironment(project, a.conf) }
                       select built.env)
            {
                // The result of Add is ignored here, so every WebPI entry is listed; the set is
                // only checked for the configured exe below.
                phpdirs.Add(Path.GetDirectoryName(env.PhpExePath));   // prevent duplicate paths
                list.Add(env);
            }

            // 
            // IIS Express configured php.exe
            // 
            var config = await IISServerConfiguration.GetConfigAsync(requireIISExpressPhp: true);
            // Without a configuration, only the WebPI entries are returned.
            if (config != null)
            {
                var exepath = config.GetPhpExeForProject(project);
                if (!string.IsNullOrEmpty(exepath))
                {
                    // if already not added
                    if (phpdirs.Add(Path.GetDirectoryName(exepath)))
                    {
                        list.Add(new IISExpressEnvironment(config, project, exepath));
                    }
                }
            }

            return list;
        }

        private async Task<IEnumerable<IPhpEnvironment>> GetIISEnvironmentsAsync(IProjectFolder project)
        {
            // Same scan as for IIS Express, but it uses the non-Express WebPI keys, builds
            // IISEnvironment objects and keeps its own directory set.
            var phpdirs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            var list = new List<IPhpEnvironment>();

            //
            // IIS WebPI environments
            // 
            foreach (var env in from built in
                           from key in WebPIIConfiguration.GetSupportedProductVersions(ProductIdFlags.IIS)
                           where !key.IsForIISExpress() && (Environment.Is64BitOperatingSystem || !key.Is64Bit())
                           select new { key, conf = new WebPIIConfiguration(key) }
                               into a
                               select new { a.key, env = new WebPIIISEnvironment(project, a.conf) }
                           select built.env)
            {
                phpdirs.Add(Path.GetDirectoryName(env.PhpExePath));   // prevent duplicate paths
                list.Add(env);
            }

            //
            // IIS configured php.exe
            // 
            var config = await IISServerConfiguration.GetConfigAsync(requireIISExpressPhp: false);
            // Without a configuration, only the WebPI entries are returned.
            if (config != null)
            {
                var exepath = config.GetPhpExeForProject(project);
                if (!string.IsNullOrEmpty(exepath))
                {
                    // if already not added
                    if (phpdirs.Add(Path.GetDirectoryName(exepath)))
                    {
                        list.Add(new IISEnvironment(config, project, exepath));
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// IIS is yielded before IIS Express; each lambda captures folder and runs no scan until it
        /// is invoked.
        /// </summary>
        public IEnumerable<PhpHostEnvironments> GetHosts(IProjectFolder folder)
        {
            // IIS
            yield return new PhpHostEnvironments(ProjectProperties.KnownHost.IIS, () => this.GetIISEnvironmentsAsync(folder), "IIS");

            // IIS Express
            yield return new PhpHostEnvironments(ProjectProperties.KnownHost.IISExpress, () => this.GetIISExpressEnvironmentsAsync(folder), "IIS Express");
        }
    }
}
