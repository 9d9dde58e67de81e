/*
 * Extends the HTML content type handler so a Twig template buffer gets an artifact collection
 * driven by a list of processors. The list is built once per buffer and stored in its property
 * bag. The Twig processor comes first, followed by processors from each provider imported for the
 * buffer's content type. Each new collection then subscribes the handler to the Twig processor's
 * ArtifactsChanged event.
 */
using Renvilia.PHP.Formatting;
using Microsoft.WebTools.Languages.Html;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Razor.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.Projection;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.BraceCompletion;
using Microsoft.WebTools.Languages.Shared;
using Microsoft.WebTools.Languages.Shared.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.ContainedLanguage;
using Microsoft.WebTools.Languages.Shared.Editor.Tags;
using Microsoft.WebTools.Languages.Shared.Editor.Controller;
using Microsoft.WebTools.Languages.Shared.Editor.Partitioning;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using Microsoft.WebTools.Languages.Shared.Editor.Snippets;
using Microsoft.WebTools.Languages.Shared.Editor.Undo;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.WebTools.Languages.Html.Editor.ContinuationMarker;
using Microsoft.WebTools.Languages.Html.Editor.Snippets;
using Microsoft.VisualStudio.Utilities;
using System.Linq;

namespace Renvilia.VisualStudio.Twig.Code
{
    public partial class TwigContentTypeHandler : HtmlContentTypeHandler, IRazorContentTypeHandler 
    {
        /// <summary>
        /// Twig processor shared with the per-buffer list. It is set either when this handler
        /// builds the list or, afterwards, taken from the stored list.
        /// </summary>
        TwigArtifactProcessor _processor;

        #region IRazorContentTypeHandler
        public IRazorCodeGenerator RazorCodeGenerator { get { return null; } }
        #endregion

        #region IContainedCodeContentTypeHandler
        public bool IsReady { get { return true; } }
        #endregion

        public override ArtifactCollection CreateArtifactCollection()
        {
            TwigArtifactCollection result = new TwigArtifactCollection(
                EditorTree.TextBuffer.Properties.GetOrCreateSingletonProperty(() => 
                {
                    // Gathers a processor from each provider imported for this buffer's content
                    // type; these run after the Twig one in the list.
                    var processors = ComponentLocatorForContentType<IArtifactProcessorProvider, IComponentContentTypes>.ImportMany(
                        this.EditorTree.TextBuffer.ContentType).Select(t => t.Value.GetProcessor());

                    // Putting the Twig processor at index 0 also records it in _processor, which
                    // lets the lookup below skip the property search.
                    var list = new List<IArtifactProcessor>() { _processor ?? (_processor = new TwigArtifactProcessor(EditorTree.TextBuffer)) };
                    list.AddRange(processors);
                    return list;
                }));

            // The factory above runs only the first time the list is made for the buffer, so a
            // fresh handler on a buffer that already holds the list takes the processor from it.
            if (_processor == null)
                _processor = EditorTree.TextBuffer.Properties.GetProperty<List<IArtifactProcessor>>(typeof(List<IArtifactProcessor>)).OfType<TwigArtifactProcessor>().First();
            // The handler reacts to the processor's artifact changes through this subscription.
            _processor.ArtifactsChanged += _processor_AtifactsChanged;

            return result;
        }

        public event EventHandler<CodeRangesChangedEventArgs> RangesChanged;
    }
}
