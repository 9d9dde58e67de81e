/*
 * Provides one build configuration of a Phalanger project, chiefly to start the debugger.
 * DebugLaunch first lets a license check strip debugging from the launch flags. It then fills a
 * VsDebugTargetInfo from configuration properties, falling back to the project's output assembly
 * and its folder, and hands it to the shell. The buildable configuration object is created once
 * per configuration and reused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools.Project;

namespace PHP.Project.Phalanger {
    internal class PhalangerProjectCfg : CommonProjectConfig {
        /// <summary>
        /// Created on the first get_BuildableProjectCfg call and returned on every later one.
        /// </summary>
        private BuildableProjectConfig buildableProjectCfg;

        #region Properties
        private PhalangerProject Project {
            get {
                return ProjectMgr as PhalangerProject;
            }
        }
        #endregion

        #region ctor
        public PhalangerProjectCfg(CommonProjectNode project, string configuration)
            : base(project, configuration) {
        }
        #endregion

        /// <summary>
        /// True if debugging is about to start.
        /// </summary>
        private static bool IsDebugging(uint grfLaunch) {
            // Debugging is on unless the NoDebug bit is set in grfLaunch: flags that contain
            // NoDebug give false, and flags of zero give true.
            return ((uint)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug & grfLaunch) != (uint)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug;
        }

        /// <summary>
        /// Demands Debugger license if needed.
        /// Turns debugging off if not allowed.
        /// </summary>
        private void DemandDebuggerLicense(ref uint grfLaunch) {
            // When the license is refused, the NoDebug bit is added to the caller's flags, so the
            // launch still goes ahead but without a debugger.
            if (IsDebugging(grfLaunch))
                if (!Renvilia.VisualStudio.Shell.LicensingUtils.DemandDebuggerLicense())
                    grfLaunch |= (uint)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug;
        }

        #region Overriden methods

        public override int DebugLaunch(uint grfLaunch) {

            // Must run before the flags are copied into info.grfLaunch, since it may change them.
            DemandDebuggerLicense(ref grfLaunch);

            try {
                VsDebugTargetInfo info = new VsDebugTargetInfo();
                // The structure must carry its own marshaled size.
                info.cbSize = (uint)Marshal.SizeOf(info);
                info.dlo = Microsoft.VisualStudio.Shell.Interop.DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;

                string startProgram = this.GetConfigurationProperty("StartProgram", true);
                if (string.IsNullOrEmpty(startProgram)) {
                    // With no StartProgram, the built output assembly of this configuration is
                    // run.
                    info.bstrExe = Project.GetOutputAssembly(this.ConfigName);
                }
                else {
                    info.bstrExe = startProgram;
                }

                string workDir = this.GetConfigurationProperty("WorkingDirectory", false);
                if (String.IsNullOrEmpty(workDir))
                    info.bstrCurDir = Path.GetDirectoryName(info.bstrExe);
                else
                    info.bstrCurDir = workDir;

                string cmdLineArgs = this.GetConfigurationProperty("CommandLineArguments", false);
                if (!string.IsNullOrEmpty(cmdLineArgs)) info.bstrArg = cmdLineArgs;
                
                // Backward Compatible if the CommandLineAguments is empty
                if (string.IsNullOrEmpty(info.bstrArg)) {
                    cmdLineArgs = this.GetConfigurationProperty("CmdArgs", false);
                    if (!string.IsNullOrEmpty(cmdLineArgs)) info.bstrArg = cmdLineArgs;
                }

                string remoteMachine = this.GetConfigurationProperty("RemoteDebugMachine", false);
                if (!string.IsNullOrEmpty(remoteMachine)) {
                    info.bstrRemoteMachine = remoteMachine;
                }

                info.fSendStdoutToOutputWindow = 0;
                string value = this.GetConfigurationProperty("EnableUnmanagedDebugging", false);

                // Only a case-insensitive "true" selects the custom engine CLSID below; any other
                // value, or none, selects the managed-only engine.
                if (value != null && String.Compare(value, "true", StringComparison.OrdinalIgnoreCase) == 0) {
                    info.clsidCustom = new Guid("{3B476D35-A401-11D2-AAD4-00C04F990171}");
                } else {
                    info.clsidCustom = Microsoft.VisualStudio.VSConstants.CLSID_ComPlusOnlyDebugEngine;
                }
                info.grfLaunch = grfLaunch;
                VsShellUtilities.LaunchDebugger(Project.Site, info);
            }
            catch (Exception e) {
                // Any failure during setup or launch is traced and returned as the exception's
                // HRESULT instead of S_OK.
                Trace.WriteLine("Exception : " + e.Message);
                return Marshal.GetHRForException(e);
            }

            return VSConstants.S_OK;
        }

        public override int get_BuildableProjectCfg(out IVsBuildableProjectCfg pb) {
            // One buildable configuration per configuration object; later calls return the same
            // instance.
            if (this.buildableProjectCfg == null) this.buildableProjectCfg = new BuildableProjectConfig(this);
            pb = this.buildableProjectCfg;
            return VSConstants.S_OK;
        }
        #endregion
    }
}
