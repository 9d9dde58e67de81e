/*
 * Extends the HTML editor's content type handling for Twigx documents so that Twig regions are
 * parsed as artifacts and reported as code ranges. The artifact collection combines the content
 * type's own processors with one lazily created TwigArtifactProcessor. CurrentRanges turns each
 * Twig artifact of the editor tree into a RazorRange carrying an edge-exclusive tracking span.
 * After Init, every CSS language buffer the projection manager creates has its mappings passed
 * through SplitMappings against the Twig artifacts whenever they change.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.Projection;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Twig.Artifacts;

namespace Renvilia.VisualStudio.Twig.ContentType
{
    /// <summary>
    /// Twigx content type handler
    /// <para />
    /// Parses *.twig files, look at <see cref="TwigArtifactProcessor"/>.
    /// </summary>
    public class TwigContentTypeHandler : HtmlContentTypeHandler, IRazorContentTypeHandler, IContainedCodeContentTypeHandler
    {
        TwigArtifactProcessor _processor;

        public IRazorCodeGenerator RazorCodeGenerator => null;

        public bool IsReady => true;

        /// <summary>
        /// The Twig code ranges of the document, tracked as it changes.
        /// </summary>
        public IEnumerable<RazorRange> CurrentRanges => EditorTree.ArtifactCollection
            .Where(TwigArtifact.IsTwigArtifact)
            .Select(a => new RazorRange(a.TreatAs, a.Start, a.Length, a.ContentInclusion, RazorSpanType.BothTags,
                EditorTree.TextSnapshot.CreateTrackingSpan(new Microsoft.VisualStudio.Text.Span(a.Start, a.Length), Microsoft.VisualStudio.Text.SpanTrackingMode.EdgeExclusive)));

        /// <summary>
        /// Subscriptions are ignored, so handlers are never called; consumers must read
        /// CurrentRanges themselves.
        /// </summary>
        public event EventHandler<CodeRangesChangedEventArgs> RangesChanged 
        { 
            add { /*NOOP*/ }
            remove { /*NOOP*/ }
        }

        /// <summary>
        /// Created on first use from the editor tree's buffer, so EditorTree must be available by
        /// then; the same processor is reused for every collection built afterwards.
        /// </summary>
        TwigArtifactProcessor Processor
        {
            get
            {
                return _processor ??
                       (_processor = new TwigArtifactProcessor(EditorTree.TextBuffer));
            }
        }

        /// <summary>
        /// The Twig processor is placed after the content type's own artifact processors.
        /// </summary>
        public override ArtifactCollection CreateArtifactCollection()
        {
            return new TwigArtifactCollection(
                new List<IArtifactProcessor>(EditorTree.TextBuffer.ContentType.ContentArtifactProcessors())
                {
                    Processor
                });
        }

        public override void Init(HtmlEditorTree editorTree)
        {
            base.Init(editorTree);
            // From here on, each language buffer the projection manager creates is inspected.
            ProjectionBufferManager.LanguageBufferCreated += ProjectionBufferManager_LanguageBufferCreated;
        }

        void ProjectionBufferManager_LanguageBufferCreated(object sender, ProjectionBufferCreatedEventArgs e)
        {
            // Only CSS buffers get the mapping filter; other languages keep their mappings.
            if (e.ContentType.IsOfType("css"))
            {
                e.ProjectionBuffer.MappingsChanged += ProjectionBuffer_MappingsChanged;
            }
        }

        void ProjectionBuffer_MappingsChanged(object sender, MappingsChangedEventArgs e)
        {
            // remove mappings that are outside of code sections
            var filteredMappings = e.Mappings.SplitMappings(EditorTree.ArtifactCollection.Where(TwigArtifact.IsTwigArtifact));

            // Mappings are replaced only when filtering changed their count; a result of the same
            // length leaves the buffer as it was.
            if (filteredMappings.Count != e.Mappings.Count)
            {
                // Only a LanguageProjectionBuffer sender can be updated; any other sender is left
                // alone.
                if (sender is LanguageProjectionBuffer buff)
                    buff.SetMappings(filteredMappings.ToArray());
            }
        }
    }
}
