using System;
using System.Linq;

namespace PHP.VisualStudio.Language.Nodes.Composer
{
    /// <summary>
    /// Enumerable collection of nodes.
    /// </summary>
    public interface IComposerNodesCollection
    {
        /// <summary>
        /// Nodes observed by the collection.
        /// </summary>
        ReadOnlySpan<ComposerNode> Nodes { get; }

        /// <summary>
        /// Gets resulting <c>LastWriteTimeUtc</c> value calculated from the observed files.
        /// Returns <c>DateTime.MaxValue</c> if one of the files is missing.
        /// Returns <c>DateTime.MinValue</c> if there is no file observed.
        /// </summary>
        DateTime LastWriteTimeUtc { get; }

        /// <summary>
        /// Event occurs when a <see cref="ComposerNode"/> in the collection is created, modified, renamed, deleted.
        /// </summary>
        event EventHandler<ComposerNodeChangeEventArgs> OnComposerNodeChanged;

        /// <summary>
        /// Occurs when a file in the vendor folder changes in some way: 
        /// Polling mechanism: NetCore 3.1 
        /// FileChanged event: Netcore 5.0+. 
        /// </summary>
        event EventHandler<VendorFileChangeEventArgs> OnVendorFileChanged;
    }
}
