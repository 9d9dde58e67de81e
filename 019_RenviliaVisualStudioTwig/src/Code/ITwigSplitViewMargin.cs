/*
 * Exposes a Twig split view's span mapping, origin view and buffer, the split-view text view host,
 * and a settable Enable flag.
 */
using Renvilia.Twig.Parser.Compiler;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace Renvilia.VisualStudio.Twig.Code
{
    public interface ITwigSplitViewMargin
    {

        TwigSpanMapping Mapping { get; }

        ITextView OriginView { get; }

        ITextBuffer OriginBuffer { get; }

        IWpfTextViewHost ViewHost { get; }

        bool Enable { get; set; }
    }
}
