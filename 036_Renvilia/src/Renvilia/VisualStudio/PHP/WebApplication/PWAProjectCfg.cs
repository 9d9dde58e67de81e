/*
 * Wraps one configuration of the inner project for the flavor. COM asks for interfaces through
 * get_CfgType: debug requests get this object, build requests get a buildable configuration
 * created once per instance, and everything else goes on to the inner flavor configuration. The
 * IVsProjectCfg members pass straight to the base configuration. Both launching and the launch
 * query ask the project for its active environment launcher at call time, so a project with no
 * environment cannot be launched.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// The flavor's configuration object for one configuration of the inner project. It launches
    /// the project through the PHP web launcher and builds it through
    /// <see cref="PWABuildableProjectConfig"/> (which publishes before run); everything else is
    /// answered by the inner configuration.
    /// </summary>
    internal sealed class PWAProjectCfg : IVsProjectFlavorCfg, IVsDebuggableProjectCfg
    {
        /// <summary>
        /// The inner project's configuration; the IVsCfg members read it directly, and the rest
        /// read it through BaseProjectCfg.
        /// </summary>
        private readonly IVsCfg _baseCfg;
        /// <summary>
        /// May be null. Then only the debug and build interfaces are offered, and Close succeeds
        /// with nothing to close.
        /// </summary>
        private readonly IVsProjectFlavorCfg _innerFlavorCfg;
        /// <summary>
        /// Stays null until the first build request, then is handed out for every later request.
        /// </summary>
        private PWABuildableProjectConfig _buildableCfg;

        public PWAProjectCfg(PWAProject project, IVsCfg baseCfg, IVsProjectFlavorCfg innerFlavorCfg)
        {
            Project = project;
            _baseCfg = baseCfg;
            _innerFlavorCfg = innerFlavorCfg;
        }

        public PWAProject Project { get; }

        /// <summary>
        /// The cast runs on each access; the forwarding members below that need more than IVsCfg go
        /// through it.
        /// </summary>
        private IVsProjectCfg BaseProjectCfg => _baseCfg as IVsProjectCfg;

        #region IVsProjectFlavorCfg

        public int get_CfgType(ref Guid iidCfg, out IntPtr ppCfg)
        {
            // Debug requests get a COM pointer to this object itself, so the debugger calls the
            // DebugLaunch and QueryDebugLaunch below.
            if (iidCfg == typeof(IVsDebuggableProjectCfg).GUID)
            {
                ppCfg = Marshal.GetComInterfaceForObject(this, typeof(IVsDebuggableProjectCfg));
                return VSConstants.S_OK;
            }

            if (iidCfg == typeof(IVsBuildableProjectCfg).GUID)
            {
                // Goes through get_BuildableProjectCfg, so this path and the IVsProjectCfg path
                // hand out the same object.
                get_BuildableProjectCfg(out var buildableCfg);
                ppCfg = Marshal.GetComInterfaceForObject(buildableCfg, typeof(IVsBuildableProjectCfg));
                return VSConstants.S_OK;
            }

            // Any other interface is left to the inner flavor configuration, which keeps the
            // layering of flavors.
            if (_innerFlavorCfg != null)
                return _innerFlavorCfg.get_CfgType(ref iidCfg, out ppCfg);

            // With no inner flavor configuration the pointer is null and the interface is reported
            // as missing.
            ppCfg = IntPtr.Zero;
            return VSConstants.E_NOINTERFACE;
        }

        public int Close()
        {
            return _innerFlavorCfg != null ? _innerFlavorCfg.Close() : VSConstants.S_OK;
        }

        #endregion

        #region IVsDebuggableProjectCfg

        public int DebugLaunch(uint grfLaunch)
        {
            // A new launcher is built for each launch from the current active environment
            // launcher, so a change of environment between launches takes effect.
            var launcher = new WebProjectLauncher(Project.Package, Project.Project, Project.GetActiveEnvironmentLauncher());
            return launcher.LaunchProject((__VSDBGLAUNCHFLAGS)grfLaunch);
        }

        public int QueryDebugLaunch(uint grfLaunch, out int pfCanLaunch)
        {
            // A project without a web environment has nothing to launch.
            pfCanLaunch = Project.GetActiveEnvironmentLauncher() != null ? 1 : 0;
            // The result is S_OK even when pfCanLaunch is 0; the answer travels in the out value.
            return VSConstants.S_OK;
        }

        #endregion

        #region IVsProjectCfg (answered by the inner configuration)

        public int get_DisplayName(out string pbstrDisplayName) => _baseCfg.get_DisplayName(out pbstrDisplayName);

        public int get_IsDebugOnly(out int pfIsDebugOnly) => _baseCfg.get_IsDebugOnly(out pfIsDebugOnly);

        public int get_IsReleaseOnly(out int pfIsReleaseOnly) => _baseCfg.get_IsReleaseOnly(out pfIsReleaseOnly);

        public int EnumOutputs(out IVsEnumOutputs ppIVsEnumOutputs) => BaseProjectCfg.EnumOutputs(out ppIVsEnumOutputs);

        public int OpenOutput(string szOutputCanonicalName, out IVsOutput ppIVsOutput) => BaseProjectCfg.OpenOutput(szOutputCanonicalName, out ppIVsOutput);

        public int get_ProjectCfgProvider(out IVsProjectCfgProvider ppIVsProjectCfgProvider) => BaseProjectCfg.get_ProjectCfgProvider(out ppIVsProjectCfgProvider);

        /// <summary>
        /// One per configuration, so the build callbacks advised on it reach the build it runs.
        /// </summary>
        public int get_BuildableProjectCfg(out IVsBuildableProjectCfg ppIVsBuildableProjectCfg)
        {
            // The ??= creates the object on the first call and returns the same one after that;
            // this method always returns S_OK.
            ppIVsBuildableProjectCfg = _buildableCfg ??= new PWABuildableProjectConfig(this);
            return VSConstants.S_OK;
        }

        public int get_CanonicalName(out string pbstrCanonicalName) => BaseProjectCfg.get_CanonicalName(out pbstrCanonicalName);

        public int get_Platform(out Guid pguidPlatform) => BaseProjectCfg.get_Platform(out pguidPlatform);

        public int get_IsPackaged(out int pfIsPackaged) => BaseProjectCfg.get_IsPackaged(out pfIsPackaged);

        public int get_IsSpecifyingOutputSupported(out int pfIsSpecifyingOutputSupported) => BaseProjectCfg.get_IsSpecifyingOutputSupported(out pfIsSpecifyingOutputSupported);

        public int get_TargetCodePage(out uint puiTargetCodePage) => BaseProjectCfg.get_TargetCodePage(out puiTargetCodePage);

        public int get_UpdateSequenceNumber(Microsoft.VisualStudio.OLE.Interop.ULARGE_INTEGER[] puliUSN) => BaseProjectCfg.get_UpdateSequenceNumber(puliUSN);

        public int get_RootURL(out string pbstrRootURL) => BaseProjectCfg.get_RootURL(out pbstrRootURL);

        #endregion
    }
}
