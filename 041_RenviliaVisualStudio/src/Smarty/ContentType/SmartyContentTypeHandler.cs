/*
 * Extends the HTML content type handler so Smarty regions of a template are handed to the editor
 * as Razor-style code ranges. The artifact collection combines the content processors registered
 * for "Smartyx" with a lazily created Smarty artifact processor, and CurrentRanges turns each
 * Smarty artifact in the tree into a RazorRange. Init looks up the project for the buffer's
 * document and subscribes to new CSS language buffers so their projection mappings can be split
 * around Smarty artifacts.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Editor.Htmlx;
using static Renvilia.VisualStudio.Shell.Services;
using Renvilia.VisualStudio.Smarty.Artifacts;
using Renvilia.VisualStudio.Smarty.Errors;
using Renvilia.VisualStudio.Smarty.Utils;
using Microsoft.VisualStudio.Text;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.Projection;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Smarty.ContentType
{
    public class SmartyContentTypeHandler : HtmlContentTypeHandler, IRazorContentTypeHandler
    {
        private IProjectManagerService _service;
        private IProject _project;
        private SmartyArtifactProcessor _processor;

        /// <summary>
        /// Edge-exclusive, so text typed right at either end of the artifact falls outside the
        /// tracked span.
        /// </summary>
        private ITrackingSpan TrackingSpan(IArtifact artifact)
        {
            return EditorTree.TextSnapshot.CreateTrackingSpan(new Span(artifact.Start, artifact.Length), SpanTrackingMode.EdgeExclusive);
        }
        private RazorRange ArtifactToRazorRange(IArtifact a)
        {
            // Each range keeps the artifact's TreatAs and content inclusion and uses
            // RazorSpanType.BothTags.
            return new RazorRange(
                a.TreatAs,
                a.Start,
                a.Length,
                a.ContentInclusion,
                RazorSpanType.BothTags,
                TrackingSpan(a)
            );
        }


        public IEnumerable<RazorRange> CurrentRanges
        {
            get { return EditorTree.ArtifactCollection.Where(SmartyArtifact.IsSmartyArtifact).Select(ArtifactToRazorRange); }
        }

        /// <summary>
        /// Always ready, with no code generator and a ranges-changed event whose add and remove do
        /// nothing.
        /// </summary>
        public bool IsReady
        {
            get { return true; }
        }

        public IRazorCodeGenerator RazorCodeGenerator
        {
            get { return null; }
        }

        public event EventHandler<CodeRangesChangedEventArgs> RangesChanged { add { } remove { } }

        /// <summary>
        /// Records a telemetry event each time a handler is created.
        /// </summary>
        public SmartyContentTypeHandler(IProjectManagerService _service)
        {
            this._service = _service;
            Renvilia.VisualStudio.Shell.Services.Telemetry.TrackEvent("Smarty.Content");
        }

        private SmartyArtifactProcessor Processor
        {
            get
            {
                // Created on first use with whatever _project holds at that moment; _project is
                // assigned only in Init, so Init must run before first use for the processor to
                // get the project.
                return _processor ?? (_processor = new SmartyArtifactProcessor(_project));
            }
        }

        public override ArtifactCollection CreateArtifactCollection()
        {
            // The Smarty processor is appended after the registered processors.
            return new SmartyArtifactCollection(new List<IArtifactProcessor>(ContentTypeExtensions.ContentArtifactProcessors("Smartyx")) { Processor });
        }

        public override void Init(HtmlEditorTree editorTree)
        {
            base.Init(editorTree);

            // try to get project reference from document
            ITextDocument document;
            // Without an ITextDocument property the project stays null and no projection events
            // are watched.
            if (this.EditorTree.TextBuffer.Properties.TryGetProperty(typeof(ITextDocument), out document))
            {
                _project = this._service.TryGetProjectFromObject(document);

                if (this.ProjectionBufferManager != null)
                {
                    this.ProjectionBufferManager.LanguageBufferCreated += ProjectionBufferManager_LanguageBufferCreated;
                }
            }
        }

        private void ProjectionBufferManager_LanguageBufferCreated(object sender, ProjectionBufferCreatedEventArgs e)
        {
            // Only CSS language buffers are watched; other languages keep their mappings as given.
            if (e.ContentType.IsOfType("css"))
            {
                e.ProjectionBuffer.MappingsChanged += ProjectionBuffer_MappingsChanged;
            }
        }

        private void ProjectionBuffer_MappingsChanged(object sender, MappingsChangedEventArgs e)
        {
            // Mappings are replaced only when splitting around Smarty artifacts changed their
            // number, so an unchanged set is left as it is; only a LanguageProjectionBuffer sender
            // can be updated.
            var updatedRanges = e.Mappings.SplitMappings(EditorTree.ArtifactCollection.Where(SmartyArtifact.IsSmartyArtifact));
            if (updatedRanges.Count != e.Mappings.Count)
            {
                if (sender is LanguageProjectionBuffer projection)
                {
                    projection.SetMappings(updatedRanges.ToArray());
                }
            }
        }
    }
}
