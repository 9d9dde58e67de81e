namespace PHP.Publish
{
    /// <summary>
    /// Information about items to be published
    /// </summary>
    internal class PublishItemInfo
    {
        /// <summary>
        /// Absolute path on disk (where the project is)
        /// </summary>
        public string ProjectDiskPath { get; set; }

        /// <summary>
        /// Absolute path on disk
        /// </summary>
        public string DiskPath { get; set; }

        /// <summary>
        /// URL relative to the root
        /// </summary>
        public string RelativeUrl { get; set; }

        /// <summary>
        /// Item is a folder
        /// </summary>
        public bool IsFolder { get; set; }

        /// <summary>
        /// Do not publish this item
        /// </summary>
        public bool DontPublish { get; set; }
    }
}
