using System;
using System.Linq;

namespace Renvilia.PHP.Nodes.Environments
{
    public static class ErrorHandlerHelpers
    {
        /// <summary>
        /// The error of an operation that needs the development environment to run as administrator.
        /// </summary>
        public static UnauthorizedAccessException ElevationRequiredException(string message) => new UnauthorizedAccessException(message);

        /// <summary>
        /// The error tells that the operation was cancelled (also when wrapped in an <see cref="AggregateException"/>).
        /// </summary>
        public static bool IsCancelledException(Exception ex)
            => ex is OperationCanceledException
            || (ex is AggregateException ae && ae.InnerExceptions.Count != 0 && ae.InnerExceptions.All(IsCancelledException));
    }
}
