namespace PHP.VisualStudio.Language.IntelliSense
{
    using System.Windows;
    using Microsoft.VisualStudio.Language.Intellisense;

    public static class PhpCompletionTooltipProvider
    {
        /// <summary>
        /// Gets custom tooltip for completion item.
        /// </summary>
        /// <param name="itemToRender">Current completion. Before any filtering and selection.</param>
        /// <param name="context"></param>
        /// <param name="elementType"></param>
        /// <returns>User control with custom tooltip layout or <c>null</c> to use default.</returns>
        public static UIElement GetUIElement(Completion itemToRender, ICompletionSession context, UIElementType elementType)
        {
            // Only tooltips get custom content; null for any other element type keeps the default
            // rendering.
            if (elementType != UIElementType.Tooltip)
                return null;

            // Completions that do not implement IPhpCompletion also return null, so they keep the
            // default tooltip.
            var php = itemToRender as PhpCompletionSet.IPhpCompletion;
            if (php != null)
            {
                return php.TooltipContent;
            }

            return null;
        }
    }
}
