/*
 * Describes one publishable file: keeps its full disk path and a relative URL with backslashes
 * turned into '/', and takes the display name from the file-name part of the path.
 */
using System.IO;

namespace PHP.Publish
{
    class PublishFile : IPublishFileInfo
    {
        #region Constructors

        internal PublishFile(string fullPath, string relativeUrl)
        {
            // convert to proper '/' only URLs
            relativeUrl = relativeUrl.Replace('\\', '/');

            // For example, "css\site.css" is stored as "css/site.css".
            RelativePath = relativeUrl;
            FullPath = fullPath;
        }

        #endregion

        #region IPublishFileInfo Members

        public string FullPath { get; private set; }

        #endregion

        #region IPublishItemInfo Members

        public string Name
        {
            get { return Path.GetFileName(FullPath); }
        }

        public string RelativePath { get; private set; }

        public bool IsFolder
        {
            get { return false; }
        }

        #endregion
    }
}
