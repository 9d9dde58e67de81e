/*
 * Implements the editor's whole-document and range formatting interfaces for Smarty content; both
 * methods leave the buffer as it is.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.WebTools.Languages.Shared.Editor.Formatting;

namespace Renvilia.VisualStudio.Smarty.Formatter
{
    public class SmartyFormatter : IEditorFormatter, IEditorRangeFormatter
    {
        public void Format(ITextView textView, ITextBuffer textBuffer)
        {

        }

        public void FormatRange(ITextView textView, ITextBuffer textBuffer, SnapshotSpan span, bool autoFormat)
        {

        }
    }
}
