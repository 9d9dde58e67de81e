/*
 * Marks Twig template errors as warning squiggles in the editor. The tagger takes the AST provider
 * of its buffer and, on each AST change, tells the editor that the whole buffer's tags are stale.
 * The editor then calls GetTags, which joins the errors cached by TwigTokenCache for each
 * requested span with the errors of the current parsed template. Each error is placed on the
 * buffer's current snapshot and dropped when its span is invalid or reaches the end of the text.
 */
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Text;
using Renvilia.Twig.Parser.Errors;
using Renvilia.VisualStudio.Editor.Htmlx;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Twig.Code;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;

namespace Renvilia.VisualStudio.Twig.Errors
{
    internal class TwigErrorTagger : ITagger<ErrorTag>, System.IDisposable
    {
        ITextBuffer _buffer;
        TwigAstProvider _ast;

        public TwigErrorTagger(ITextBuffer buffer)
        {
            _buffer = buffer;
            _ast = TwigAstProvider.GetProvider(_buffer);

            _ast.AstChanged += _ast_AstChanged;
        }

        void _ast_AstChanged(object sender, System.EventArgs e)
        {
            FireTagsChanged();
        }

        void FireTagsChanged()
        {
            GuardedOperations.RaiseEvent(this, TagsChanged, new SnapshotSpanEventArgs(new SnapshotSpan(_buffer.CurrentSnapshot, new Microsoft.VisualStudio.Text.Span(0, _buffer.CurrentSnapshot.Length))));
        }

        IEnumerable<ITagSpan<ErrorTag>> ErrorTags(IList<TwigErrorInstance> errors, ITextSnapshot snapshot)
        {
            // End must be strictly below the current length: with a 10-character snapshot, a span
            // ending at 9 is kept and one ending at 10 is skipped.
            return errors.Where(item => item.Span.IsValid && item.Span.End < _buffer.CurrentSnapshot.Length).Select(item => Error(new SnapshotSpan(_buffer.CurrentSnapshot, item.Span.ToVsSpan()), item.ToString()));
        }

        ITagSpan<ErrorTag> Error(SnapshotSpan span, string msg)
        {
            // "compiler warning" is the editor's warning error type, so these show as warning
            // squiggles rather than error ones.
            return new TagSpan<ErrorTag>(span, new ErrorTag("compiler warning", msg));
        }

        public IEnumerable<ITagSpan<ErrorTag>> GetErrors(SnapshotSpan span)
        {
            var storedErrors = TwigTokenCache.GetInstance(_buffer).GetErrors(span);
            // Template errors are not narrowed to the span, so each requested span adds all of
            // them.
            var liveErrors = _ast.Template.Errors;
            return ErrorTags(storedErrors, span.Snapshot).Concat(ErrorTags(liveErrors, span.Snapshot));
        }

        #region ITagger<ErrorTag> Members

        public event System.EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public IEnumerable<ITagSpan<ErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            if (spans != null && spans.Count > 0)
            {
                List<ITagSpan<ErrorTag>> toRet = new List<ITagSpan<ErrorTag>>();
                foreach (var item in spans)
                {
                    toRet.AddRange(GetErrors(item));
                }
                return toRet;
            }
            else
            {
                return Enumerable.Empty<ITagSpan<ErrorTag>>();
            }
        }

        #endregion

        public void Dispose()
        {
        }
        
    }
}
