/*
 * Event data for one chunk of text produced by an environment. It records the text, whether it is
 * error output, and which source it came from.
 */
using System;

namespace Renvilia.PHP.Nodes.Environments
{
    public class EnvironmentOutputEventArgs : EventArgs
    {
        public string Data { get; set; }
        public bool IsError { get; set; }
        public EnvironmentOutputSource Source { get; set; }

        public EnvironmentOutputEventArgs(EnvironmentOutputSource source, string data, bool error = false)
        {
            Source = source;
            Data = data;
            IsError = error;
        }

        /// <summary>
        /// Shorthand for text from the process itself: the source defaults to ProcessOutput, and
        /// the error flag defaults to false.
        /// </summary>
        public EnvironmentOutputEventArgs(string data, bool error = false) : this(EnvironmentOutputSource.ProcessOutput, data, error)
        {
        }
    }
}
