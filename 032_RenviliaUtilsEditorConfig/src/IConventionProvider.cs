using System;

namespace Renvilia.Utils.EditorConfig
{
    /// <summary>
    /// Provider of conventions resolved for files.
    /// </summary>
    public interface IConventionProvider : IDisposable
    {
        /// <summary>
        /// Provides convention resolver for specified file.
        /// </summary>
        /// <param name="fileName">Full path of the file.</param>
        IConventionContext GetContext(string fileName);

        /// <summary>
        /// Invalidates cached .editorconfig file contents.
        /// </summary>
        /// <param name="fullFilePath">Full path to changed file.</param>
        /// <param name="force">Force invalidation even if the file was not loaded yet.</param>
        /// <returns>True if something has been really invalidated.</returns>
        bool InvalidateEditorConfigFile(string fullFilePath, bool force);

        /// <summary>
        /// Invalidates all cached files in a given directory.
        /// </summary>
        /// <returns>True if something has been really invalidated.</returns>
        bool InvalidateDirectory(string path);

        /// <summary>
        /// Occurs when binding to the workspace configuration changed.
        /// </summary>
        event EventHandler OnChange;
    }
}
