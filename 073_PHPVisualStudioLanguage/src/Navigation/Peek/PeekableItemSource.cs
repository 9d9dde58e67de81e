/*
 * Supplies peekable items for one text buffer. The constructor passes every presenter it is given
 * through DocumentOpeningServiceFixed.Fix before any session runs. For a definitions session, it
 * finds the node at the trigger point, resolves it, drops keyword nodes and adds one PeekableItem
 * holding all the remaining nodes. Other relationships, a missing trigger point in the current
 * snapshot or a missing peek window license add nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using PHP.VisualStudio.Language.IntelliSense;
using PHP.VisualStudio.Language.Navigation.Editor;
using PHP.VisualStudio.Language.Navigation;
using Renvilia.PHP.CodeSense.Completion;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Nodes;
using Renvilia.VisualStudio.Features;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Navigation.Peek
{
    public sealed class PeekableItemSource : IPeekableItemSource
    {
        readonly ITextBuffer _buffer;

        public PeekableItemSource(IEnumerable<IPeekResultPresenter> presenters, ITextBuffer textBuffer)
        {
            // A null buffer throws before any presenter is patched.
            ExceptionUtils.ThrowIfNull(textBuffer, "textBuffer");

            _buffer = textBuffer;

            // Fix returns early for presenters that are null, of another type or already patched,
            // so every presenter can be passed unchecked.
            foreach (var p in presenters)
            {
                DocumentOpeningServiceFixed.Fix(p);
            }
        }

        #region IPeekableItemSource

        public void AugmentPeekSession(IPeekSession session, IList<IPeekableItem> peekableItems)
        {
            // Only the definitions relationship is served.
            if (session.RelationshipName != PredefinedPeekRelationships.Definitions.Name)
            {
                return;
            }

            // get trigger point
            var triggerpoint = session.GetTriggerPoint(_buffer.CurrentSnapshot);
            if (!triggerpoint.HasValue)
            {
                return;
            }

            // The license check comes after the cheaper checks, and telemetry below is recorded
            // only when all three have passed.
            if (!PhpLanguage.IsPackageLicensed(KnownPhpFeatures.PeekWindow, false))
            {
                return;
            }

            // Telemetry
            Services.Telemetry.TrackEvent(nameof(PeekableItemSource) + "." + nameof(AugmentPeekSession), null, null);
            TrackHelpers.TrackFeature(KnownPhpFeatures.PeekWindow, null);

            // get node info
            var nodeinfo = CodeSenseHelpers.FindNodeAt(triggerpoint.Value, MatchMode.NameOrVariable);
            if (nodeinfo != null)
            {
                // Each resolved entry is reduced to its OriginalNode before keyword nodes are
                // filtered out.
                var items = CodeSenseHelpers.ResolveNodes(nodeinfo)
                    .Select(n => n.OriginalNode)
                    .Where(n => !(n is IKeywordNode))   // skip keywords
                    .ToArray();
                // The event is named "Peek.Found" or "Peek.NotFound" depending on whether any node
                // survived the filter.
                Services.Telemetry.TrackEvent("Peek." + (items.Length > 0 ? "Found" : "NotFound"), null, null);

                if (items.Length > 0)
                {
                    peekableItems.Add(new PeekableItem(items, this));
                }
            }
        }

        /// <summary>
        /// Nothing is held that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
