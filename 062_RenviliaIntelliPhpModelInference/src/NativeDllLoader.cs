using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace Renvilia.IntelliPhp.ModelInference
{
    /// <summary>
    /// Loads the ONNX Runtime native library from the runtimes folder beside this assembly, so that
    /// the runtime's P/Invoke calls find it when the host does not resolve native assets itself.
    /// </summary>
    internal static class NativeDllLoader
    {
        public static void Load()
        {
            // Elsewhere the host resolves the native library from the package's runtimes folder.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            var rid = RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.Arm64 => "win-arm64",
                Architecture.X86 => "win-x86",
                _ => "win-x64",
            };
            var path = Path.Combine(Path.GetDirectoryName(typeof(NativeDllLoader).Assembly.Location), "runtimes", rid, "native", "onnxruntime.dll");
            if (LoadLibrary(path) == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string path);
    }
}
