using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.VisualStudio.Configuration;
using PHP.VisualStudio.Debugger;
using PHP.VisualStudio.PhpProject;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
    /// <summary>
    /// Launches a php project via Visual Studio's debug entry points.
    /// </summary>
    internal class PhpProjectLauncher
    {
        #region Fields

        /// <summary>
        /// The hierarchy owner of the launcher.
        /// </summary>
        private PWAProject/*!*/_project;

        /// <summary>
        /// The debugger port.
        /// </summary>
        public int XDebugPort
        {
            // Read through the options service on every access, so a port changed in the options
            // takes effect on the next launch.
            get { return PWAPackage.Instance.GetPhpOptionsService().GetXDebugPort(); }
        }

        /// <summary>
        /// The unique session Id for the debugger on the document.
        /// </summary>
        public int SessionId
        {
            // Derived from the lower-cased project URL, so two URLs that differ only in case share
            // a session id. The value can be negative; LaunchFile2 writes it as hex with "X"
            // formatting.
            get { return _project.Url.ToLowerInvariant().GetHashCode(); }
        }
        #endregion

        internal PhpProjectLauncher(PWAProject project)
        {
            if (project == null)
            {
                throw new ArgumentNullException("project");
            }
            _project = project;
        }

        #region Helpers
        /// <summary>
        /// A launch counts as debugging unless the NoDebug flag bit is set. Other flags do not
        /// matter, so grfLaunch of zero means debugging.
        /// </summary>
        public static bool IsDebugging(uint grfLaunch)
        {
            return (grfLaunch & (uint)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug) != (uint)__VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug;
        }
        #endregion

        #region Launch APIs
        /// <summary>
        /// Launches the project's startup file using the same protocol as VS Web Applications.
        /// </summary>
        /// <param name="grfLaunch"></param>
        /// <returns>VSConstants.S_OK, or VSConstants.S_FALSE if the server could not be used.</returns>
        public int LaunchProject(uint grfLaunch)
        {
            // Only ProjectServerException and PhpConfigurationException are turned into a dialog
            // and S_FALSE. Any other exception is rethrown unchanged.
            try
            {
                string startupFile = _project.GetStartupFile();
                return LaunchFile(startupFile, grfLaunch);
            }
            catch (Exception e)
            {
                if (e is ProjectServerException || e is Web.Management.PHP.Config.PhpConfigurationException)
                {
                    // The dialog gets CloseProjectServer as its callback, and the server is closed
                    // again right after, so the next launch starts from a fresh server whatever
                    // the user picks.
                    PWAPackage.Instance.GetPhpInterpretersService().ShowInvalidPhpDialog(e.Message, _project.CloseProjectServer);
                    _project.CloseProjectServer();

                    // S_FALSE
                    return VSConstants.S_FALSE;
                }

                throw;
            }
        }

        /// <summary>
        /// Launches the file using the same protocol as VS Web Applications.
        /// </summary>
        /// <param name="file">The file.</param>
        /// <returns>VSConstants.S_OK</returns>
        public int LaunchFile(string file, uint grfLaunch)
        {
            // This always returns S_OK. Failures inside LaunchFile2 are either shown to the user
            // or thrown, never reported through the return value.
            LaunchFile2(file, grfLaunch);
            return VSConstants.S_OK;
        }
        #endregion

        #region Launch Helpers

        /// <summary>
        /// Ensures the server is up, and collects its process ID.
        /// </summary>
        /// <returns>The process ID of the server or NO_PROCESS(-1) if no process couldn't be obtained.</returns>
        /// <exception cref="ProjectServerException">The internal server failed for any reason.</exception>
        private int EnsureServerProcessId()
        {
            // A project without a server returns NO_PROCESS instead of throwing.
            int procId = NO_PROCESS;

            IProjectServer server = _project.GetProjectServer();
            if (server != null)
                procId = server.EnsureProcessID();

            return procId;
        }

        /// <summary>
        /// Ensures the server is up and configured for debug.
        /// </summary>
        /// <returns>The project server.</returns>
        /// <exception cref="ProjectServerException">The internal server failed for any reason.</exception>
        private IProjectServer EnsureServerDebugger()
        {
            // Unlike EnsureServerProcessId, this assumes the project has a server; a null server
            // here fails with a NullReferenceException.
            IProjectServer server = _project.GetProjectServer();

            // Any state other than OK becomes a ProjectServerException with an empty message.
            // LaunchProject shows that message in the invalid PHP dialog.
            var status = server.EnsureDebug();
            if (status != DebuggerState.OK)
                throw new ProjectServerException(String.Empty, status);

            return server;
        }

        const int NO_PROCESS = -1; // -1 means no process associated with the server

        /// <summary>
        /// Launch a file with the given time. This method does the work that LaunchFile does.
        /// </summary>
        /// <param name="url">The file.</param>
        /// <param name="grfLaunch"></param>
        private void LaunchFile2(string url, uint grfLaunch)
        {
            // It stays Guid.Empty when the server reports no process. SetupPhpDebugEngine then
            // leaves the engine unattached with bstrExe "-".
            Guid debugProcessGuid = Guid.Empty;
            bool isDebugging = IsDebugging(grfLaunch);
            bool useDebugger = isDebugging && PHPProjectPropertiesHelper.GetPHPDebuggingProperty(_project);

            VsDebugTargetInfo3? debugInfo = null;
            List<VsDebugTargetInfo3> targetInfoList;

            // The single & evaluates the license demand even when not debugging. When debugging
            // without a license this falls through to the else branch, so a null url shows the
            // error and nothing launches.
            if (isDebugging & LicensingUtils.DemandDebuggerLicense("9DD0D70B-6760-4C96-B1DC-03AAF937D95A"))
            {
                // Initiate debugging session.
                if (useDebugger)
                {
                    // ensure the server is running in debug mode
                    IProjectServer debugServ = EnsureServerDebugger();

                    // Get the PID of the server process
                    // It can be -1, for example, if the server is custom
                    int procId = EnsureServerProcessId();
                    // With a custom server that gives no PID, no host process is created, but the
                    // debug engine is still set up further down.
                    if (procId != NO_PROCESS)
                    {
                        PhpDebugger.Initialize();

                        // Connects to a running remote or local process.
                        debugProcessGuid = PhpDebugger.CreateHostProcess(procId, SessionId, DirectoryMapProvider.Create(_project), true, (debugServ.KillOnStop & KillOnStop.MyChildren) != 0/*KillChildren*/).ProcessGuid;
                    }

                    // The server's KillOnStop flags are split between two places: MyChildren goes
                    // to the host process and Myself goes to the engine options.
                    debugInfo = SetupPhpDebugEngine(debugProcessGuid, (debugServ.KillOnStop & KillOnStop.Myself) != 0/*KillProcess if PHP process ends*/);

                    // The query parameter carries SessionId in hex, for example 255 becomes "FF",
                    // so the request is tied to this debug session.
                    if (url != null)
                    {
                        // concatenate query string w/ XDEBUG_SESSION_START
                        url = global::PHP.Project.Utils.AppendQueryToUrl(url, "XDEBUG_SESSION_START=" + SessionId.ToString("X"));
                    }
                }
            }
            else if (url == null)
            {
                // Without a url there is no page to open and no engine to wait for, so the launch
                // stops here.
                global::PHP.Project.Utils.ShowErrorMessage(_project, Resources.WaitForPageWithoutDebugError);
                return;
            }

            // Make sure the server is up before creating the php engine launch options
            EnsureServerProcessId();

            // Created before the try block so the finally block can free every target that was
            // added, even if browser setup throws.
            targetInfoList = new List<VsDebugTargetInfo3>();

            try
            {
                if (debugInfo != null)
                {
                    targetInfoList.Add(debugInfo.Value);
                }

                // Stay false when url is null. LaunchDebuggers3 then still launches any engine
                // target but does not open a browser itself.
                bool launchDone;
                bool isBrowserIE;

                if (url != null)
                {
                    BrowserTarget target = new BrowserTarget(_project);
                    target.GetBrowserLaunchTarget(grfLaunch, url, targetInfoList, out launchDone, out isBrowserIE);
                }
                else
                {
                    launchDone = false;
                    isBrowserIE = false;
                }

                // Launch the debugger
                if (!LaunchDebuggers3(_project, targetInfoList, url, grfLaunch, isBrowserIE, launchDone))
                {
                    // Abort debugging if we couldn't start.
                    PhpDebugger.Abort();

                    global::PHP.Project.Utils.ShowErrorMessage(_project, Resources.UnableToStartDebugging);
                }
            }
            finally
            {
                // Free anything that had been allocated on COM task heap
                foreach (VsDebugTargetInfo3 info in targetInfoList)
                {
                    // pDebugEngines is freed without a zero check. Every target in the list has to
                    // carry a CoTaskMem allocation here, including targets added by BrowserTarget.
                    Marshal.FreeCoTaskMem(info.pDebugEngines);
                    if (info.pStartupInfo != IntPtr.Zero)
                    {
                        Marshal.FreeCoTaskMem(info.pStartupInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Constructs the debug engine instance and attaches it to a local process.
        /// </summary>
        /// <param name="processGuid">The process guid as obtained from the PhpDebugger.CreateHostProcess() method.</param>
        /// <param name="killProcessOnStop">If true the debug engine will attempt to kill the process when the debugging session has ended.</param>
        /// <returns></returns>
        private static VsDebugTargetInfo3 SetupPhpDebugEngine(Guid processGuid, bool killProcessOnStop)
        {
            // bstrExe and bstrOptions are strings in the COM struct, and the options are separated
            // by ';', for example "HOST_PROCESS=True;ATTACH_RUNNING=True;TERMINATE_ON_STOP=True".
            VsDebugTargetInfo3 targetInfo = new VsDebugTargetInfo3();
            targetInfo.dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_LaunchByWebServer;
            targetInfo.bstrExe = "-";
            targetInfo.bstrOptions = "HOST_PROCESS=True";
            if (processGuid != Guid.Empty)
            {
                targetInfo.bstrExe = processGuid.ToString();
                targetInfo.bstrOptions += ";ATTACH_RUNNING=True";
            }
            if (killProcessOnStop)
            {
                targetInfo.bstrOptions += ";TERMINATE_ON_STOP=True";
            }

            Guid phpEngineGuid = new Guid("{A8AAE11E-E621-4E6F-B11C-3C754B988D69}");

            targetInfo.guidLaunchDebugEngine = phpEngineGuid;
            targetInfo.LaunchFlags = (uint)(__VSDBGLAUNCHFLAGS.DBGLAUNCH_StopDebuggingOnEnd | __VSDBGLAUNCHFLAGS.DBGLAUNCH_WaitForAttachComplete);
            // The count has to match the single GUID copied into pDebugEngines below.
            targetInfo.dwDebugEngineCount = 1;

            // allocate an array to deliver with the VsDebugTargetInfo3 struct
            IntPtr ptrEngines = Marshal.AllocCoTaskMem(Marshal.SizeOf(phpEngineGuid));
            // The caller owns this memory; it is released with FreeCoTaskMem in LaunchFile2's
            // finally block.
            Marshal.StructureToPtr(phpEngineGuid, ptrEngines, false);
            targetInfo.pDebugEngines = ptrEngines;
            return targetInfo;
        }

        /// <summary>
        /// Launch any number of debuggers.
        /// </summary>
        /// <param name="infos"></param>
        /// <param name="url"></param>
        /// <param name="grfLaunch"></param>
        /// <param name="serviceProvider"></param>
        /// <param name="browserLaunchedOnUrl"></param>
        /// <param name="browserIsIE"></param>
        /// <returns></returns>
        private bool LaunchDebuggers3(IServiceProvider/*!*/serviceProvider, List<VsDebugTargetInfo3>/*!*/infos, string url,
            uint grfLaunch, bool browserLaunchedOnUrl, bool browserIsIE)
        {
            // The exception type is ArgumentException, not ArgumentNullException, so callers
            // catching by type should expect that.
            if (serviceProvider == null)
            {
                throw new ArgumentException("serviceProvider");
            }

            try
            {
                bool jsOnly = false;
                bool isRunning;
                IWebBrowserService service;

                if (!IsDebugging(grfLaunch))
                {
                    // The debugger is skipped only when not debugging and every target is a plain
                    // CreateProcess launch. An empty list also counts as jsOnly.
                    jsOnly = true;
                    foreach (VsDebugTargetInfo3 info in infos)
                    {
                        if (info.dlo != (uint)DEBUG_LAUNCH_OPERATION.DLO_CreateProcess)
                        {
                            jsOnly = false;
                            break;
                        }
                    }
                }

                if (!jsOnly)
                {
                    IVsDebugger3 debugger = (IVsDebugger3)serviceProvider.GetService(typeof(IVsDebugger));
                    // Filled in by LaunchDebuggers3; it must have one slot per target info.
                    VsDebugTargetProcessInfo[] processInfo = new VsDebugTargetProcessInfo[infos.Count];
                    // Launch the debugger
                    ErrorHandler.ThrowOnFailure(debugger.LaunchDebugTargets3((uint)infos.Count, infos.ToArray(), processInfo));
                }

                isRunning = false;
                service = Shell.Services.GetService<IWebBrowserService>(PWAPackage.Instance);
                if (service != null)
                {
                    service.IsRunning(out isRunning);
                }

                // The web browser service is only used when nothing has launched the page yet. If
                // the service is missing, isRunning stays false and this branch is skipped, so
                // service is never null here.
                if (!browserLaunchedOnUrl && browserIsIE && isRunning)
                {
                    int hRes = service.Launch(url);
                    if (ErrorHandler.Failed(hRes))
                    {
                        throw new System.Runtime.InteropServices.COMException(Resources.Project_BrowserNotLaunched, hRes);
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including a failed LaunchDebugTargets3, is turned into a false
                // return value; the HRESULT is not kept.
                System.Diagnostics.Trace.WriteLine("Exception : " + e.Message);
                Marshal.GetHRForException(e);
                return false;
            }

            return true;
        }
        #endregion
    }
}
