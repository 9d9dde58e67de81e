using System.Diagnostics;
using System.Security.Principal;

namespace Renvilia.VisualStudio.ProjectSystem
{
    internal static class SystemUtility
    {
        /// <summary>
        /// Starts a program without the IDE's elevation: when the IDE runs as administrator, the
        /// program is started through runas with the basic user trust level; otherwise directly.
        /// </summary>
        public static void ExecuteProcessUnElevated(string executable, string arguments, string workingDirectory)
        {
            ProcessStartInfo startInfo;
            if (IsElevated())
            {
                // runas takes the whole command line as one quoted argument, with the inner quotes
                // escaped.
                var commandLine = "\\\"" + executable + "\\\" " + (arguments ?? string.Empty).Replace("\"", "\\\"");
                startInfo = new ProcessStartInfo("runas.exe", "/trustlevel:0x20000 \"" + commandLine + "\"");
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
            }
            else
            {
                startInfo = new ProcessStartInfo(executable, arguments ?? string.Empty);
                startInfo.UseShellExecute = true;
            }

            if (!string.IsNullOrEmpty(workingDirectory))
            {
                startInfo.WorkingDirectory = workingDirectory;
            }

            Process.Start(startInfo);
        }

        private static bool IsElevated()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
