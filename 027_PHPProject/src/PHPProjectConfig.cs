/*
 * A per-configuration settings object for PHP projects that changes one thing. It reports that a
 * debug session can always be launched. Everything else is inherited from CommonProjectConfig.
 */
namespace PHP.Project
{
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.VisualStudio;
    using Microsoft.VisualStudio.OLE.Interop;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;
    using Microsoft.VisualStudioTools;
    using Microsoft.VisualStudioTools.Project;

    internal class PHPProjectConfig : CommonProjectConfig
    {
        #region ctors

        public PHPProjectConfig(CommonProjectNode project, string configuration)
            : base(project, configuration)
        {
        }

        #endregion

        #region CommonProjectConfig methods

        /// <summary>
        /// Query if debug can be launched
        /// </summary>
        /// <param name="flags">Debug flags</param>
        /// <param name="fCanLaunch">The result(0,1)</param>
        /// <returns>HRESULT</returns>
        public override int QueryDebugLaunch(uint flags, out int fCanLaunch)
        {
            // Launch is allowed whatever the flags are, so debugging is never disabled by this
            // configuration.
            fCanLaunch = 1;
            return VSConstants.S_OK;
        }

        #endregion
    }
}
