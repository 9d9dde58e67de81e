using System;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Composer.Repositories;

namespace Renvilia.PHP.Composer.Commands
{
    /// <summary>
    /// Runs Composer commands for its controller. Each command returns <c>true</c> when Composer
    /// exits with 0.
    /// </summary>
    public interface IComposerCommander : IDisposable
    {
        event EventHandler<ComposerLogEventArgs> OutputLogged;

        event EventHandler<ComposerLogEventArgs> ErrorLogged;

        event EventHandler<ComposerExceptionEventArgs> ExceptionLogged;

        event EventHandler<ComposerCommandCompletedEventArgs> CommandCompleted;

        /// <summary>Runs <c>composer {arguments}</c> in the project folder.</summary>
        Task<bool> ExecuteComposerCommandAsync(string arguments, CancellationToken cancellationToken = default);

        /// <summary><c>composer require [--dev] name[:version]</c>.</summary>
        Task<bool> InstallPackageByVersionAsync(string name, string version, bool isDevelopment, CancellationToken cancellationToken = default);

        /// <summary><c>composer global require name[:version]</c>.</summary>
        Task<bool> InstallGlobalPackageByVersionAsync(string name, string version, CancellationToken cancellationToken = default);

        /// <summary>Stops the command that runs now, if any.</summary>
        void CancelCurrentCommand();

        /// <summary>
        /// The package repository to search; throws <see cref="ComposerCouldNotExecuteException"/>
        /// when the launch configuration names no PHP executable.
        /// </summary>
        Task<IRepository> GetRepositoryAsync();
    }
}
