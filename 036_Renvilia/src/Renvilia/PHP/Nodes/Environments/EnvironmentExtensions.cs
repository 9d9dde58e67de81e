/*
 * Extension check that tells whether a PHP environment's host name is the known PHPDev host.
 */
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments
{
    internal static class EnvironmentExtensions
    {
        /// <summary>
        /// A null environment or an empty host name yields false before the comparison.
        /// </summary>
        public static bool IsPHPDev(this IPhpEnvironment env) => !string.IsNullOrEmpty(env?.Id.HostName) && env.Id.HostName == ProjectProperties.KnownHost.PHPDev;
    }
}
