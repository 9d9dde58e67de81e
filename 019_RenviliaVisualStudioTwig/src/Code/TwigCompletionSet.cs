/*
 * A completion set for Twig templates. It filters through the base behaviour but overrides whether
 * the best match is shown as selected, using a flag fixed at construction.
 */
using Renvilia.VisualStudio.Twig.Common;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using System.Collections.Generic;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.TypeRef;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.VisualStudio.Twig;
using Microsoft.WebTools.Languages.Shared.Text;
using Microsoft.WebTools.Languages.Html.Artifacts;
using Microsoft.WebTools.Languages.Shared.Editor;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;
using System.Collections;

namespace Renvilia.VisualStudio.Twig.Code
{
    internal class TwigCompletionSet : CompletionSet
    {
        private bool _isPreselected;

        public TwigCompletionSet(ITrackingSpan applicableTo, IEnumerable<TwigCompletion> completions, bool isPreselected)
            : base("Twig Templates", "Twig Templates", applicableTo, completions, null)
        {
            _isPreselected = isPreselected;
        }

        public override void Filter()
        {
            base.Filter();
        }

        public override void SelectBestMatch()
        {
            base.SelectBestMatch();

            // Keeps the completion and uniqueness found by the base match and replaces only the
            // selected flag. The source passes false, so the matched item is kept but not marked
            // as selected.
            this.SelectionStatus = new CompletionSelectionStatus(this.SelectionStatus.Completion, _isPreselected, this.SelectionStatus.IsUnique);
        }
    }
}
