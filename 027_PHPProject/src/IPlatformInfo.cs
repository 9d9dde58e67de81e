using System;
using Renvilia.PHP.Nodes.Environments;

namespace PHP.Project
{
    /// <summary>
    /// One runtime the user can pick for a new project.
    /// </summary>
    internal interface IPlatformInfo
    {
        /// <summary>
        /// User-facing name of the platform.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// True if the platform is installed.
        /// </summary>
        bool IsInstalled { get; }

        /// <summary>
        /// Command used to launch the interpreter.
        /// </summary>
        string Executable { get; }

        /// <summary>
        /// Full runtime version, used for ordering and matching.
        /// </summary>
        Version RuntimeVersion { get; }
    }

    internal interface IPlatformProvider
    {
        System.Collections.Generic.IEnumerable<IPlatformInfo> GetAvailablePlatforms();

        /// <summary>
        /// The runtime to preselect, or null when none matches.
        /// </summary>
        IPlatformInfo CurrentPlatform { get; }
    }
}
