// Stand-in: the contained-code ("Razor") contracts of the web tools' HTML editor library, by which a
// content type tells the HTML editor which ranges of a document are code; only the members that the
// parts call or implement.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Text;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor;
using Microsoft.WebTools.Languages.Shared.Text;

namespace Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor
{
    /// <summary>Which tags of a code range are part of it.</summary>
    public enum RazorSpanType
    {
        BothTags,
    }

    /// <summary>A range of a document that holds code, tracked as the document changes.</summary>
    public class RazorRange : TextRange
    {
        public RazorRange(ArtifactTreatAs treatAs, int start, int length, AdditionalContentInclusion contentInclusion, RazorSpanType spanType, ITrackingSpan trackingSpan)
            : base(start, length)
        {
            TreatAs = treatAs;
            ContentInclusion = contentInclusion;
            SpanType = spanType;
            TrackingSpan = trackingSpan;
        }

        public ArtifactTreatAs TreatAs { get; }
        public AdditionalContentInclusion ContentInclusion { get; }
        public RazorSpanType SpanType { get; }
        public ITrackingSpan TrackingSpan { get; }
    }
}

namespace Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor.Def
{
    /// <summary>Generates the code behind the code ranges of a document.</summary>
    public interface IRazorCodeGenerator
    {
    }

    public class CodeRangesChangedEventArgs : EventArgs
    {
    }

    /// <summary>A content type handler whose documents hold code inside the HTML.</summary>
    public interface IContainedCodeContentTypeHandler
    {
    }

    /// <summary>A content type handler that gives the HTML editor the code ranges of its documents.</summary>
    public interface IRazorContentTypeHandler
    {
        IEnumerable<RazorRange> CurrentRanges { get; }
        bool IsReady { get; }
        IRazorCodeGenerator RazorCodeGenerator { get; }
        event EventHandler<CodeRangesChangedEventArgs> RangesChanged;
    }
}
