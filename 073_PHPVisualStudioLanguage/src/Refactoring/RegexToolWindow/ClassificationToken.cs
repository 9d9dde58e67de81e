/*
 * Pairs a text fragment with an optional classification type, and copies both onto a WPF Run using
 * the colours, font family and size that a classification format map gives for that type.
 */
using Microsoft.VisualStudio.Text.Classification;

namespace PHP.VisualStudio.Language.Refactoring.RegexToolWindow
{
    /// <summary>
    /// Item in a list of fragments, each with some assigned classification.
    /// </summary>
    public struct ClassificationToken
    {
        public IClassificationType ClassificationType;
        public string Text;

        public void Set(System.Windows.Documents.Run inline, IClassificationFormatMap formatmap)
        {
            // With no classification type, the format map's default text properties are used, so
            // unclassified fragments still get the map's colours and font.
            var props = (ClassificationType != null) ? formatmap.GetTextProperties(ClassificationType) : formatmap.DefaultTextProperties;
            inline.Text = Text;
            inline.Foreground = props.ForegroundBrush;
            inline.Background = props.BackgroundBrush;
            inline.FontFamily = props.Typeface.FontFamily;
            inline.FontSize = props.FontRenderingEmSize;
        }
    }
}
