/*
 * Runs the startup project's PHP script through a command-line environment launcher when Visual
 * Studio asks for debug targets. After the environment is checked, a debug launch yields one
 * DebugLaunchSettings that creates the interpreter process with the PHP debug engine attached,
 * once PhpDebugger.InitializeAsync has been awaited on the launcher's Xdebug port. A non-debug
 * launch starts the interpreter directly with Process.Start, optionally inside cmd.exe so the
 * console pauses at exit, and returns no targets. Both paths read the startup file and the
 * environment variables from the project settings, with project variables following the system
 * ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Debug;
using PHP.VisualStudio.Debugger;
using Renvilia.VisualStudio.PHP.WebApplication;
using Renvilia.VisualStudio.Shell;
using Renvilia.PHP.Nodes.Environments;
using Microsoft.VisualStudio.ProjectSystem.VS.Debug;
using Microsoft.VisualStudio.Shell.Interop;
using static Renvilia.VisualStudio.Shell.Services;

using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.ProjectSystem;
using System.Diagnostics;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger
{
    public class PhpCliDebugQueryTarget : IDebugQueryTarget
    {
        /// <summary>
        /// Static, so it applies to every instance. When it is true, non-debug runs are wrapped in
        /// cmd.exe with a trailing pause.
        /// </summary>
        public static bool WaitOnExitNoDebug = true;

        readonly IProjectSettingsStorage/*!*/_settings;
        readonly IPhpEnvironment/*!*/_env;

        public PhpCliDebugQueryTarget(IProjectSettingsStorage/*!*/settings, IPhpEnvironment/*!*/env)
        {
            this._settings = settings;
            this._env = env;
        }

        string/*!*/ResolveStartupFileFromProject()
        {
            string path = _settings.GetProperty<string>(ProjectProperties.StartupFile);
            // Fails before any process starts. A null or empty StartupFile property aborts the
            // launch instead of running the interpreter without a script.
            if (String.IsNullOrEmpty(path)) throw new ApplicationException("No startup file is defined for the startup project.");
            return path;
        }

        DebugLaunchSettings/*!*/SetupPhpCliDebugInfo(DebugLaunchOptions launchOptions, ICliEnvironmentLauncher/*!*/envLauncher)
        {
            // The trailing backslash is added to the working directory. The launch options passed
            // in are kept, and the debug flag is OR-ed in below.
            var debugInfo = new DebugLaunchSettings(launchOptions)
            {
                LaunchOperation = DebugLaunchOperation.CreateProcess,
                Executable = envLauncher.RuntimePath,
                CurrentDirectory = PathUtils.EnsureTrailingBackSlash(envLauncher.WorkingDirectory),
                LaunchOptions = launchOptions
            };

            // CreateProcess command contains both the name/path of the executable and its arguments
            var startupFilePath = this.ResolveStartupFileFromProject();
            var cmdargs = envLauncher.CmdArgs;

            // Example: with startup file C:\site\run.php and CmdArgs "-v", Arguments becomes
            // "\"C:\site\run.php\" -v". Runtime args do not go here; they travel in
            // INTERPRETER_OPTIONS.
            debugInfo.Arguments = '"' + startupFilePath + "\" " + cmdargs;

            // append interpreter options
            var runtimeArgs = envLauncher.GetRuntimeArgs(true);
            if (!String.IsNullOrWhiteSpace(runtimeArgs))
            {
                // Semicolons separate the options, so any semicolon inside the runtime args is
                // doubled: "-d a=1;b" is sent as "-d a=1;;b".
                debugInfo.Options += ";INTERPRETER_OPTIONS=" + runtimeArgs.Replace(";", ";;");
            }

            // Note, that setting CREATE_NO_WINDOW to false causes a new console window to be open shortly when
            // running php.exe (i.e. when using a developement built web server); 
            // not setting this option to false causes sometimes a console windows to pop up for the XDEBUG connection:
            debugInfo.Options += ";CREATE_NO_WINDOW=false";

            // collect environment variables
            foreach (var env in CollectEnvironmentVariables())
            {
                debugInfo.Environment[env.Key] = env.Value;
            }

            // Assigned after the collected variables, so a system or project XDEBUG_CONFIG is
            // always overwritten.
            debugInfo.Environment["XDEBUG_CONFIG"] = "idekey=php4vs";

            if (DebuggerHelpers.IsDebugging(launchOptions))
            {
                // Call our debugger
                Guid engineGuid = new Guid("{A8AAE11E-E621-4E6F-B11C-3C754B988D69}"); // PhpDebugEngine.Guid_PDE_String
                debugInfo.LaunchDebugEngineGuid = engineGuid;

                // Added on top of the caller's options, so whatever flags were requested are kept.
                debugInfo.LaunchOptions |= DebugLaunchOptions.AttachToSpecifiedProcess;
            }

            return debugInfo;
        }

        private IDictionary<string, string> GetProjectEnvironmentVariables()
        {
            string[] environmentVariables = _settings.GetProperty<string[]>(ProjectProperties.EnvironmentVariables);

            Dictionary<string, string> dict = new Dictionary<string, string>();
            if (environmentVariables != null)
            {
                foreach (string str in environmentVariables)
                {
                    int length = str.IndexOf('=');

                    // Splits each entry at its first '=': "A=1" gives A→"1", "A=" and "A" give
                    // A→"", "=x" has its '=' at index 0 and becomes key "=x" with an empty value.
                    // With duplicate keys the later entry wins.
                    dict[length > 0 ? str.Remove(length) : str] = length > 0 ? (length < str.Length - 1 ? str.Substring(length + 1) : String.Empty) : String.Empty;
                }
            }
            return dict;
        }

        private IEnumerable<KeyValuePair<string, string>>/*!!*/CollectEnvironmentVariables()
        {
            var variables = Environment.GetEnvironmentVariables();
            foreach (string key in variables.Keys)
                yield return new KeyValuePair<string, string>(key, (string)variables[key]);

            // Yielded after the process variables, so when a caller assigns the pairs into a
            // dictionary, a project value replaces the system value of the same name.
            var projectEnvironmentVariables = GetProjectEnvironmentVariables();
            if (projectEnvironmentVariables != null)
            {
                foreach (KeyValuePair<string, string> kvp in projectEnvironmentVariables)
                    yield return kvp;
            }
        }

        /// <summary>
        /// The settings are built before the debugger is initialized, so a missing startup file
        /// throws before anything starts listening on the Xdebug port.
        /// </summary>
        async Task<IReadOnlyList<IDebugLaunchSettings>> StartWithDebuggerAsync(DebugLaunchOptions launchOptions, ICliEnvironmentLauncher/*!*/cliEnv)
        {
            // setup debugging marshalling so PHP (XDebug engine) will call us
            var settings = SetupPhpCliDebugInfo(launchOptions, cliEnv);

            // wait for PHP script to connect
            // * wait for dbgp connection, handled by external library code
            // * create correct process that will "attach" to debugger
            await PhpDebugger.InitializeAsync(cliEnv.XdebugPort, null, 0, null);

            // Return DebugLaunchSettings
            return new IDebugLaunchSettings[] { settings };
        }

        void StartWithoutDebugger(ICliEnvironmentLauncher/*!*/cliEnv)
        {
            var startupFilePath = this.ResolveStartupFileFromProject();
            var cmdargs = cliEnv.CmdArgs;
            var runtimeArgs = cliEnv.GetRuntimeArgs(false);

            // compose arguments for php interpreter:
            string args = runtimeArgs + " \"" + startupFilePath + "\" " + cmdargs;
            string runtimePath = cliEnv.RuntimePath;

            // allow to wait (in console window) on PHP script exit (ignore server output otherwise)
            if (WaitOnExitNoDebug)
            {
                // Example: php.exe at C:\php\php.exe with args "-d x \"a.php\"" becomes /c
                // ""C:\php\php.exe" -d x "a.php" & pause". The outer quote pair wraps the whole
                // command, and the pause keeps the console open after the script exits.
                args = "/c \"\"" + runtimePath + "\" " + args + " & pause\"";  //  /k=keep running, /c=exit after execution finishes
                runtimePath = System.IO.Path.Combine(Environment.SystemDirectory, "cmd.exe");
            }

            var start_info = new ProcessStartInfo(runtimePath, args);

            start_info.WorkingDirectory = cliEnv.WorkingDirectory;

            var env = CollectEnvironmentVariables();
            foreach (var environmentVariable in env)
            {
                start_info.EnvironmentVariables[environmentVariable.Key] = environmentVariable.Value;
            }

            // The variables set in EnvironmentVariables are applied only when UseShellExecute is
            // false.
            start_info.UseShellExecute = false; // ensure we inherit standard input and output :/; but we need to redirect environment variables as well ...

            // The started process is not tracked or awaited. Once it starts, the launch is
            // complete from Visual Studio's point of view.
            Process.Start(start_info);
        }

        public async Task<IReadOnlyList<IDebugLaunchSettings>> QueryDebugTargetsAsync(DebugLaunchOptions launchOptions)
        {
            try
            {
                bool debugging = DebuggerHelpers.IsDebugging(launchOptions);
                // If the first license demand fails, a second demand decides whether debugging
                // stays on. If that also fails, the run goes down the non-debug path below.
                if (debugging && !LicensingUtils.DemandDebuggerLicense()) 
                { 
                    debugging &= LicensingUtils.DemandDebuggerLicense();
                }

                DebugLaunchHelpers.ValidateEnvironment(_env, debugging);

                // A launcher of another kind gives null here, which RequiresCliEnvLauncher turns
                // into an InvalidOperationException.
                var cliEnv = _env.Launcher as ICliEnvironmentLauncher;
                DebugLaunchHelpers.RequiresCliEnvLauncher(cliEnv);

                if (debugging)
                {
                    // Await Run
                    return await StartWithDebuggerAsync(launchOptions, cliEnv);
                }
                else
                {
                    // Run
                    StartWithoutDebugger(cliEnv);
                    // The interpreter was already started above, so the debugger is given nothing
                    // to launch.
                    return Array.Empty<IDebugLaunchSettings>();
                }
            }
            catch (Exception ex)
            {
                // Every failure, including cancellation from the environment check, passes through
                // the handler and is then rethrown with its original stack.
                ex.HandlerExceptionFromLaunchDebugTargetProvider();
                throw;
            }
        }

        public async Task<int> QueryDebugTargetsCountAsync(DebugLaunchOptions launchOptions)
        {
            // The count is found by running the full query, so asking for the count also validates
            // the environment and may start the PHP process.
            var targets = await QueryDebugTargetsAsync(launchOptions);
            return targets.Count;
        }
    }
}
