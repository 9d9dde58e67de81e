using System;
using System.Runtime.InteropServices;

namespace PHP.Project.Immutable
{
    /// <summary>
    /// Interface for commands related to the Phalanger.UI assembly.
    /// </summary>
    [Guid("7802F077-3893-4647-A048-E7B82E305D6F")]
    public interface IPhalangerProjectService
    {
        /// <summary>
        /// Returns the PHP code dom provider.
        /// </summary>
        object CodeDomProvider { get; }
    }
}
