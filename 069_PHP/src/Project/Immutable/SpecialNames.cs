namespace PHP.Project.Immutable
{
    /// <summary>
    /// Reserved names, presumably chosen so they are unlikely to collide with real folder names in
    /// a project.
    /// </summary>
    public static class SpecialNames
    {
        /// <summary>
        /// The name of directory containing project metadata (Composer.*).
        /// </summary>
        public static string MetadataDirectoryName { get { return "$Metadata$"; } }

        /// <summary>
        /// The name of the virtual remote browser directory in the project.
        /// </summary>
        public static string RemoteBrowserDirectoryName { get { return "~remotebrowser"; } }
    }
}
