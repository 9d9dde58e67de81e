using System;
using System.Threading;
using System.Threading.Tasks;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// A running debug session that the editor asks for values while the debuggee is stopped.
    /// </summary>
    public interface IPhpDebugSession
    {
        /// <summary>
        /// Evaluates the expression on the top stack frame; a default timeout means none.
        /// </summary>
        Task<string> EvaluateExpressionAsync(string expression, TimeSpan timeout = default, CancellationToken cancellationToken = default);
    }
}
