using System.Runtime.InteropServices;
namespace Renvilia.PHP.Nodes.Environments.Config
{
    /// <summary>
    /// Methods imported from Win32 API.
    /// </summary>
    class NativeMethods
    {
        /// <summary>
        /// Win32 call that reports whether a file is an executable and of which kind, returning
        /// false otherwise.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool GetBinaryType(string lpApplicationName,
           out BinaryType lpBinaryType);
    }
}
