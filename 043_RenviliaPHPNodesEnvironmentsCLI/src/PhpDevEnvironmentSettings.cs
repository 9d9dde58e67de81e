using Renvilia.PHP.Nodes.Project;

namespace PHP.VisualStudio.Configuration
{
    /// <summary>
    /// The project settings of the PHP built-in web server.
    /// </summary>
    internal static class PhpDevEnvironmentSettings
    {
        /// <summary>
        /// Whether the server settings go to the user file rather than the project file.
        /// </summary>
        public static bool SaveServerSettingsInUserFile(IProjectSettingsStorage settings) => settings.GetProperty(ProjectProperties.SaveServerSettingsInUserFile);

        /// <summary>
        /// Whether a free port is chosen at start instead of <see cref="Port"/>.
        /// </summary>
        public static bool AutoPort(IProjectSettingsStorage settings) => settings.GetProperty(ProjectProperties.PHPDevAutoPort);

        public static int Port(IProjectSettingsStorage settings) => settings.GetProperty(ProjectProperties.PHPDevPort);

        public static string HostName(IProjectSettingsStorage settings) => settings.GetProperty(ProjectProperties.PHPDevHostName);

        /// <summary>
        /// The router script passed to <c>php -S</c>, or empty.
        /// </summary>
        public static string Routing(IProjectSettingsStorage settings) => settings.GetProperty(ProjectProperties.PHPDevRouting);

        /// <summary>
        /// The document root relative to the project directory, or empty.
        /// </summary>
        public static string WebRoot(IProjectSettingsStorage settings) => settings.GetProperty(ProjectProperties.WebRoot);
    }
}
