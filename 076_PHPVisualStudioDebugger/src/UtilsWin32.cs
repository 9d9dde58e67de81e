using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Win32 process queries the .NET Process class lacks.
    /// </summary>
    internal static class UtilsWin32
    {
        /// <summary>
        /// Asks the snapshot to include every process in the system.
        /// </summary>
        private const uint TH32CS_SNAPPROCESS = 0x00000002;
        /// <summary>
        /// CreateToolhelp32Snapshot signals failure with this value, not with a null handle.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Unicode marshalling makes szExeFile a fixed array of wide characters, matching the
        /// layout that Process32FirstW and Process32NextW expect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            /// <summary>
            /// Must equal the native array length, or the struct size and the fields after it no
            /// longer match.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint dwFlags, uint th32ProcessID);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32FirstW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32NextW(IntPtr hSnapshot, ref PROCESSENTRY32 lppe);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// The id of the process that started the given one, from a snapshot of the running
        /// processes; throws ArgumentException when no process has the id.
        /// </summary>
        internal static int GetParentProcessPid(int pid)
        {
            IntPtr snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            if (snapshot == INVALID_HANDLE_VALUE)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                // dwSize must be set before the first call, or Process32FirstW fails.
                var entry = new PROCESSENTRY32 { dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32)) };
                // The snapshot is fixed when taken, so a process started after it is not found. A
                // failing Process32FirstW ends the loop at once.
                for (bool more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                {
                    // The parent id is the one recorded when the process started. That parent may
                    // since have exited.
                    if (entry.th32ProcessID == (uint)pid)
                        return (int)entry.th32ParentProcessID;
                }
            }
            finally
            {
                // Runs on every path, including the return from inside the loop.
                CloseHandle(snapshot);
            }
            // Also reached when the snapshot could not be walked at all.
            throw new ArgumentException(string.Format("No process with id {0} is running.", pid), nameof(pid));
        }
    }
}
