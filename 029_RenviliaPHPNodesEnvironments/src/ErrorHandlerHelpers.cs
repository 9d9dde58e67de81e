using System;

namespace Renvilia.PHP.Nodes.Environments
{
    internal static class ErrorHandlerHelpers
    {
        /// <summary>
        /// The error of an operation that needs the development environment to run as administrator.
        /// </summary>
        public static UnauthorizedAccessException ElevationRequiredException(string message) => new UnauthorizedAccessException(message);
    }
}
