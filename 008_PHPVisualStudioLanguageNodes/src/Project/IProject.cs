/*
 * Declares a logger that takes an error flag with each message, and a factory that runs
 * asynchronous work with an optional cancellation token.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using PHP.VisualStudio.Language.Nodes.Ast;
using PHP.VisualStudio.Language.Nodes.Library;
using System;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// Indicates logger object.
    /// </summary>
    public interface IProjectLogger
    {
        /// <summary>
        /// The flag separates error messages from other messages.
        /// </summary>
        void Log(bool isError, string message);
    }

    public interface IProjectBackgroundWorkerFactory
    {
        System.Threading.Tasks.Task RunAsync(Func<System.Threading.Tasks.Task> action, System.Threading.CancellationToken cancellation = default);
    }
}
