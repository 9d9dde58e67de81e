using System.IO;
using Renvilia.PHP.Nodes.Environments;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    internal static class PhpEnvironmentExtensions
    {
        /// <summary>
        /// Whether the environment's runtime is present on this machine: what the environment reports when it can
        /// tell, otherwise whether its executable exists.
        /// </summary>
        public static bool IsInstalled(this IPhpEnvironment env)
        {
            // The environments of the providers (CLI, IIS, custom) report it through an IsInstalled property
            // that the interface does not declare.
            if (env?.GetType().GetProperty("IsInstalled")?.GetValue(env) is bool reported)
            {
                return reported;
            }

            var path = env?.Id.Path;
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }
    }
}
