using System;
using Renvilia.PHP.Nodes.Environments;

namespace Renvilia.PHP.Nodes
{
    /// <summary>
    /// Implementations receive the environment id by reference, so either method may read or update
    /// the caller's copy.
    /// </summary>
    public interface INodeTargetPlatform
    {
        /// <summary>
        /// Returns whether currently processed platform is supported.
        /// </summary>
        bool IsTargetPlatform(ref PhpEnvironmentId curentEnvironment);

        /// <summary>
        /// Returns recommended runtime version for the client.
        /// </summary>
        Version RecommendedRuntimeVersion(ref PhpEnvironmentId curentEnvironment);
    }
}
