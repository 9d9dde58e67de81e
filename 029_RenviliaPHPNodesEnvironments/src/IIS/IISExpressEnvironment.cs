/*
 * Represents a PHP project hosted on IISExpress and exposes the executable and
 * applicationhost.config paths from the base configuration. LaunchServer builds an
 * IISExpressServer for the configured site, keeps it in _projectServerInstance and returns its
 * process ID. CloseServer closes that server and clears the field.
 */
using Microsoft.Web.Administration;
using Renvilia.PHP.Nodes.Project;
using PHP.VisualStudio.ServerCommon;
using PHP.Debugger.Server;
using Renvilia.PHP.Nodes.Environments.Config;

namespace Renvilia.PHP.Nodes.Environments.IIS
{
    internal class IISExpressEnvironment : BaseIISEnvironment
    {
        public string IISExpressExePath => this.Config.ExecutablePath;

        public string IISExpressConfig => this.Config.ApplicationHostConfigPath;

        public override bool IsIISExpress => true;

        public override string Name => ProjectProperties.KnownHost.IISExpress;

        public IISExpressEnvironment(IISServerConfiguration iis, IProjectFolder project, string phpCgiExePath)
            : base(iis, project, phpCgiExePath)
        {
        }

        public IISExpressEnvironment(IProjectFolder project, string phpCgiExePath)
            : base(project, phpCgiExePath)
        {
        }

        public override bool IsIISServiceInstalled
        {
            get
            {
                // True only when SiteConfig is an IISSiteConfiguration.
                return (this.SiteConfig is IISSiteConfiguration);
            }
        }

        IProjectServer _projectServerInstance = null;
        private void CloseProjectServer()
        {
            var instance = _projectServerInstance;
            if (instance != null)
            {
                try
                {
                    instance.Close();
                }
                finally
                {
                    // The field is cleared in finally, so even a Close that throws leaves no stale
                    // server reference.
                    _projectServerInstance = null;
                }
            }
        }

        public override int LaunchServer()
        {
            // The server is stored before its process ID is requested, so CloseServer can reach it
            // later.
            _projectServerInstance = new IISExpressServer(this, this.SiteConfig.Site);
            return _projectServerInstance.EnsureProcessID();

        }

        public override void CloseServer()
        {
            this.CloseProjectServer();
        }
    }
}
