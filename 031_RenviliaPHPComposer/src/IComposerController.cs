using System;

namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// Runs Composer for a project and keeps the state of its root package.
    /// </summary>
    public interface IComposerController
    {
        /// <summary>
        /// The project root composer.json, or <c>null</c> while it has not been read yet.
        /// </summary>
        IRootPackage RootPackage { get; }

        /// <summary>
        /// Raised when a refresh of the Composer state has finished.
        /// </summary>
        event EventHandler FinishedRefresh;
    }
}
