/*
 * Wraps a delegate as a worker. Each NextAsync awaits the delegate once and then returns false.
 * WaitForWorkAsync completes at once with true, so work always counts as ready.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.LSP.Threading
{
    /// <summary>
    /// Runs <see cref="Func{TResult}"/> in given interval.
    /// </summary>
    internal sealed class SimpleWorker : IWorker
    {
        readonly Func<ValueTask> _taskFunc;

        public SimpleWorker(Func<ValueTask> taskFunc)
        {
            _taskFunc = taskFunc ?? throw new ArgumentNullException(nameof(taskFunc));
        }

        public async ValueTask<bool> NextAsync(CancellationToken cancellation)
        {
            await _taskFunc();

            return false;
        }

        public ValueTask<bool> WaitForWorkAsync()
        {
            return ValueTask.FromResult(true);
        }
    }
}
