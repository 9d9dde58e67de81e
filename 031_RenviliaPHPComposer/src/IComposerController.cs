using System;
using Renvilia.PHP.Composer.Commands;

namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// Runs Composer for a project and keeps the state of its root package.
    /// </summary>
    public interface IComposerController : IDisposable
    {
        /// <summary>
        /// The project root composer.json, or <c>null</c> while it has not been read yet.
        /// </summary>
        IRootPackage RootPackage { get; }

        /// <summary>
        /// Raised when a refresh of the Composer state has finished.
        /// </summary>
        event EventHandler FinishedRefresh;

        /// <summary>
        /// A commander runs Composer commands; the controller runs one command at a time and raises
        /// the events below for the commands of each of its commanders.
        /// </summary>
        IComposerCommander CreateComposerCommander();

        event EventHandler CommandStarted;

        /// <summary>Text Composer wrote to its standard output.</summary>
        event EventHandler<ComposerLogEventArgs> OutputLogged;

        /// <summary>Text Composer wrote to its standard error (Composer writes its progress there too).</summary>
        event EventHandler<ComposerLogEventArgs> ErrorLogged;

        /// <summary>An exception raised while running a command.</summary>
        event EventHandler<ComposerExceptionEventArgs> ExceptionLogged;

        event EventHandler<ComposerCommandCompletedEventArgs> CommandCompleted;
    }
}
