namespace Renvilia.PHP.Nodes.Environments.IIS
{
    /// <summary>
    /// Information about the site.
    /// </summary>
    public sealed class SiteInfo
    {
        public SiteInfo(string name, long id)
        {
            Name = name;
            Id = id;
        }

        /// <summary>
        /// Name of the site.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Id of the site.
        /// </summary>
        public long Id { get; }
        /// <summary>
        /// Application path of the virtual path.
        /// </summary>
        public string ApplicationPath { get; internal set; }
        /// <summary>
        /// Virtual path.
        /// </summary>
        public string VirtualPath { get; internal set; }
        /// <summary>
        /// Site physical path.
        /// </summary>
        public string PhysicalPath { get; internal set; }

        /// <summary>
        /// Gets parameters for iis to run the website.
        /// </summary>
        /// <param name="configPath">Path of the applicationHost.config</param>
        /// <returns>Parameters for iis to run the website.</returns>
        public string GetCommandlineArguments(string configPath)
        {
            // Name is quoted; Id is written as a plain number. With name "Web" and id 2:
            // /site:"Web" /siteid:2 /systray:true.
            string args = string.Format("/site:\"{0}\" /siteid:{1} /systray:true", Name, Id);

            // The /config switch is appended only for a non-empty path, so the server otherwise
            // uses its default config.
            if (!string.IsNullOrEmpty(configPath))
                args += " /config:\"" + configPath + "\"";

            return args;
        }
    }
}
