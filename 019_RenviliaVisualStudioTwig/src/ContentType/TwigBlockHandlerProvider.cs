#nullable disable
using Renvilia.VisualStudio.Twig.Common;
using Renvilia.VisualStudio.Twig.SplitView;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Def;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Renvilia.VisualStudio.Editor.Htmlx;

namespace Renvilia.VisualStudio.Twig.ContentType
{
    /// <summary>
    /// Exported for the "Twig" content type with an empty body, so it adds no members of its own.
    /// </summary>
    [ContentType("Twig")]
    [Export(typeof(ILanguageBlockHandlerProvider))]
    internal class TwigBlockHandlerProvider : ILanguageBlockHandlerProvider
    {
        /// <summary>
        /// The Twig artifacts of the document go into the Twig language buffer, where the
        /// classifier, outlining, completion and quick info work on them.
        /// </summary>
        public IEnumerable<LanguageBlockHandler> GetLanguageBlockHandlers(HtmlEditorTree tree)
        {
            return new LanguageBlockHandler[] { new CustomBlockHandler(tree, TwigConstants.ContentType, null, null) };
        }
    }
}
