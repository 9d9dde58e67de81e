/*
 * Defines what a Twig split-view margin exposes: its span mapping, the origin view and buffer, a
 * hosted WPF text view, and an enabled flag.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Renvilia.Twig.Parser.Compiler;
using System.Windows;
using Microsoft.VisualStudio.Text.Formatting;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace Renvilia.VisualStudio.Twig.SplitView
{
    public interface ITwigSplitViewMargin
    {
        TwigSpanMapping Mapping { get; }
        ITextView OriginView { get; }
        ITextBuffer OriginBuffer { get; }
        IWpfTextViewHost ViewHost { get; }
        /// <summary>
        /// The only writable member; every other member is get-only.
        /// </summary>
        bool Enable { get; set; }
    }
}
