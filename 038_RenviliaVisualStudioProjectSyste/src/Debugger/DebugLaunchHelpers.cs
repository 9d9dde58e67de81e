/*
 * Prepares the pieces that PHP debug launches share: it fetches and checks the environment's web
 * launcher, runs the environment issue check, and rejects missing launchers, environments or
 * projects with InvalidOperationException. It also builds the DebugLaunchSettings that hand a PHP
 * process to the debug engine. With a server process, SetupPhpDebugLaunchWithProxy first awaits
 * PhpDebugger.InitializeAsync, directly or through a DBGp proxy, then creates a host process whose
 * Guid becomes the attach target. The remaining helpers add the Xdebug session query to a launch
 * URL and fill the settings' environment, where profile values override the process environment.
 */
using System;
using Microsoft.VisualStudio.ProjectSystem;
using PHP.Project;
using PHP.VisualStudio.Debugger;
using static Renvilia.VisualStudio.Shell.Services;
using Renvilia.VisualStudio.PHP.WebApplication;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using System.Threading.Tasks;
using Renvilia.PHP.Nodes.Project;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudioTools.Project;
using System.Runtime.InteropServices;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Environments;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using System.Net.Sockets;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    internal static class DebugLaunchHelpers
    {
        /// <summary>
        /// Reads environment.Launcher through GuardedOperations.Call. A null launcher and a
        /// launcher that is not an IWebEnvironmentLauncher are each logged and turned into null
        /// rather than an exception, so callers are expected to check the result, for instance with
        /// RequiresWebEnvLauncher.
        /// </summary>
        internal static IWebEnvironmentLauncher GetEnvironmentLauncher(this IPhpEnvironment environment)
        {
            var envLauncher = GuardedOperations.Call(
                environment,
                () => { return environment.Launcher; },
                null);

            if (envLauncher == null)
            {
                IFeedbackService.LogEntry(true, "Renvilia.VisualStudio.Project", " Environment.Launcher failed.");
                return null;
            }

            var webEnv = envLauncher as IWebEnvironmentLauncher;
            if (webEnv == null)
            {
                IFeedbackService.LogEntry(true, "Renvilia.VisualStudio.Project", " Environment.Launcher is not an instance of IWebEnvironmentLauncher.");
                return null;
            }

            return webEnv;
        }

        internal static void ValidateEnvironment(this IPhpEnvironment/*!*/environment, bool debugPhp)
        {
            // Debugging adds IssueFlags.DebuggerOnly to BuildAction. If the wizard reports false,
            // the run stops with OperationCanceledException rather than launching against an
            // environment with open issues.
            if (!ProjectCreatorService.OpenIssuesWizard(environment, debugPhp ? IssueFlags.BuildAction | IssueFlags.DebuggerOnly : IssueFlags.BuildAction, null))
            {
                throw new OperationCanceledException("Project run was cancelled.");
            }
        }

        internal static void RequiresCliEnvLauncher(ICliEnvironmentLauncher/*!*/environment)
        {
            if (environment == null) throw new InvalidOperationException("Cannot initiate debug session. Cli environment launcher is not available.");
        }

        internal static void RequiresWebEnvLauncher(IWebEnvironmentLauncher/*!*/environment)
        {
            if (environment == null) throw new InvalidOperationException("Cannot initiate debug session. Web environment launcher is not available.");
        }

        internal static void RequiresCliEnv(IPhpEnvironment/*!*/cliEnv)
        {
            if (cliEnv == null) throw new InvalidOperationException("Cannot initiate debug session. Cli environment not available.");
        }

        internal static void RequiresPhpProj(IProject/*!*/project)
        {
            if (project == null) throw new InvalidOperationException("Cannot initiate debug session. Php project is not available.");
        }

        public static DebugLaunchSettings SetupPhpDebugLaunch(Guid processGuid, bool killProcessOnStop)
        {
            return SetupPhpDebugLaunch(launchOptions: 0, processGuid: processGuid, killProcessOnStop: killProcessOnStop);
        }

        public static DebugLaunchSettings SetupPhpDebugLaunch(DebugLaunchOptions launchOptions, Guid processGuid, bool killProcessOnStop)
        {
            // Same engine Guid as the one used by the CLI target, so both kinds of launch go to
            // one debug engine.
            var engineGuid = new Guid("{A8AAE11E-E621-4E6F-B11C-3C754B988D69}");

            var debugInfo = new DebugLaunchSettings(launchOptions);
            debugInfo.LaunchOperation = DebugLaunchOperation.AlreadyRunning;
            // "-" stays as the executable only when there is no process Guid to attach to; the
            // branch below replaces it.
            debugInfo.Executable = "-"; // launch other application
            debugInfo.Options = "HOST_PROCESS=True";

            // Options is a semicolon-separated list. An attach with kill-on-stop ends up as
            // "HOST_PROCESS=True;ATTACH_RUNNING=True;TERMINATE_ON_STOP=True".
            if (processGuid != Guid.Empty)
            {
                // attach to an existing process
                debugInfo.Executable = processGuid.ToString(); // Guid.ToString()
                debugInfo.Options += ";ATTACH_RUNNING=True";
            }

            if (killProcessOnStop)
            {
                debugInfo.Options += ";TERMINATE_ON_STOP=True";
            }

            // PHP Debug Engine
            debugInfo.LaunchDebugEngineGuid = engineGuid;
            // Whatever launchOptions was passed to the constructor, the LaunchOptions property
            // ends up holding exactly these two flags.
            debugInfo.LaunchOptions = DebugLaunchOptions.StopDebuggingOnEnd | DebugLaunchOptions.AttachToSpecifiedProcess;  // "ATTACH_RUNNING"/"HOST_PROCESS" is enough in order to attach to a process, but soluotions could add an extention to DebugLaunchOptions. 

            return debugInfo;
        }

        public static async Task<DebugLaunchSettings> SetupPhpDebugLaunchWithProxy(IServiceProvider serviceProvider, DebugLaunchOptions launchOptions, 
            IDirectoryMapProvider mapProvider,
            IWebEnvironmentLauncher envLauncher,
            LaunchSettings legacyLaunchSettings,
            int serverProcessId,
            string ideKey
            )
        {
            // Set on both branches below. It stays Guid.Empty when there is no server process,
            // which produces the non-attaching settings.
            Guid processGuid;

            // The value -1 marks that there is no server process to attach to, so nothing waits
            // for a DBGp connection.
            if (serverProcessId != -1)
            {
                // wait for PHP script to connect
                // * wait for dbgp connection, handled by external library code
                // * create correct process that will "attach" to debugger
                if (legacyLaunchSettings.DBGpProxyEnabled)
                {
                    // The wait dialog stays open only while InitializeAsync is awaited, because
                    // the using statement disposes it once the connection step completes or
                    // throws.
                    using (var wait = new WaitDialog("DBGp proxy", string.Format("Connecting with DBGp proxy on '{0}:{1}'...", legacyLaunchSettings.DBGpProxyHost, legacyLaunchSettings.DBGpProxyPort), serviceProvider, 1, false, true))
                        await PhpDebugger.InitializeAsync(envLauncher.XdebugPort, legacyLaunchSettings.DBGpProxyHost, legacyLaunchSettings.DBGpProxyPort, ideKey);
                }
                else
                {
                    // Without a proxy the debugger listens on the launcher's Xdebug port only,
                    // with no proxy host or IDE key.
                    await PhpDebugger.InitializeAsync(envLauncher.XdebugPort, null, 0, null);
                }

                // The host process ends the server's processes when the environment controls its
                // server (the built-in server), while TERMINATE_ON_STOP below is set when the
                // debugged process itself is to be ended.
                processGuid = PhpDebugger.CreateHostProcess(serverProcessId, ideKey, mapProvider, true, envLauncher.KillOnStop == KillOnStopEnum.ControlledByEnvironment).ProcessGuid;
            }
            else
            {
                processGuid = Guid.Empty;
            }

            // Kill-on-stop for the debugged process itself applies only when the launcher's
            // setting is KillOnStopEnum.Process. The ControlledByEnvironment case was already
            // passed to the host process above.
            return DebugLaunchHelpers.SetupPhpDebugLaunch(launchOptions, processGuid: processGuid, killProcessOnStop: envLauncher.KillOnStop == KillOnStopEnum.Process);
        }


        /// <summary>
        /// Add XDEBUG_SESSION_START=&lt;ideKey&gt; into query. For built in PHP server, this is the absolute uri query.
        /// </summary>
        public static string WithXdebugQuery(this Uri/*!*/launchUrl, bool debugPhp, IWebEnvironmentLauncher/*!*/envLauncher, string XdebugIdeKey)
        {
            string webLaunchUrl = launchUrl.AbsoluteUri;

            if (debugPhp && envLauncher.RequiresXdebugQueryParameter)
            {
                webLaunchUrl = global::PHP.Project.Utils.AppendQueryToUrl(launchUrl.AbsoluteUri, "XDEBUG_SESSION_START=" + XdebugIdeKey);
            }

            return webLaunchUrl;
        }

        public static void CollectEnvironmentVariables(DebugLaunchSettings/*!*/settings, ILaunchProfile/*!*/profile)
        {
            // Fills the settings in this order: the current process environment, then profile
            // values overwriting keys with the same name, then XDEBUG_CONFIG forced last so
            // neither source can change the IDE key.
            var variables = Environment.GetEnvironmentVariables();
            foreach (string key in variables.Keys)
                settings.Environment[key] = (string)variables[key];

            if (profile.EnvironmentVariables != null)
            {
                foreach (string key in profile.EnvironmentVariables.Keys)
                    settings.Environment[key] = profile.EnvironmentVariables[key];
            }

            settings.Environment["XDEBUG_CONFIG"] = "idekey=php4vs";
        }
    }
}
