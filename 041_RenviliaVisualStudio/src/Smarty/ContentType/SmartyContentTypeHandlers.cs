/*
 * Connects Smarty to the HTML editor's contained-language support through MEF. For Smarty buffers,
 * the block handler provider returns a single CustomBlockHandler over the HTML tree, tagged with
 * SmartyConstants.ContentType. For Smartyx documents, the content type handler provider builds a
 * SmartyContentTypeHandler around the imported project manager service.
 */
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Smarty.Errors;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContentType.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Renvilia.VisualStudio.Editor.Htmlx;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace Renvilia.VisualStudio.Smarty.ContentType
{
    [Export(typeof(ILanguageBlockHandlerProvider))]
    [ContentType("Smarty")]
    internal class SmartyBlockHandlerProvider : ILanguageBlockHandlerProvider
    {
        /// <summary>
        /// The Smarty artifacts of the document go into the Smarty language buffer, where the
        /// classifier, the error tagger, completion and quick info work on them.
        /// </summary>
        public IEnumerable<LanguageBlockHandler> GetLanguageBlockHandlers(HtmlEditorTree tree)
        {
            // A new one-element array is built on every call, and the two trailing nulls are
            // passed through unchanged.
            return new LanguageBlockHandler[] { new CustomBlockHandler(tree, SmartyConstants.ContentType, null, null) };
        }
    }

    [Export(typeof(IContentTypeHandlerProvider))]
    [ContentType("Smartyx")]
    public class SmartyContentTypeHandlerProvider : IContentTypeHandlerProvider
    {
        /// <summary>
        /// MEF sets this import during composition, before GetContentTypeHandler can be called.
        /// </summary>
        [Import]
        private IProjectManagerService _service { get; set; }

        public IContentTypeHandler GetContentTypeHandler()
        {
            // Each call creates a new handler, and every handler shares the same service instance.
            return new SmartyContentTypeHandler(_service);
        }
    }
}
