/*
 * MEF-exported provider that gives the HTML editor one PHP language-block handler for each editor
 * tree it is asked about, after first running PhpBlockPatcher.Create on that same tree.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Def;
using Microsoft.WebTools.Languages.Html.Editor.ContainedLanguage.Handlers;
using Microsoft.WebTools.Languages.Html.Editor.Tree;

namespace Renvilia.VisualStudio.Editor.Htmlx.Handlers
{
    /// <summary>
    /// Provider for any PHP block handlers.
    /// </summary>
    [Export(typeof(ILanguageBlockHandlerProvider))]
    internal class PhpBlockHandlerProvider : ILanguageBlockHandlerProvider
    {
        [Import] internal IProjectManagerService ProjectService { get; set; }

        public IEnumerable<LanguageBlockHandler> GetLanguageBlockHandlers(HtmlEditorTree tree)
        {
            // Runs before the handler is built for this tree; its return value is discarded.
            PhpBlockPatcher.Create(tree);

            var phpBlockHandler = new PhpBlockHandler(tree);
            return new LanguageBlockHandler[] { phpBlockHandler };
        }
    }
}
