using System;

namespace PHP.VisualStudio.Debugger
{
    /// <summary>
    /// A PHP process under the debugger, as handed to the launchers.
    /// </summary>
    public interface IPhpProcess
    {
        /// <summary>
        /// Identifies the process to the debug engine.
        /// </summary>
        Guid ProcessGuid { get; }
    }
}
