using Renvilia.PHP.Formatting;
using Microsoft.Html.Core;
using Microsoft.Html.Editor.ContainedLanguage;
using Microsoft.Html.Editor.ContainedLanguage.Razor;
using Microsoft.Html.Editor.ContainedLanguage.Razor.Def;
using Microsoft.Html.Editor.ContentType.Def;
using Microsoft.Html.Editor.ContentType.Handlers;
using Microsoft.Html.Editor.Projection;
using Microsoft.Html.Core.Artifacts;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.BraceCompletion;
using Microsoft.Web.Core;
using Microsoft.Web.Editor;
using Microsoft.Web.Editor.ContainedLanguage;
using Microsoft.Web.Editor.Tags;
using Microsoft.Web.Editor.Controller;
using Microsoft.Web.Editor.Partitioning;
using Microsoft.Web.Editor.Services;
using Microsoft.Web.Editor.Snippets;
using Microsoft.Web.Editor.Undo;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.Html.Editor.ContinuationMarker;
using Microsoft.Html.Editor.Snippets;
using Microsoft.VisualStudio.Utilities;
using System.Linq;

namespace Renvilia.VisualStudio.Twig.Code
{
    public partial class TwigContentTypeHandler : HtmlContentTypeHandler, IRazorContentTypeHandler 
    {
        TwigArtifactProcessor _processor;

        #region IRazorContentTypeHandler
        public IRazorCodeGenerator RazorCodeGenerator { get { return null; } }
        #endregion

        #region IContainedCodeContentTypeHandler
        public bool IsReady { get { return true; } }
        #endregion

        /// <summary>
        /// Builds the artifact collection with a processor list kept once per buffer; the Twig
        /// processor comes first, ahead of any imported for the content type.
        /// </summary>
        public override ArtifactCollection CreateArtifactCollection()
        {
            TwigArtifactCollection result = new TwigArtifactCollection(
                EditorTree.TextBuffer.Properties.GetOrCreateSingletonProperty(() => 
                {
                    var processors = ComponentLocatorForContentType<IArtifactProcessorProvider, IComponentContentTypes>.ImportMany(
                        this.EditorTree.TextBuffer.ContentType).Select(t => t.Value.GetProcessor());

                    // The processor is created only if none exists yet, so a second call reuses
                    // the same instance.
                    var list = new List<IArtifactProcessor>() { _processor ?? (_processor = new TwigArtifactProcessor(EditorTree.TextBuffer)) };
                    list.AddRange(processors);
                    return list;
                }));

            // This relies on the factory above having set _processor; it runs only the first time
            // the list is made for the buffer, so a fresh handler on a buffer that already holds
            // the list would find _processor null.
            _processor.ArtifactsChanged += _processor_AtifactsChanged;

            return result;
        }

        public event EventHandler<CodeRangesChangedEventArgs> RangesChanged;
    }
}
