using Renvilia.PHP.Nodes.Environments;
using System;

namespace Renvilia.PHP.Nodes.Providers
{
    /// <summary>
    /// Describes a PHP application runtime environment.
    /// </summary>
    public struct PhpEnvironmentId
    {
        /// <summary>
        /// Name of default PHP runtime.
        /// </summary>
        public const string DefaultRuntimeName = "PHP";

        /// <summary>
        /// Default runtime environment.
        /// </summary>
        public static PhpEnvironmentId Default => new PhpEnvironmentId(
            EnvironmentType.WebApplication,
            null,
            DefaultRuntimeName,
            null,
            null);

        /// <summary>
        /// Type of target environment.
        /// </summary>
        public EnvironmentType Type { get; set; }

        /// <summary>
        /// Name of the target of this environment, if applicable.
        /// </summary>
        public string TargetName { get; set; }

        /// <summary>
        /// Name of runtime.
        /// </summary>
        public string RuntimeName { get; set; }

        /// <summary>
        /// Version of runtime library installed.
        /// </summary>
        public Version RuntimeVersion { get; set; }

        /// <summary>
        /// Path to the environment, if applicable.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// <c>true</c> when this environment is a PHP runtime.
        /// </summary>
        public bool IsPhp => string.Equals(RuntimeName, DefaultRuntimeName, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Creates an environment descriptor from its parts. Every argument is stored as given, so
        /// null target, runtime, version or path remain null and are not replaced with defaults.
        /// </summary>
        public PhpEnvironmentId(EnvironmentType type, string target, string runtime, Version runtimeVersion, string path)
            : this()
        {
            // Calling this() first zero-initializes the struct, which lets the auto-property
            // setters run before every field has been assigned.
            this.Type = type;
            this.TargetName = target;
            // IsPhp compares this name to DefaultRuntimeName ignoring case, so "php" also counts
            // as PHP, while a null name does not.
            this.RuntimeName = runtime;
            this.RuntimeVersion = runtimeVersion;
            this.Path = path;
        }
    }
}
