using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools.Project;
using PHP.Project;
using PHP.VisualStudio.Debugger;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Renvilia.VisualStudio.PHP.WebApplication;
using Renvilia.VisualStudio.ProjectSystem;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace Renvilia.VisualStudio.PHP.WebApplication
{
	/// <summary>
	/// Launches the specified web project, optionally with the PHP debugger attached.
	/// </summary>
	class WebProjectLauncher
	{
		readonly IProject _project;
		readonly IWebEnvironmentLauncher _env;
		readonly IServiceProvider _site;
		readonly LaunchSettings _launchSettings;

		public string XdebugIdeKey => _project.Settings.XdebugIdeKey(_project.ProjectDir);

		public WebProjectLauncher (IServiceProvider site, IProject project, IWebEnvironmentLauncher env)
		{
			_site = site;
			_project = project;
			_env = env;
			_launchSettings = new LaunchSettings(project.ProjectDir, project.Settings, env);
		}

		#region Private Static Methods

		/// <summary>
		/// Builds the launch target for the PHP debug engine. The caller owns the memory at
		/// pDebugEngines and must release it with Marshal.FreeCoTaskMem; LaunchFile does this in
		/// its finally block.
		/// </summary>
		static VsDebugTargetInfo4 SetupPhpDebugEngine(Guid processGuid, bool killProcessOnStop)
		{
			VsDebugTargetInfo4 info = new VsDebugTargetInfo4();
			info.dlo = (uint)DEBUG_LAUNCH_OPERATION.DLO_Custom;

			// "-" is the executable when there is no host process to attach to. Options form a
			// ';'-separated list that the flags below extend.
			info.bstrExe = "-";
			info.bstrOptions = "HOST_PROCESS=True";
			if (processGuid != Guid.Empty)
			{
				info.bstrExe = processGuid.ToString();
				info.bstrOptions += ";ATTACH_RUNNING=True";
			}
			if (killProcessOnStop)
			{
				info.bstrOptions += ";TERMINATE_ON_STOP=True";
			}

			// Set the debug engine to the AD7 debug engine
			Guid engine = new Guid("{A8AAE11E-E621-4E6F-B11C-3C754B988D69}");
			info.guidLaunchDebugEngine = engine;

			// Set the transport with the required constants
			info.LaunchFlags = 0x00008020u;
			// Indicate debug engine count
			info.dwDebugEngineCount = 1;
			// Copy Debug engine guids to unmanaged memory
			IntPtr all_engines =
				Marshal.AllocCoTaskMem(Marshal.SizeOf(engine));
			// This copies the engine GUID into the CoTaskMem block, so the caller still has to
			// free it.
			Marshal.StructureToPtr(engine, all_engines, false);
			info.pDebugEngines = all_engines;

			return info;
		}

		void LaunchDebuggers4(IServiceProvider serviceProvider, List<VsDebugTargetInfo4> infos, string url,
			__VSDBGLAUNCHFLAGS grfLaunch, bool browserLaunchedOnUrl, bool browserIsIE) {
			if (serviceProvider == null) {
				throw new ArgumentException("serviceProvider");
			}

			// The debugger is skipped only under NoDebug when every target is DLO_AlreadyRunning.
			// An empty list counts as all already running, so nothing is launched.
			bool launchCallerOnly = false;
			if ((grfLaunch & __VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug) != 0) {
				launchCallerOnly = true;
				foreach (VsDebugTargetInfo4 info in infos) {
					if (info.dlo != (uint)DEBUG_LAUNCH_OPERATION.DLO_AlreadyRunning) {
						launchCallerOnly = false;
						break;
					}
				}
			}

			if (!launchCallerOnly) {
				// get the vsdebugger2 service from the global service provider
				IVsDebugger4 debugger2 = serviceProvider.GetService(typeof(IVsDebugger)) as IVsDebugger4;
				var ppts = new VsDebugTargetProcessInfo[infos.Count];

				// launch the next debugee specified in the VsDebugTargetInfo struct
				debugger2.LaunchDebugTargets4(
							(uint)infos.Count,
							infos.ToArray(),
							ppts);
			}

			// This stays false when the browser service is missing, which keeps the Launch call
			// below from running on a null service.
			bool browserLaunchRequired = false;

			IWebBrowserService service = Services.GetService<IWebBrowserService>(PWAPackage.Instance);
			if (service != null)
			{
				service.IsRunning(out browserLaunchRequired);
			}

			if (!browserLaunchedOnUrl && browserIsIE && browserLaunchRequired)
			{
				int hr = service.Launch(url);
				if (ErrorHandler.Failed(hr))
				{
					// The failing HRESULT is kept on the exception.
					throw new COMException(Resources.Project_BrowserNotLaunched, hr);
				}
			}
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Starts the web server and launches the debugger and/or the browser.
		/// </summary>
		/// <param name="flags">The debugging launch options from the DBGLAUNCHINFO structure.</param>
		/// <param name="url">The url to open in the browser or null to launch no browser.</param>
		public int LaunchFile(__VSDBGLAUNCHFLAGS flags, string url)
		{
			bool noDebug = ((flags & __VSDBGLAUNCHFLAGS.DBGLAUNCH_NoDebug) != 0);
			// A failed license demand turns a debug launch into a run without the debugger.
			bool debug = !noDebug && LicensingUtils.DemandDebuggerLicense();

			// [telemetry]
			GuardedOperations.Call(this, () =>
			{
				var env = _project.Environment;
				if (env != null)
				{
					Services.Telemetry.TrackEvent(
						"WebProjectLauncher.LaunchFile",
						properties: new Dictionary<string, string>
						{
							{ "Debug", debug.ToString() },
							{ "Runtime", env.Id.RuntimeName },
							{ "RuntimePath", env.Id.Path },
							{ "RuntimeVersion", env.Id.RuntimeVersion.ToString() },
							{ "RuntimeType", env.Id.Type.ToString() },
							{ "HostName", env.Id.HostName },
						});
				}
			});

			var launchBrowser = url != null;

			var infos = new List<VsDebugTargetInfo4>();

			// With no debugger and no browser, nothing would request the page, so the launch is
			// refused before the server starts.
			if (!debug && !launchBrowser)
			{
				Utils.ShowErrorMessage(_site, Resources.WaitForPageWithoutDebugError);
				return VSConstants.S_FALSE;
			}
			
			// If the issues wizard is cancelled, the call returns before any server process is
			// started.
			if (!Services.ProjectCreatorService.OpenIssuesWizard(_project.Environment, debug ? IssueFlags.DebuggerOnly : 0, null))
				return VSConstants.S_FALSE;

			// -1 marks "no server process". The debug target then gets an empty process GUID and
			// is not attached to a running process.
			var port = -1;
			var pid = -1;


			try
			{
				pid = _env.LaunchServer();
				port = _env.XdebugPort;
			}
			catch (Exception ex)
			{
				TrackHelpers.TrackException(ex, new Dictionary<string, string>());
				// A bare throw rethrows after tracking and keeps the original stack trace.
				throw;
			}

			#region PhpDebugger Specific

			if (debug)
			{
				Guid processGuid;
				if (pid != -1)
				{
					// The IDE key is passed to the proxy only on this path; a direct connection
					// uses just the port.
					if (_launchSettings.DBGpProxyEnabled)
					{
						using (new WaitDialog(
							"DBGp proxy",
							string.Format("Connecting with DBGp proxy on '{0}:{1}'...", _launchSettings.DBGpProxyHost, _launchSettings.DBGpProxyPort),
							_site))
						{
							PhpDebugger.Initialize(port, _launchSettings.DBGpProxyHost, _launchSettings.DBGpProxyPort, XdebugIdeKey);
						}
					}
					else
					{
						PhpDebugger.Initialize(port, null, 0, null);
					}
					// The host process ties the debug session to the server pid. Stopping the
					// debugger also ends that process when the environment controls its server.
					processGuid = PhpDebugger.CreateHostProcess(pid, XdebugIdeKey, DirectoryMapProvider.Create(this._project, this._env), true, _env.KillOnStop == KillOnStopEnum.ControlledByEnvironment).ProcessGuid;
				}
				else
				{
					processGuid = Guid.Empty;
				}

				// Setup the debug engine.
				VsDebugTargetInfo4 info = SetupPhpDebugEngine(processGuid, _env.KillOnStop == KillOnStopEnum.Process);
				infos.Add(info);

				// The session parameter is added only when a browser will actually open the URL.
				if (launchBrowser && _env.RequiresXdebugQueryParameter)
				{
					// xdebug enables xdebug using XDEBUG_SESSION_START=<key> GET query parameter,
					url = Utils.AppendQueryToUrl(url, "XDEBUG_SESSION_START=" + XdebugIdeKey);
				}
			}
			#endregion

			// The finally block frees unmanaged memory for every target, including those added by
			// BrowserTarget through pStartupInfo.
			try
			{
				bool reuseIdeInstanceIE = false;
				bool browserIsIE = false;
				if (launchBrowser)
				{
					var target = new BrowserTarget(_project, ((PWAProject)_site).GetProjectGuid());
					target.GetBrowserLaunchTarget(flags, url, infos, out reuseIdeInstanceIE, out browserIsIE);
				}

				// Now launch the process with the debugger attached, or just poke the debuggers into life
				try
				{
					LaunchDebuggers4(_site, infos, url, flags, browserIsIE, reuseIdeInstanceIE);
				}
				catch (Exception ex)
				{
					// Launch failures are reported rather than rethrown. The PHP debugger is
					// aborted, and the method still returns S_OK.
					Trace.WriteLine("Exception : " + ex.Message);
					PhpDebugger.Abort();
					Utils.ShowErrorMessage(_site, string.Format(Resources.UnableToStartDebugging, ex.Message));
				}
			}
			finally
			{
				foreach (var info in infos)
				{
					if (info.pDebugEngines != IntPtr.Zero)
						Marshal.FreeCoTaskMem(info.pDebugEngines);
					if (info.pStartupInfo != IntPtr.Zero)
						Marshal.FreeCoTaskMem(info.pStartupInfo);
				}
			}

			return VSConstants.S_OK;
		}

		public int LaunchProject(__VSDBGLAUNCHFLAGS flags)
		{
			// A null launch URL means no browser; without debugging, that makes LaunchFile refuse.
			return LaunchFile(flags, _launchSettings.GetLaunchUrl());
		}

		#endregion
	}
}
