using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments
{
    /// <summary>
    /// Returns false for a null environment or an empty host name, so callers need no null check
    /// before asking.
    /// </summary>
    static class EnvironmentExtensions
    {
        /// <summary>
        /// Gets value indicating the environment is "PHP Server" created by PHP extension.
        /// </summary>
        public static bool IsPHPDev(this IPhpEnvironment env) =>
            env != null &&
            string.IsNullOrEmpty(env.Id.HostName) == false &&
            env.Id.HostName == ProjectProperties.KnownHost.PHPDev;
    }
}
