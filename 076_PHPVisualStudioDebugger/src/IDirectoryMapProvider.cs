using System.Collections.Generic;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// Maps the paths of a remote script to local folders.
    /// </summary>
    public interface IDirectoryMapProvider
    {
        /// <summary>
        /// The local/remote folder pairs for the script at the given remote path (a file URI or path).
        /// </summary>
        IReadOnlyList<DirectoryMap> GetMapping(string remotePath);
    }
}
