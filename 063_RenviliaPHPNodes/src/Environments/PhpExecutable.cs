using System;

namespace Renvilia.PHP.Nodes.Environments
{
    /// <summary>
    /// Describes a single available version of PHP binaries.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("{Version}: {ExecutablePath}")]
    public class PhpExecutable
    {
        /// <summary>
        /// Full path to the binary.
        /// </summary>
        public string ExecutablePath { get; }

        /// <summary>
        /// PHP version taken from binary.
        /// </summary>
        public Version Version { get; }

        /// <summary>
        /// Whether the binary is x86_64.
        /// </summary>
        public bool Is64Bit { get; }

        /// <summary>
        /// Indicates if the binary does exist.
        /// </summary>
        public bool Exists { get; }

        /// <summary>
        /// Indicates if the binary is preferred given some logic (e.g. 64 bit version).
        /// </summary>
        public bool IsPreferred { get; }

        /// <summary>
        /// Indicates if the binary is a development version (i.e. PHP development).
        /// </summary>
        public bool IsDevelopment { get; }

        /// <summary>
        /// Only the version is required. The path is not checked, and `exists` is whatever the
        /// caller reports, not a file check done here.
        /// </summary>
        public PhpExecutable(string path, Version version, bool exists, bool is64bit, bool isPreferred = false, bool isDevelopment = false)
        {
            this.ExecutablePath = path;
            // The version is never null, since the debugger display and version comparisons depend
            // on it.
            this.Version = version ?? throw new ArgumentNullException(nameof(version));
            this.Exists = exists;
            this.Is64Bit = is64bit;
            this.IsPreferred = isPreferred;
            this.IsDevelopment = isDevelopment;
        }
    }
}
