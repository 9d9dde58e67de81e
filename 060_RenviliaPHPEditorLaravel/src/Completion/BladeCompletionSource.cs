/*
 * Offers Blade directive completions when the caret sits on a Blade keyword token. The caret is
 * mapped into the Blade buffer, the shared token cache finds the token under it, and the project's
 * directives fill a set that replaces the keyword's inner span. A tooltip provider shows each
 * item's prepared tooltip content.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Utilities;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Editor.Laravel.Code;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Providers;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language;
using PHP.VisualStudio.Language.IntelliSense.QuickInfo;
using Renvilia.VisualStudio.Editor.Htmlx;

namespace Renvilia.PHP.Editor.Laravel.Completion
{
    class BladeCompletionSource : ICompletionSource
    {
        IProjectManagerService _service;

        public BladeCompletionSource(IProjectManagerService service)
        {
            _service = service;
        }

        public void AugmentCompletionSession(ICompletionSession session, System.Collections.Generic.IList<CompletionSet> completionSets)
        {
            // Has no value when the caret cannot be mapped into a Blade buffer, and then no set is
            // added.
            var caret = session.TextView.GetCaretPos("Blade");
            if (caret.HasValue)
            {
                var token = BladeTokenCache.GetInstance(caret.Value.Snapshot.TextBuffer).GetTokenAt(caret.Value.Snapshot, caret.Value.Position);
                if (token.HasValue && token.Value.Classification == Blade.BladeBlockType.Keyword)
                {
                    // Edge-inclusive tracking lets the replaced span grow as the user types at
                    // either end of the keyword.
                    var completionSet = new CompletionSet(
                        "Blade",
                        "Blade",
                        caret.Value.Snapshot.CreateTrackingSpan(token.Value.InnerSpan.Start, token.Value.InnerSpan.Length, SpanTrackingMode.EdgeInclusive),
                        BladeDirectiveProvider.GetDirectives(_service.TryGetProjectFromObject(session.TextView)).Select(k => new CompletionItem(k)),
                        null);

                    completionSets.Add(completionSet);
                }
            }
        }

        public void Dispose()
        {
        }
    }

    [Microsoft.VisualStudio.Utilities.Name("Blade Code Completion")]
    [Export(typeof(ICompletionSourceProvider))]
    [ContentType("Blade")]
    sealed class BladeCompletionSourceProvider : ICompletionSourceProvider
    {
        [Import]
        IProjectManagerService _service { get; set; }

        public ICompletionSource TryCreateCompletionSource(ITextBuffer textBuffer)
        {
            return new BladeCompletionSource(_service);
        }
    }

    [Export(typeof(IUIElementProvider<Microsoft.VisualStudio.Language.Intellisense.Completion, ICompletionSession>))]
    [Microsoft.VisualStudio.Utilities.Name("Blade Completion Tooltip Provider")]
    [ContentType("Blade")]
    sealed class BladeCompletionTooltipProvider : IUIElementProvider<Microsoft.VisualStudio.Language.Intellisense.Completion, ICompletionSession>
    {
        public System.Windows.UIElement GetUIElement(Microsoft.VisualStudio.Language.Intellisense.Completion itemToRender, ICompletionSession context, UIElementType elementType)
        {
            // Only CompletionItem entries asked for a tooltip get content; every other request
            // returns null.
            var twigItem = itemToRender as CompletionItem;
            if (twigItem != null && elementType == UIElementType.Tooltip)
            {
                return twigItem.TooltipContent;
            }
            return null;
        }
    }
}
