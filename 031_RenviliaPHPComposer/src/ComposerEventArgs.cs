using System;

namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// Text written by Composer.
    /// </summary>
    public class ComposerLogEventArgs : EventArgs
    {
        public ComposerLogEventArgs(string logText)
        {
            LogText = logText;
        }

        /// <summary>A line of output, with its line break.</summary>
        public string LogText { get; }
    }

    /// <summary>
    /// An exception raised while running Composer.
    /// </summary>
    public class ComposerExceptionEventArgs : EventArgs
    {
        public ComposerExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }

    /// <summary>
    /// A Composer command has finished.
    /// </summary>
    public class ComposerCommandCompletedEventArgs : EventArgs
    {
        public ComposerCommandCompletedEventArgs(int exitCode)
        {
            ExitCode = exitCode;
        }

        /// <summary>Composer's exit code; -1 when it did not run to its end.</summary>
        public int ExitCode { get; }
    }
}
