/*
 * An ErrorSink that keeps the errors it receives. GetErrors copies them into an array. When the
 * text comes from a projection buffer, it widens each error span that touches an inert source span
 * to cover that whole span, with the start tracked backward and the end forward. MakePositive
 * clamps a line/column TextSpan into the file's lines and gives an empty span a length of one.
 */
using Renvilia.PHP.Syntax;
using Microsoft.VisualStudio.Language.StandardClassification;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.Nodes.Ast;
using System;
using System.Collections.Generic;
using System.Linq;
using PhpParser = Renvilia.PHP.Syntax;
using Renvilia.PHP.ControlFlow.Analysis.Errors;
using Renvilia.PHP.Text;

namespace PHP.VisualStudio.Language
{
    /// <summary>
    /// Error sink that remembers errors.
    /// </summary>
    internal sealed class ErrorCollection : ErrorSink
    {
        /// <summary>
        /// The array is sized from Count before the errors are enumerated. Each error object has
        /// its Span replaced in place, so the errors the sink holds are changed as well.
        /// </summary>
        public CommonError[] GetErrors(ITextSnapshot snapshot)
        {
            int pos = 0;
            var errs = new CommonError[this.Count];

            foreach (var err in Errors())
            {
                err.Span = EnsureInProjection(snapshot, err.Span);
                errs[pos++] = err;
            }

            return errs;
        }

        private static TextSpan MakePositive(ILineBreaks lineBreaks, TextSpan span)
        {
            int linesCount = lineBreaks.Count + 1;

            if (span.iEndLine >= linesCount)
            {
                // line number should be within the file
                span.iEndLine = linesCount - 1;
                span.iEndIndex = PHP.VisualStudio.Utils.GetLineSpan(lineBreaks, span.iEndLine).Length;
            }

            if (span.iStartLine > span.iEndLine)
            {
                span.iStartLine = span.iEndLine;
                span.iStartIndex = span.iEndIndex;
            }

            if (span.iStartLine == span.iEndLine && span.iStartIndex > span.iEndIndex)
            {
                span.iStartIndex = span.iEndIndex;
            }

            // keep the indexes in the lines
            int len = PHP.VisualStudio.Utils.GetLineSpan(lineBreaks, span.iStartLine).Length;
            span.iStartIndex = Math.Min(span.iStartIndex, len);
            len = PHP.VisualStudio.Utils.GetLineSpan(lineBreaks, span.iEndLine).Length;
            span.iEndIndex = Math.Min(span.iEndIndex, len);

            // mark the zero length element with the length 1 so marker can be placed in the source text
            if (TextSpanHelper.IsEmpty(span) && span.iStartIndex == len && span.iEndLine + 1 < linesCount)
            {
                span.iEndLine++;
                span.iEndIndex = 0;
            }

            return span;
        }

        /// <summary>
        /// The span is returned unchanged when there is no snapshot, the span is invalid, or the
        /// buffer is not a projection. The source spans are read from the buffer's current
        /// snapshot, not from the snapshot passed in. Tracking the start Negative and the end
        /// Positive means the span can only grow.
        /// </summary>
        private static Renvilia.PHP.Text.Span EnsureInProjection(ITextSnapshot snapshot, Renvilia.PHP.Text.Span span)
        {
            if (snapshot == null || !span.IsValid)
                return span;

            var projbuffer = snapshot.TextBuffer as IProjectionBuffer;
            if (projbuffer == null)
                return span;

            var sourcespans = projbuffer.CurrentSnapshot.GetSourceSpans();

            return Renvilia.PHP.Text.Span.FromBounds(
                EnsureInProjection(sourcespans, span.Start, PointTrackingMode.Negative),
                EnsureInProjection(sourcespans, span.End, PointTrackingMode.Positive));
        }

        /// <summary>
        /// Adds up the lengths of the source spans in sourcepos to get each span's offset in
        /// projection coordinates. Example: source spans of 10 (script), 5 (inert) and 20
        /// characters; position 12 falls in [10,15), so Positive gives 15 and Negative gives 10. A
        /// position outside every inert span comes back unchanged.
        /// </summary>
        static int EnsureInProjection(IEnumerable<SnapshotSpan> sourcespans, int position, PointTrackingMode mode)
        {
            int sourcepos = 0;

            // try to find if the offset is in the inert <span>s first:
            foreach (var ss in sourcespans)
            {
                var sourcespan = new Microsoft.VisualStudio.Text.Span(sourcepos, ss.Length);
                // Empty source spans add nothing to the offset, so skipping them does not shift
                // later spans.
                if (sourcespan.Length == 0)
                {
                    continue;
                }

                // we only care about inert spannings
                if (ss.Snapshot.TextBuffer.ContentType.IsOfType("inert") && sourcespan.Contains(position))
                {
                    //
                    return mode == PointTrackingMode.Positive
                        ? sourcespan.End
                        : (position == sourcespan.Start) ? position : sourcespan.Start;
                }

                // The source spans are walked in order, so once one starts past the position, none
                // of the later spans can contain it.
                if (sourcespan.Start > position)
                {
                    // no more containing spans available
                    break;
                }

                //
                sourcepos += ss.Length;
            }

            //
            return position;
        }
    }
}
