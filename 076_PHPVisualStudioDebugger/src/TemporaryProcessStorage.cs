using System;
using System.Collections.Concurrent;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Keeps the processes created for a debug launch alive, by ProcessGuid, until the engine
    /// takes them over (Return) or the debugger is aborted (Clear).
    /// </summary>
    internal static class TemporaryProcessStorage
    {
        private static readonly ConcurrentDictionary<Guid, BaseProcess> s_processes = new ConcurrentDictionary<Guid, BaseProcess>();

        public static void Add(BaseProcess process)
        {
            s_processes[process.ProcessGuid] = process;
        }

        /// <summary>
        /// Takes the process out of the storage; null when it is not there.
        /// </summary>
        public static BaseProcess Return(Guid processGuid)
        {
            s_processes.TryRemove(processGuid, out var process);
            return process;
        }

        public static void Clear()
        {
            s_processes.Clear();
        }
    }
}
