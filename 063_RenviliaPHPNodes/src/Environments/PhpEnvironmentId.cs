/*
 * Value describing a PHP runtime setup: environment type, host name, runtime name, version and
 * optional path. Default and WithCLI build ready-made variants of it.
 */
using System;

namespace Renvilia.PHP.Nodes.Environments
{
    public struct PhpEnvironmentId
    {
        /// <summary>
        /// The name used by Default, and the name IsPhp matches against.
        /// </summary>
        public const string DefaultRuntimeName = "PHP";

        /// <summary>
        /// Gets instance of environment representing PHP.
        /// </summary>
        public static PhpEnvironmentId Default => new PhpEnvironmentId(EnvironmentType.WebApplication, null, DefaultRuntimeName, null, null);

        public EnvironmentType Type { get; set; }
        public string HostName { get; set; }
        public string RuntimeName { get; set; }
        public Version RuntimeVersion { get; set; }
        public string Path { get; set; }

        /// <summary>
        /// A null or empty runtime name counts as PHP; otherwise the name is compared with "PHP"
        /// ignoring case, so "php" also matches.
        /// </summary>
        public bool IsPhp => string.IsNullOrEmpty(RuntimeName) || string.Equals(RuntimeName, DefaultRuntimeName, StringComparison.OrdinalIgnoreCase);

        public PhpEnvironmentId(EnvironmentType type, string host, string runtime, Version runtimeVersion, string path = null)
        {
            // Assigns the whole struct first, because C# needs it fully assigned before
            // auto-property setters on this may run.
            this = default(PhpEnvironmentId);

            this.Type = type;
            this.HostName = host;
            this.RuntimeName = runtime;
            this.RuntimeVersion = runtimeVersion;
            this.Path = path;
        }

        /// <summary>
        /// Initializes new instance of environment with replaced host name with <c>CLI</c>.
        /// </summary>
        public PhpEnvironmentId WithCLI()
            => new PhpEnvironmentId(EnvironmentType.ConsoleApplication, "CLI", this.RuntimeName, this.RuntimeVersion, this.Path);
    }
}
