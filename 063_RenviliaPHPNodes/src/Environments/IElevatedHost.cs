using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.PHP.Nodes.Environments
{
    /// <summary>
    /// Runs commands with administrator rights, either in this process when it is elevated already
    /// or through an elevated helper process. Disposing it ends the helper.
    /// </summary>
    public interface IElevatedHost : IDisposable
    {
        /// <summary>
        /// Runs <paramref name="executable"/> in <paramref name="workingDirectory"/> with the given
        /// arguments (empty ones are left out) and completes with its exit code.
        /// </summary>
        Task<int> ExecuteCommandAsync(string workingDirectory, string executable, string[] arguments, CancellationToken cancellationToken = default);
    }
}
