/*
 * Supplies debugger data tips for PHP expressions in a text view and passes OLE commands down a
 * chain. GetOrCreate keeps one filter per view property collection. GetDataTipText maps the
 * requested start point up the buffer graph to the first PHP buffer and has
 * ExpressionSpanLookup.FindExpressionSpan find the enclosing expression span there. It then maps
 * that span back down to the document buffer and, when exactly one span results, asks the debugger
 * for the value. QueryStatus and Exec reach other handlers only once a caller has assigned Next.
 */
using System;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Projection;
using Microsoft.VisualStudio.Utilities;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using static Renvilia.VisualStudio.Shell.Services;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.Classify;

namespace PHP.VisualStudio.Language.Editor.TextView
{
    #region filter

    public class PhpTextViewFilter : IVsTextViewFilter, IOleCommandTarget
    {
        /// <summary>
        /// Maps points up to the PHP buffer and expression spans back down to the document buffer.
        /// </summary>
        readonly IBufferGraph _graph;
        readonly ITextBuffer /*!*/_databuffer;
        /// <summary>
        /// While null, commands are not forwarded and both command methods return E_NOTIMPL.
        /// </summary>
        internal IOleCommandTarget /*!*/_next;

        public IOleCommandTarget /*!*/Next { get { return _next; } set { _next = value; } }

        public static PhpTextViewFilter GetOrCreate(ITextView view)
        {
            ExceptionUtils.ThrowIfNull(view);
            return GetOrCreate(view.Properties, view.BufferGraph, view.TextDataModel.DocumentBuffer);
        }

        public static PhpTextViewFilter GetOrCreate(PropertyCollection /*!*/properties, IBufferGraph /*!*/graph, ITextBuffer /*!*/databuffer)
        {
            ExceptionUtils.ThrowIfNull(properties);
            ExceptionUtils.ThrowIfNull(graph);
            // The property is keyed by type, so repeated calls on the same collection return the
            // first filter and ignore the graph and buffer passed later; databuffer itself is not
            // null-checked.
            return properties.GetOrCreateSingletonProperty(() => new PhpTextViewFilter(graph, databuffer));
        }

        protected PhpTextViewFilter(IBufferGraph /*!*/graph, ITextBuffer /*!*/databuffer)
        {
            _graph = graph;
            _databuffer = databuffer;
        }

        #region IVsTextViewFilter

        int IVsTextViewFilter.GetDataTipText(TextSpan[] pSpan, out string pbstrText)
        {
            pbstrText = null;

            // Check if we're in break mode
            IVsDebugger debugger;
            // Without break mode or a debugger service there is nothing to evaluate, so the
            // early-exit code is returned.
            if (!VsDebugger.IsInBreakMode || ((debugger = VsDebugger.IVsDebugger) == null)) 
                return 0x44001;

            var buffer = _databuffer.CurrentSnapshot;
            // Only the start line and index of pSpan[0] are read; the expression lookup decides
            // the real extent.
            var startpoint = Utils.GetPointFromLineAndColumn(buffer, pSpan[0].iStartLine, pSpan[0].iStartIndex);
            var snapshottedstratpoint = new SnapshotPoint(buffer, startpoint);

            // https://msdn.microsoft.com/en-us/library/dd885131.aspx
            // https://msdn.microsoft.com/en-us/library/bb164489.aspx
            //
            // SPAN:
            // iStartLine, iStartIndex 
            // iEndLine, iEndIndex    exclusive
            //

            // Find point on globals for the start position
            var globalspt = _graph.MapUpToFirstMatch(snapshottedstratpoint, PointTrackingMode.Positive, ClassifyUtils.IsPhpBuffer, PositionAffinity.Predecessor);

            // Get PHP expression span at the text position (range includes positions of whitespaces)
            var exprspan = globalspt.HasValue ? ExpressionSpanLookup.FindExpressionSpan(globalspt.Value) : null;
            // Null when no PHP buffer lies above the point, the AST is missing or stale, or no
            // allowed expression covers the position.
            if (exprspan.HasValue)
            {
                var exprtext = exprspan.Value.GetText();

                // Map expression span to projection buffer
                var spans = _graph.MapDownToBuffer(exprspan.Value, SpanTrackingMode.EdgeExclusive, buffer.TextBuffer);

                // An expression that projects to several spans, or to none, gets no data tip.
                if (spans.Count == 1)
                {
                    // Convert span to vs text span
                    pSpan[0] = Utils.ToVsTextSpan(Utils.ToSpan(spans[0].Span), buffer);

                    // Call VS to get DataTip value text
                    debugger.GetDataTipValue((IVsTextLines)Utils.ToIVsTextBuffer(_databuffer), pSpan, null, out pbstrText);

                    // pSpan[0] now covers the whole expression; this code is returned whatever
                    // GetDataTipValue reported.
                    return 0x45001;
                }
            }

            return 0x44001;
        }

        int IVsTextViewFilter.GetPairExtents(int iLine, int iIndex, TextSpan[] pSpan)
        {
            return VSConstants.E_NOTIMPL;
        }

        int IVsTextViewFilter.GetWordExtent(int iLine, int iIndex, uint dwFlags, TextSpan[] pSpan)
        {
            // Reports an empty extent at the given position rather than a word boundary.
            pSpan[0] = new TextSpan { iStartLine = iLine, iEndLine = iLine, iStartIndex = iIndex, iEndIndex = iIndex };
            return VSConstants.S_FALSE;
        }

        #endregion

        #region IOleCommandTarget

        public virtual int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            if (_next != null)
            {
                return _next.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
            }

            // Only the first command entry is marked, even when cCmds is larger.
            prgCmds[0].cmdf = 0;    // command not supported
            return VSConstants.E_NOTIMPL;
        }

        public virtual int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            return (_next != null) ? _next.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut) : VSConstants.E_NOTIMPL;
        }

        #endregion
    }

    #endregion
}
