using System;

namespace PHP.Publish
{
    /// <summary>
    /// Publish file data. Can be used for local and remote files.
    /// </summary>
    class FilePublishData
    {
        /// <summary>
        /// Last date the file was published.
        /// </summary>
        public DateTime LastPublishTime { get; set; }

        /// <summary>
        /// Determines if the file can be deleted during the publish as no longer exists or appears in the files masks.
        /// </summary>
        public bool CanDelete { get; set; }

        /// <summary>
        /// Only the publish time is set here; CanDelete starts false, so a new entry is kept until
        /// a caller marks it deletable.
        /// </summary>
        public FilePublishData(DateTime lastPublishDate)
        {
            this.LastPublishTime = lastPublishDate;
        }
    }

}
