namespace Renvilia.LanguageServer.Protocol
{
    /// <summary>
    /// Contains kind of file change 
    /// </summary>
    internal enum FileChangeType
    {
        /// <summary>
        /// Indicates that the file was created
        /// </summary>
        Created = 1,

        /// <summary>
        /// Indicates that the file was changed
        /// </summary>
        Changed = 2,

        /// <summary>
        /// Indicates that the file was deleted
        /// </summary>
        Deleted = 3
    }
}
