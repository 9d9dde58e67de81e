/*
 * Supplies the tooltip shown beside a completion item in Twig templates. When the editor asks for
 * a tooltip element and the item is a TwigCompletion, it returns that item's TooltipContent, which
 * is built from the item's node each time it is read.
 */
using Renvilia.Twig.Parser;
using Renvilia.VisualStudio.Twig;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.Twig.Code;

namespace Renvilia.VisualStudio.Twig.Code
{
    /// <summary>
    /// Defines a tooltip that can be provided when a completion is being
    /// presented.
    /// </summary>
    [Export(typeof(IUIElementProvider<Completion, ICompletionSession>))]
    [Name("Twig Completion Tooltip Provider")]
    [ContentType(TwigConstants.TemplatesContentType)]
    internal sealed class PhpCompletionTooltipProvider : IUIElementProvider<Completion, ICompletionSession>
    {
        public UIElement GetUIElement(Completion itemToRender, ICompletionSession context, UIElementType elementType)
        {
            // Any other element type, or a completion not made by the Twig source, falls through
            // to null, so no custom element is shown.
            if (itemToRender is TwigCompletion && elementType == UIElementType.Tooltip)
            {
                return ((TwigCompletion)itemToRender).TooltipContent;
            }
            else
            {
                return null;
            }
        }
    }
}
