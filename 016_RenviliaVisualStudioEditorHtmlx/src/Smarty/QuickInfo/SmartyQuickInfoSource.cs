/*
 * Supplies hover information for Smarty code. When the trigger point lies inside an HTML artifact,
 * it asks the base class for the node under the caret. It then adds that node's Quick Info content
 * and reports the span the tooltip applies to. Unlike completion, a caret on the artifact's first
 * position is accepted, and no state is kept between sessions.
 */
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PHP.VisualStudio.Language.IntelliSense.QuickInfo;
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty.QuickInfo
{
    internal class SmartyQuickInfoSource : SmartyPositionBase, IQuickInfoSource
    {
        private readonly Func<Microsoft.WebTools.Languages.Html.Artifacts.ArtifactCollection> _artifactsGetter;

        public SmartyQuickInfoSource(Func<Microsoft.WebTools.Languages.Html.Artifacts.ArtifactCollection> artifactsGetter, IProjectManagerService service, SmartyServiceProvider smarty)
            : base(service, smarty)
        {
            _artifactsGetter = artifactsGetter;
        }

        #region IQuickInfoSource Members

        public void AugmentQuickInfoSession(IQuickInfoSession session, IList<object> quickInfoContent, out ITrackingSpan applicableToSpan)
        {
            // The out span must be set before the early return; it stays null unless TryGetNode
            // supplies one.
            applicableToSpan = null;

            var point = session.GetTriggerPoint(session.TextView.TextBuffer.CurrentSnapshot);
            if (point == null)
            {
                return;
            }
            var artifacts = _artifactsGetter.Invoke();
            int i = artifacts.GetFirstItemAfterOrAtPosition(point.Value);

            if (point != null && i >= 0 && artifacts[i].Contains(point.Value))
            {
                INode node;

                // TryGetNode also sets applicableToSpan; content is added only when it succeeds,
                // so a failed lookup leaves the tooltip empty.
                if (TryGetNode(point.Value.Position, session.TextView, out node, out applicableToSpan, false))
                {
                    quickInfoContent.Add(QuickInfoContentFactory.GetContent(node));
                }
            }
        }

        #endregion

        public void Dispose()
        {
            // Nothing to do
        }
    }
}
