using System.Collections.Generic;
using Renvilia.PHP.Nodes.Project;

namespace Renvilia.PHP.Nodes.Environments.Custom
{
    /// <summary>
    /// The project settings of the custom server environment.
    /// </summary>
    internal static class CustomEnvironmentSettings
    {
        /// <summary>
        /// URL of the server.
        /// </summary>
        public static string CustomServerUrl(IProjectSettingsStorage settings) => settings.GetProperty(ProjectProperties.CustomServerUrl);

        /// <summary>
        /// Port Xdebug of the server connects to.
        /// </summary>
        public static int XdebugPort(IProjectSettingsStorage settings) => settings.GetProperty(ProjectProperties.CustomXdebugPort);

        public static ProjectProperties.DebugMappingMethodEnum PathMappingMethod(IProjectSettingsStorage settings) => settings.GetProperty(ProjectProperties.DebugMappingMethod);

        /// <summary>
        /// The local and remote path of each <c>local;remote</c> mapping (split at the first semicolon);
        /// empty and incomplete entries are left out.
        /// </summary>
        public static IEnumerable<string[]> PathMapping(IProjectSettingsStorage settings)
        {
            var mappings = settings.GetProperty(ProjectProperties.DebugPathMapping);
            if (mappings == null)
            {
                yield break;
            }

            foreach (var mapping in mappings)
            {
                var i = mapping != null ? mapping.IndexOf(';') : -1;
                if (i > 0 && i < mapping.Length - 1)
                {
                    yield return new[] { mapping.Remove(i), mapping.Substring(i + 1) };
                }
            }
        }
    }
}
