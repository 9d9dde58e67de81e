/*
 * A completion set whose moniker and display name are both "Smarty", applied to the given tracking
 * span over the given items.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Smarty.Completion
{
    internal class SmartyCompletionSet : CompletionSet
    {
        public SmartyCompletionSet(ITrackingSpan applicableTo, IEnumerable<SmartyCompletion> completions)
            : base("Smarty", "Smarty", applicableTo, completions, null)
        {
        }
    }
}
