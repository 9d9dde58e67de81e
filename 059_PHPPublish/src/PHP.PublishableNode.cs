using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PHP.Publish
{
    /// <summary>
    /// Represents a <see cref="IPhpPublishableProject"/> file or a folder.
    /// </summary>
    [Guid("CCA0DC89-A493-493B-94B5-06C275F76057")]
    [ComVisible(true)]
    public sealed class PhpPublishableNode
    {
        /// <summary>
        /// Gets a value indicating whether this instance represents a folder.
        /// </summary>
        public bool IsFolder
        {
            // Folder status comes only from Children being non-null, so a folder with an empty
            // list is still a folder; setting Children to null turns the node into a file.
            get { return Children != null; }
        }

        /// <summary>
        /// The item's path.
        /// </summary>
        public string Path;

        /// <summary>
        /// When this instance represents a directory,
        /// the subitems listing that directory's content is stored in this member.
        /// </summary>
        /// <remarks>
        /// Contains <B>null</B> reference if this instance represents a file.
        /// </remarks>
        public IList<PhpPublishableNode> Children;
    }
}
