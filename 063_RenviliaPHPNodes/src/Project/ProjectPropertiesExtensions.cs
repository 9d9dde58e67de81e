using System;

namespace Renvilia.PHP.Nodes.Project
{
    public static class ProjectPropertiesExtensions
    {
        /// <summary>
        /// Gets <c>IdeKey</c> or produces a default string value based on <paramref name="projectDir"/>.
        /// </summary>
        public static string XdebugIdeKey(this IProjectSettingsStorage settings, string projectDir)
        {
            var ideKey = settings.GetProperty(ProjectProperties.IdeKey);
            // Null and empty both mean no key was set.
            if (string.IsNullOrEmpty(ideKey))
            {
                // derive a default from path and machine name
                ideKey = (projectDir.GetHashCode() ^ Environment.MachineName.GetHashCode()).ToString("X");
            }

            return ideKey;
        }

        /// <summary>
        /// Helper method to get project setting.
        /// </summary>
        public static T GetSetting<T>(this IProjectFolder project, PropertyKey<T> key)
        {
            var settings = project?.Settings;
            // A null project or null Settings falls back to the key default.
            return settings != null ? settings.GetProperty(key) : key.DefaultValue;
        }
    }
}
