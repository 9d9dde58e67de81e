/*
 * Supplies the tooltip shown beside a completion item in Smarty content. Only items of type
 * SmartyCompletion get an element, their own TooltipContent; any other item, or any other
 * requested element type, gets null.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows;

namespace Renvilia.VisualStudio.Smarty.Completion
{
    [Export(typeof(IUIElementProvider<Microsoft.VisualStudio.Language.Intellisense.Completion, ICompletionSession>))]
    [Name("Smarty Completion Tooltip Provider")]
    [ContentType(SmartyConstants.ContentType)]
    internal sealed class PhpCompletionTooltipProvider : IUIElementProvider<Microsoft.VisualStudio.Language.Intellisense.Completion, ICompletionSession>
    {
        public UIElement GetUIElement(Microsoft.VisualStudio.Language.Intellisense.Completion itemToRender, ICompletionSession context, UIElementType elementType)
        {
            // Both tests are needed because the cast below is valid only for SmartyCompletion
            // items, and only tooltips are served here.
            if (itemToRender is SmartyCompletion && elementType == UIElementType.Tooltip)
                return ((SmartyCompletion)itemToRender).TooltipContent;

            return  null;
        }
    }
}
