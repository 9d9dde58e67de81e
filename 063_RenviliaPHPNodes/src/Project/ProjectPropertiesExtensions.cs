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
                ideKey = (StableHash(projectDir) ^ StableHash(Environment.MachineName)).ToString("X");
            }

            return ideKey;
        }

        private static int StableHash(string s)
        {
            unchecked
            {
                int h = 23;
                foreach (char c in s)
                {
                    h = h * 31 + c;
                }
                return h;
            }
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
