using System;
using System.IO;
using Renvilia.PHP.Config.IISExpress;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Environments.Config;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    internal static class IISServerConfigurationExtensions
    {

        /// <summary>
        /// Returns null at any step that cannot resolve the site or its PHP setup.
        /// </summary>
        private static string GetPhpExeForProjectInner(IISServerConfiguration iis, IProjectFolder project)
        {
            // full project path
            var fullPathToProject = project.ProjectDir;

            // the web root setting in the project
            var webRootSetting = project.Settings.GetProperty<string>(ProjectProperties.WebRoot);

            //if the web root is specified build the full path for it
            if (!string.IsNullOrEmpty(webRootSetting))
            {
                // WebRoot is taken relative to the project directory. By Path.Combine rules, an
                // absolute WebRoot replaces the project directory entirely.
                fullPathToProject = Path.Combine(fullPathToProject, webRootSetting);
            }

            //if the web root path is specified, but it doesn't exist, then just return null, no need to continue
            if (!string.IsNullOrEmpty(webRootSetting) && !Directory.Exists(fullPathToProject))
            {
                return null;
            }

            // the url specified in the project's project file
            var urlInProjectFile = project.Settings.GetProperty<string>(ProjectProperties.IISProjectUrl);

            // if there is a URL specified in the project's properties, we'll use that
            // but need to validate that it is a legit URL
            if (urlInProjectFile == null || !Uri.TryCreate(urlInProjectFile, UriKind.Absolute, out _))
            {
                // otherwise, we'll try to guess a reasonable URL for the project that will be used
                var guessUrl = iis.TryGetUnsecureUrlForPath(fullPathToProject);
                // A missing or invalid project URL falls back to one guessed from the physical
                // path. With no guess, there is no site to look up.
                if (guessUrl != null)
                    urlInProjectFile = guessUrl.AbsoluteUri;
                else
                    return null;
            }

            // project name
            var projectName = project.ProjectName;

            // Retrieve virtual directory name if any.
            var vdHelper = iis.GetVirtualDirectoryHelper(urlInProjectFile, fullPathToProject, projectName);
            SiteInfo siteInfo;
            // The site name, application path and virtual path all come from the matching virtual
            // directory.
            if (!vdHelper.VirtualDirectoryExits(out siteInfo))
                return null;
            var siteConfig = iis.GetSiteConfig(siteInfo.Name, siteInfo.ApplicationPath, siteInfo.VirtualPath);
            if (siteConfig == null)
                return null;

            //get the PHP config info from the web.config
            PHPConfigInfo phpConfigInfo = null;
            try
            {
                // A PHP configuration that fails to parse is treated the same as having none.
                phpConfigInfo = siteConfig.GetPHPConfigInfo();
            }
            catch (PhpConfigurationException) { }
            if (phpConfigInfo == null) return null;

            //make sure the registration type for PHP is fastcgi, which is the only supported one by our extension
            if (phpConfigInfo.RegistrationType == PHPRegistrationType.FastCgi)
            {

                // Only a FastCGI registration yields an executable. Every other registration type
                // returns null.
                return phpConfigInfo.Executable;
            }
            return null;
        }

        public static string GetPhpExeForProject(this IISServerConfiguration iis, IProjectFolder project)
        {
            try
            {
                // Any exception becomes null, so callers see a failure as "no PHP executable
                // found".
                return GetPhpExeForProjectInner(iis, project);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
