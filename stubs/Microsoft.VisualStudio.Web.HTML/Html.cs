// Stand-in for the HTML editor's server-language interfaces: only the members that the parts call.
using System;
using Microsoft.VisualStudio.TextManager.Interop;

namespace Microsoft.VisualStudio.Web.HTML
{
    /// <summary>
    /// The services of one HTML document (kept in its text buffer's user data).
    /// </summary>
    public interface IHtmServiceManager
    {
        /// <summary>Registers <paramref name="service"/> under <paramref name="guidService"/>.</summary>
        void AddService(ref Guid guidService, object service);

        /// <summary>The service registered under <paramref name="guidService"/> as the interface <paramref name="riid"/>, or <c>null</c>.</summary>
        object TryFindService(ref Guid guidService, ref Guid riid);
    }

    /// <summary>Kind of a <see cref="StrippedBlock"/>.</summary>
    public enum StrippedBlockType
    {
        /// <summary>HTML, the open and close tags of server code excluded.</summary>
        HtmlExcludeOpenOrCloseTag,
        /// <summary>PHP code.</summary>
        HtmlPhp,
    }

    /// <summary>Kind of a <see cref="StrippedRegion"/>.</summary>
    public enum StrippedRegionType
    {
        HtmlBlock,
        Php,
    }

    /// <summary>
    /// Whether text typed at the end of a region belongs to it.
    /// </summary>
    public enum AdditionalContentInclusion
    {
        IncludeNone,
        IncludeTrailing,
    }

    /// <summary>
    /// A range of the document, <see cref="Start"/> to <see cref="End"/>, and how the HTML parser treats it.
    /// </summary>
    public sealed class StrippedBlock
    {
        public StrippedBlock(int start, int end, StrippedBlockType type, bool isOpen)
        {
            Start = start;
            End = end;
            Type = type;
            IsOpen = isOpen;
        }

        public int Start { get; }

        public int End { get; }

        public StrippedBlockType Type { get; }

        /// <summary>Whether the block has no closing delimiter yet.</summary>
        public bool IsOpen { get; }
    }

    /// <summary>
    /// A range of the document with its block.
    /// </summary>
    public sealed class StrippedRegion
    {
        public StrippedRegion(int start, int end, StrippedBlock block, StrippedRegionType type, AdditionalContentInclusion trailingInclusion)
        {
            Start = start;
            End = end;
            Block = block;
            Type = type;
            TrailingInclusion = trailingInclusion;
        }

        public int Start { get; }

        public int End { get; }

        public StrippedBlock Block { get; }

        public StrippedRegionType Type { get; }

        public AdditionalContentInclusion TrailingInclusion { get; }
    }

    /// <summary>
    /// The HTML document's view of its text, with the server code regions stripped for the HTML parser.
    /// </summary>
    public interface IStrippedBuffer
    {
        /// <summary>Replaces all regions of the document.</summary>
        void ReplaceRegions(System.Collections.Generic.IList<StrippedRegion> regions);
    }
}

namespace Microsoft.VisualStudio.Web.HTML.Projection
{
    /// <summary>
    /// Maps <see cref="iLength"/> characters of the document at <see cref="iSourceStartIndex"/> to the projection buffer at <see cref="iProjectionStartIndex"/>.
    /// </summary>
    public struct ProjectionMapping
    {
        public int iSourceStartIndex;
        public int iProjectionStartIndex;
        public int iLength;
        public AdditionalContentInclusion trailingInclusion;
    }

    /// <summary>
    /// A buffer of one server language, projected from the regions of the HTML document.
    /// </summary>
    public interface IHtmProjectionBuffer
    {
        /// <summary>The coordinator between the document and the projection buffer.</summary>
        IVsTextBufferCoordinator GetTextBufferCoordinator();

        /// <summary>The projection buffer (an editor projection buffer).</summary>
        object GetProjectionBuffer();

        /// <summary>Sets the text of the projection buffer and the first <paramref name="count"/> of <paramref name="mappings"/>.</summary>
        void SetTextAndMappings(string text, ProjectionMapping[] mappings, int count);
    }

    /// <summary>
    /// The projection buffers of an HTML document, one per server language.
    /// </summary>
    public interface IHtmProjectionBufferManager
    {
        /// <summary>The projection buffer of <paramref name="contentType"/> code in <paramref name="language"/>, created on first use.</summary>
        IHtmProjectionBuffer GetProjectionBuffer(string contentType, string language);
    }
}
