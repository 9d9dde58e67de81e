/*
 * Supplies completion tooltip UI for "Phalanger" buffers. The exported provider passes each
 * completion item, its session and the requested element type to the static IntelliSense
 * implementation. It returns that element unchanged, so all tooltip content is decided there.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.IntelliSense;
using System.ComponentModel.Composition;
using System.Windows;

namespace PHP.VisualStudio.Language.MEF.IntelliSense
{
    [Export(typeof(IUIElementProvider<Completion, ICompletionSession>))]
    [Name("PHP Completion Tooltip Provider")]
    [ContentType("Phalanger")]
    internal sealed class PhpCompletionTooltipProvider : IUIElementProvider<Completion, ICompletionSession>
    {
        public UIElement GetUIElement(Completion itemToRender, ICompletionSession context, UIElementType elementType)
        {
            return global::PHP.VisualStudio.Language.IntelliSense.PhpCompletionTooltipProvider.GetUIElement(itemToRender, context, elementType);
        }
    }
}
