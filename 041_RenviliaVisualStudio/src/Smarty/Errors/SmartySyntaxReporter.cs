/*
 * Serves error tags that are already stored on the buffer instead of computing them. For each
 * requested span, it looks up the buffer's SmartyErrorContainer and keeps only the tags that
 * belong to the same snapshot and intersect that span. Because no change event is raised, new
 * entries appear only when the editor asks for tags again.
 */
using Renvilia.PHP.Smarty;
using Renvilia.VisualStudio.Smarty.Utils;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renvilia.VisualStudio.Smarty.Errors
{
    internal class SmartySyntaxReporter : ITagger<ErrorTag>, IDisposable
    {
        #region Error interface

        /// <summary>
        /// Tags recorded against an older snapshot are dropped, not translated, so they stay hidden
        /// until the container holds tags for the current snapshot. GetProvider creates an empty
        /// container when the buffer has none.
        /// </summary>
        private IEnumerable<ITagSpan<ErrorTag>> GetErrors(SnapshotSpan span) =>
            SmartyUtils.GetProvider<SmartyErrorContainer>(span.Snapshot.TextBuffer)
                .Errors.Where(e => e.Span.Snapshot == span.Snapshot && span.IntersectsWith(e.Span));

        #endregion Error interface

        #region ITagger interface

        /// <summary>
        /// Both accessors are empty, so handlers are discarded on subscription.
        /// </summary>
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged { add { } remove { } } // TagsChanged never called

        public IEnumerable<ITagSpan<ErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            if ((spans != null) && (spans.Count > 0))
            {
                List<ITagSpan<ErrorTag>> list = new List<ITagSpan<ErrorTag>>();

                foreach (SnapshotSpan span in spans)
                {
                    // A tag that intersects two requested spans is added once for each span.
                    list.AddRange(GetErrors(span));
                }

                return list;
            }
            else
            {
                return Enumerable.Empty<ITagSpan<ErrorTag>>();
            }
        }

        public void Dispose()
        {
        }

        #endregion ITagger interface
    }
}
