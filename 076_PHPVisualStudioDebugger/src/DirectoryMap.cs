using System;
using System.Diagnostics;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Map from local path to remote path and reverse.
    /// </summary>
	[DebuggerDisplay("{LocalPath} -> {RemotePath}")]
	public struct DirectoryMap
    {
        /// <summary>
        /// Local project root.
        /// </summary>
        public string LocalPath;
        /// <summary>
        /// Remote project root.
        /// </summary>
        public string RemotePath;

        /// <summary>
        /// Gets value indicating the structure is not properly initialized.
        /// </summary>
		public bool IsUninitialized { get => LocalPath == null && RemotePath == null; }

        /// <summary>
        /// Creates new a structure instance.
        /// </summary>
        public DirectoryMap(string local, string remote)
        {
            // Both paths must be non-null. Only default(DirectoryMap) has both null, which is what
            // IsUninitialized detects.
            LocalPath = local ?? throw new ArgumentNullException(nameof(local));
            RemotePath = remote ?? throw new ArgumentNullException(nameof(remote));
        }
	}
}
