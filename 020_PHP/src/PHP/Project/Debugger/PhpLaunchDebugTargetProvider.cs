/*
 * Launches php.exe under the Visual Studio debugger for a .php file named in a workspace launch
 * configuration. LaunchDebugTarget reads the file and the debugger port from the configuration.
 * SetupDebugInfo builds the launch structure with the workspace folder and an XDEBUG_CONFIG
 * variable. The PHP debugger is initialized on that port before the shell starts the process.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Workspace;
using Microsoft.VisualStudio.Workspace.Debug;
using PHP.VisualStudio.Debugger;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace PHP.Project.Debugger
{
    [ExportLaunchDebugTarget(ProviderType, new[] { ".php" })]
    internal class PhpLaunchDebugTargetProvider : ILaunchDebugTargetProvider
    {
        private const string ProviderType = "0E9BC071-CC2B-43CA-9B06-EA47B5491CB2";

        public const string LaunchTypeName = "php";

        internal const string ProjectKey = "target";

        // Describes "php" configuration entries: type must be "php", and args, cwd and
        // debuggerPort are strings; .php files default to that definition.
        public const string JsonSchema = "{\r\n" +
"  \"definitions\": {\r\n" +
"    \"php\": {\r\n" +
"      \"type\": \"object\",\r\n" +
"      \"properties\": {\r\n" +
"        \"type\": {\"type\": \"string\", \"enum\": [ \"php\" ]},\r\n" +
"        \"args\": { \"type\": \"string\" },\r\n" +
"        \"cwd\": { \"type\": \"string\" },\r\n" +
"        \"debuggerPort\": { \"type\": \"string\" }\r\n" +
"      }\r\n" +
"    },\r\n" +
"    \"phpFile\": {\r\n" +
"      \"allOf\": [\r\n" +
"        { \"$ref\": \"#/definitions/default\" },\r\n" +
"        { \"$ref\": \"#/definitions/php\" }\r\n" +
"      ]\r\n" +
"    }\r\n" +
"  },\r\n" +
"    \"defaults\": {\r\n" +
"        \".php\": { \"$ref\": \"#/definitions/php\" }\r\n" +
"    },\r\n" +
"    \"configuration\": \"#/definitions/phpFile\"\r\n" +
"}";

        private VsDebugTargetInfo SetupDebugInfo(string startupFile, string workingDirectory, string arguments)
        {
            VsDebugTargetInfo startInfo = new VsDebugTargetInfo();
            // The debugger needs cbSize to match the marshalled size of the structure.
            startInfo.cbSize = (uint)Marshal.SizeOf(startInfo);
            startInfo.dlo = DEBUG_LAUNCH_OPERATION.DLO_CreateProcess;

            startInfo.bstrExe = "php.exe";
            startInfo.bstrCurDir = workingDirectory;
            // The file is quoted so a path with spaces stays one argument; for C:\a b\x.php with
            // empty arguments this gives the quoted path followed by a single space.
            startInfo.bstrArg = string.Format("\"{0}\" {1}", startupFile, arguments);
            startInfo.bstrRemoteMachine = null;
            startInfo.fSendStdoutToOutputWindow = 0;

            string interpreterOptions = "";

            if (!string.IsNullOrWhiteSpace(interpreterOptions))
            {
                startInfo.bstrOptions += ";INTERPRETER_OPTIONS=" + interpreterOptions.Replace(";", ";;");
            }

            startInfo.bstrOptions += ";CREATE_NO_WINDOW=false";

            // Keys compare case-insensitively, like Windows environment variable names, so a later
            // key differing only in case replaces the earlier one.
            Dictionary<string, string> debugEnv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            debugEnv["XDEBUG_CONFIG"] = "idekey=php4vs";

            // Builds a Windows environment block, with entries separated by null characters and
            // the block closed by two; the single entry here yields XDEBUG_CONFIG=idekey=php4vs
            // followed by two nulls.
            startInfo.bstrEnv = string.Join("\0", debugEnv.Select(p => p.Key + "=" + p.Value)) + "\0\0";

            startInfo.clsidCustom = new Guid("{A8AAE11E-E621-4E6F-B11C-3C754B988D69}");

            const uint NATIVE_DEBUGGING = 32;

            startInfo.grfLaunch = NATIVE_DEBUGGING;

            return startInfo;
        }

        public void LaunchDebugTarget(IWorkspace workspaceContext, IServiceProvider serviceProvider, DebugLaunchActionContext debugLaunchActionContext)
        {
            var options = serviceProvider.GetService(typeof(IPhpOptionsService)) as IPhpOptionsService;

            int xdebugPort = options.GetXDebugPort();

            IPropertySettings launchConfiguration = debugLaunchActionContext.LaunchConfiguration;

            string startupFile = PropertySettingsHelper.GetValue<string>(launchConfiguration, ProjectKey, string.Empty);

            // A debuggerPort value in the configuration wins; without it, the port from the
            // options service is used.
            int debugPort = PropertySettingsHelper.GetValue<int>(launchConfiguration, "debuggerPort", xdebugPort);

            // The workspace folder becomes the working directory, and no extra arguments are
            // passed.
            VsDebugTargetInfo startInfo = SetupDebugInfo(startupFile, workspaceContext.Location, "");

            try
            {
                // Any exception from either call aborts the PHP debugger instead of propagating.
                PhpDebugger.Initialize(debugPort, null, 0, null);
                VsShellUtilities.LaunchDebugger(serviceProvider, startInfo);
            }
            catch
            {
                PhpDebugger.Abort();
            }
            finally
            {
                if (startInfo.pClsidList != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(startInfo.pClsidList);
                }
            }
        }

        public bool SupportsContext(IWorkspace workspaceContext, string targetFilePath)
        {
            throw new NotSupportedException();
        }
    }
}
