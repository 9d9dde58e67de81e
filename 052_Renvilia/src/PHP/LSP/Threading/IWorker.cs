using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.LSP.Threading;

/// <summary>
/// Background work processed step by step.
/// </summary>
public interface IWorker
{
    /// <summary>
    /// Performs the next step of the work.
    /// </summary>
    ValueTask<bool> NextAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Waits until there is work to do.
    /// </summary>
    ValueTask<bool> WaitForWorkAsync();
}

/// <summary>
/// Starts background workers.
/// </summary>
public interface IWorkerFactory
{
    /// <summary>
    /// Runs the worker's loop in the background until it stops or is cancelled.
    /// </summary>
    void StartBackgroundWorker(IWorker worker, CancellationToken cancellationToken = default);
}
