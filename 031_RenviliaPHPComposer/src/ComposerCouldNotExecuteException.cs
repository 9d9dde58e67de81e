using System;

namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// Composer could not be started: no PHP executable, or no Composer script.
    /// </summary>
    public class ComposerCouldNotExecuteException : Exception
    {
        public ComposerCouldNotExecuteException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
