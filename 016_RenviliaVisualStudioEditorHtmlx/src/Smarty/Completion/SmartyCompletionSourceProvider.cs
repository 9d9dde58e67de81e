/*
 * Registers through MEF, for the "smarty" content type, a factory that gives each text buffer one
 * SmartyCompletionSource, plus a tooltip provider for its items. The factory passes the source a
 * getter rather than an artifact collection. The getter finds the buffer's HtmlClassifier on first
 * use and keeps it, so every completion request reads the classifier's current ArtifactCollection.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.WebTools.Languages.Html.Editor.Classification;
using Microsoft.WebTools.Languages.Html.Editor.Tree;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using Microsoft.WebTools.Languages.Shared.Editor.Services;
using Microsoft.WebTools.Languages.Shared.Editor.Tree;
using PHP.VisualStudio.Language.IntelliSense.QuickInfo;
using System;
using System.ComponentModel.Composition;
using System.Windows;

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty.Completion
{
    [Export(typeof(ICompletionSourceProvider))]
    [ContentType("smarty")]
    [Name("Smarty Code Completion")]
    internal sealed class SmartyCompletionSourceProvider : ICompletionSourceProvider
    {
        [Import]
        private IProjectManagerService _service { get; set; }

        [Import]
        private SmartyServiceProvider _smarty { get; set; }

        public ICompletionSource TryCreateCompletionSource(ITextBuffer textBuffer)
        {
            HtmlClassifier classifier = null;
            // The captured classifier variable caches the service lookup after the first call; if
            // the lookup returns null, a later call tries again.
            Func<Microsoft.WebTools.Languages.Html.Artifacts.ArtifactCollection> artifactsGetter = () => (classifier ?? (classifier = ServiceManager.GetService<HtmlClassifier>(textBuffer))).ArtifactCollection;
            // The buffer's property bag keeps one source per buffer, so repeated calls return the
            // same instance and its cached completions.
            return textBuffer.Properties.GetOrCreateSingletonProperty<SmartyCompletionSource>(() => new SmartyCompletionSource(artifactsGetter, _service, _smarty));
        }
    }

    [Export(typeof(IUIElementProvider<Microsoft.VisualStudio.Language.Intellisense.Completion, ICompletionSession>))]
    [Name("Smarty Completion Tooltip Provider")]
    [ContentType("smarty")]
    internal sealed class PhpCompletionTooltipProvider : IUIElementProvider<Microsoft.VisualStudio.Language.Intellisense.Completion, ICompletionSession>
    {
        /// <summary>
        /// Returns content only for Smarty completions asked for as tooltips; other items and
        /// element types get null from this provider.
        /// </summary>
        public UIElement GetUIElement(Microsoft.VisualStudio.Language.Intellisense.Completion itemToRender, ICompletionSession context, UIElementType elementType)
        {
            if (itemToRender is SmartyCompletion && elementType == UIElementType.Tooltip)
            {
                return ((SmartyCompletion)itemToRender).TooltipContent;
            }

            return null;
        }
    }
}
