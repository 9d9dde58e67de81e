using System;

namespace Renvilia.Neon
{
    /// <summary>
    /// The NEON text is not well-formed.
    /// </summary>
    public class NeonParseException : Exception
    {
        /// <summary>
        /// 1-based line of the error.
        /// </summary>
        public int Line { get; }

        public NeonParseException(string message, int line)
            : base(message)
        {
            Line = line;
        }
    }
}
