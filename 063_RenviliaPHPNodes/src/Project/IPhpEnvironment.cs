using System;
using System.Collections.Generic;

namespace Renvilia.PHP.Nodes.Project
{
    /// <summary>
    /// Contract for a script runtime on the developer's machine; RunScript already documents its
    /// parameters, so comments here cover only what the signatures leave open.
    /// </summary>
    public interface IPhpEnvironment
    {
        bool IsInstalled { get; }

        bool IsCLI { get; }

        string Name { get; }

        string RuntimeName { get; }

        System.Version RuntimeVersion { get; }

        bool AllowShortTags { get; }

        IList<string> Extensions { get; }

        /// <summary>
        /// Return type is object, so callers must know the concrete result of each implementation.
        /// </summary>
        object Install();

        int RunEnvironment();

        /// <summary>
        /// May be null when no remote address applies; callers should check before use.
        /// </summary>
        Uri RemoteUrl { get; }

        /// <summary>
        /// Executes environment binary with given script and given parameters.
        /// </summary>
        /// <param name="scriptPath">Path to the script to be executed.</param>
        /// <param name="scriptArguments">Additional arguments fo the script.</param>
        /// <param name="env">Additional environment variables.</param>
        object RunScript(String scriptPath, String scriptArguments, IEnumerable<KeyValuePair<String, String>> env = null);
    }
}
