namespace PHP.Publish
{
    /// <summary>
    /// Simple Info object that is used in Publish Page.
    /// </summary>
    [System.Diagnostics.DebuggerDisplay("FullPath: {FullPath}")]
    class PublishFileInfo
    {
        /// <summary>
        /// FullPath is the physical path on disk, while Name is only the last segment shown in the
        /// publish tree; folders and files both use this type.
        /// </summary>
        public PublishFileInfo(string fullPath, string name, bool isFolder)
        {
            IsFolder = isFolder;
            Name = name;
            FullPath = fullPath;
        }
        /// <summary>
        /// Gets the physical path to the file or folder.
        /// </summary>
        public string FullPath { get; }

        /// <summary>
        /// Gets the name of the file or folder.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets wheter <see cref="FullPath"/> is given to a folder or to a file.
        /// </summary>
        public bool IsFolder { get; }

    }
}
