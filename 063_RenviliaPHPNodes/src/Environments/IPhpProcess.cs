using System;
using System.IO;

namespace Renvilia.PHP.Nodes.Environments
{
    /// <summary>
    /// A PHP process started by <see cref="IPhpEnvironment.RunScript"/>. Disposing it ends the process.
    /// </summary>
    public interface IPhpProcess : IDisposable
    {
        /// <summary>
        /// Standard input of the process.
        /// </summary>
        StreamWriter InputStream { get; }

        /// <summary>
        /// Standard output of the process.
        /// </summary>
        StreamReader OutputStream { get; }

        /// <summary>
        /// Whether the process has ended.
        /// </summary>
        bool Exited { get; }
    }
}
