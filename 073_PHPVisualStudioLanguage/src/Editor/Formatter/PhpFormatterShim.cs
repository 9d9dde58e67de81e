/*
 * Adapts the formatter base class to the line-based Reformatter. A requested span, or the whole
 * document, is turned into a line/column text span on the current snapshot. It is then reformatted
 * into edits, and those edits are applied to the buffer.
 */
using Renvilia.PHP.Text;
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using PHP.VisualStudio.Language.Nodes;
using PHP.VisualStudio.Language.Nodes.Ast;
using Span = Microsoft.VisualStudio.Text.Span;
using FormatSettings = Renvilia.PHP.Formatter.Settings.IFormatSettings;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Editor.Formatter
{
    internal sealed class PhpFormatterShim : BasePhpFormatter
    {
        public PhpFormatterShim(ITextView view, ITextBuffer buffer, FormatSettings settings)
            : base(view, buffer, settings)
        { }

        // script

        public override void FormatPhp(Span span, bool htmlFormatted)
        {
            this.Format(span.ToSpan(), htmlFormatted);
        }

        // implemenation
        protected override void Format(Renvilia.PHP.Text.Span span, bool htmlFormatted)
        {
            TextSpan updateSpan = Utils.ToVsTextSpan(span, _buffer.CurrentSnapshot);
            // A new Reformatter is built on every call, so it sees the buffer, view and options as
            // they are at that moment.
            Reformatter reformatter = new Reformatter(_buffer, _view, _options);

            IEnumerable<Edit> edits = reformatter.FormatSpan(updateSpan);

            // replace 
            ApplyEdits(_buffer, edits);
        }

        protected override void FormatDocument()
        {
            // Whole-document formatting covers offsets 0 up to the current snapshot length.
            var doc = Renvilia.PHP.Text.Span.FromBounds(0, _buffer.CurrentSnapshot.Length);
            this.Format(doc, true);
        }
    }
}
