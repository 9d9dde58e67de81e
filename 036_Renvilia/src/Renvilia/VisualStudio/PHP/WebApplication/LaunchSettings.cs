/*
 * Reads a PHP web project's launch settings from project storage and the web environment, and
 * derives the URL a debug session opens. GetLaunchUrl chooses by StartAction: an explicit start
 * URL, the active document's path under WebRoot, or a configured page. The last two are resolved
 * against ServerRootUrlTS, and any other action returns null so no browser is shown. Missing or
 * malformed URLs surface as ArgumentException with a formatted resource message.
 */
using System;
using System.IO;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudioTools;
using PHP.Project;
using PHP.Project.Immutable;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// Holds only the three references passed in; every property reads storage again on each access
    /// instead of caching.
    /// </summary>
    public struct LaunchSettings
    {
        readonly string/*!*/_projectDir;
        readonly IProjectSettingsStorage/*!*/_storage;
        readonly IWebEnvironmentLauncher/*!*/_env;

        public LaunchSettings(string/*!*/projectDir, IProjectSettingsStorage/*!*/storage, IWebEnvironmentLauncher/*!*/env)
        {
            _projectDir = projectDir;
            _storage = storage;
            _env = env;
        }

        public ProjectProperties.StartActionEnum StartAction => _storage.GetProperty<ProjectProperties.StartActionEnum>(ProjectProperties.StartAction);

        public string/*!*/GetLaunchUrl()
        {
            // Evaluated before the action check, so a missing or invalid remote URL throws even
            // when the StartUrl action would not use it.
            string serverTSUrl = ServerRootUrlTS;

            if (this.StartAction == ProjectProperties.StartActionEnum.StartUrl)
            {
                // A missing start URL becomes an empty string, which ValidateAbsoluteUrl rejects
                // with an ArgumentException.
                return Utils.ValidateAbsoluteUrl(_storage.GetProperty<string>(ProjectProperties.StartUrl) ?? string.Empty);
            }

            string relPath = string.Empty;
            if (this.StartAction == ProjectProperties.StartActionEnum.CurrentPage)
            {
                // Gives a forward-slash path relative to WebRoot, or null when no document is
                // active or it lies outside WebRoot.
                relPath = Utils.GetActiveDocumentRelativePath(WebRoot);
                if (relPath == null) throw new ArgumentException(string.Format(Resources.CurrentPageOutOfProjectDir, Array.Empty<object>()));
            }
            else if (this.StartAction == ProjectProperties.StartActionEnum.SpecificPage)
            {
                relPath = _storage.GetProperty<string>(ProjectProperties.SpecificPage) ?? string.Empty;
            }
            else
            {
                // Do not show Web Browser
                return null;
            }

            Uri fileUri;
            try
            {
                fileUri = new Uri(new Uri(serverTSUrl, UriKind.Absolute), relPath);
            }
            catch (UriFormatException ex)
            {
                throw new ArgumentException(string.Format(Resources.InvalidAddressUrl, serverTSUrl + relPath, ex.Message));
            }

            return fileUri.AbsoluteUri;
        }

        /// <summary>
        /// True only when proxying is enabled and the environment name is the Custom host.
        /// </summary>
        public bool DBGpProxyEnabled => _storage.GetProperty<bool>(PHPProjectProperties.DBGpProxyEnabled) &&
                                        _storage.GetProperty<string>(ProjectProperties.EnvironmentName) == ProjectProperties.KnownHost.Custom;  // proxy only for Custom host

        public string DBGpProxyHost => _storage.GetProperty<string>(PHPProjectProperties.DBGpProxyHost);

        public int DBGpProxyPort => _storage.GetProperty<int>(PHPProjectProperties.DBGpProxyPort);

        public string WebRoot
        {
            get
            {
                var webroot = _storage.GetProperty<string>(ProjectProperties.WebRoot);
                // Example: project dir "C:\p" with web root "public" gives "C:\p\public"; a rooted
                // web root replaces the project dir entirely.
                return string.IsNullOrEmpty(webroot) ? _projectDir : Path.Combine(_projectDir, webroot);
            }
        }

        public string/*!*/ServerRootUrlTS
        {
            get
            {
                Uri serverRootUrlUri = null;
                if (string.IsNullOrWhiteSpace(_env.RemoteUrl))
                {
                    throw new ArgumentException(Resources.ProjectUrlNotSet);
                }
                // The added slash makes relative page paths append to the last segment instead of
                // replacing it.
                string serverRootUrl = Utils.EnsureTrailingSlash(_env.RemoteUrl);
                try
                {
                    serverRootUrlUri = new Uri(serverRootUrl, UriKind.Absolute);
                }
                catch (UriFormatException ex)
                {
                    throw new System.ArgumentException(string.Format(Resources.InvalidAddressUrl, serverRootUrl, ex.Message));
                }

                return serverRootUrlUri.AbsoluteUri;
            }
        }
    }
}
