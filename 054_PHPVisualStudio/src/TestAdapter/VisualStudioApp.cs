using System;
using System.Diagnostics;

namespace PHP.VisualStudio.TestAdapter
{
    /// <summary>
    /// The Visual Studio instance that runs this test host.
    /// </summary>
    internal static class VisualStudioApp
    {
        /// <summary>
        /// Id of the nearest parent process named <c>devenv</c>; the test host runs in a process tree
        /// started by the IDE, which serves <see cref="ProcessPipe"/> under this id.
        /// </summary>
        public static int ProcessId
        {
            get
            {
                var process = Process.GetCurrentProcess();
                while (!string.Equals(process.ProcessName, "devenv", StringComparison.OrdinalIgnoreCase))
                {
                    process = process.Parent();
                }
                return process.Id;
            }
        }
    }
}
