using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Utilities;

namespace Renvilia.VisualStudio.Twig.HtmlEditor
{
    /// <summary>
    /// Definition of how generated code is highlighted in editor.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("MarkerFormatDefinition/HighlightGeneratedCode")]
    [UserVisible(true)]
    internal class HighlightWordFormatDefinition : MarkerFormatDefinition
    {
        /// <summary>
        /// Configuration of editor highlighting of the sections
        /// </summary>
        public HighlightWordFormatDefinition()
        {
            // Draws only a one-pixel light blue border, so the highlighted code text stays
            // readable.
            this.Border = new Pen(Brushes.LightBlue, 1);
            this.DisplayName = "Highlight Generated Code";
            // The z-order sets how this marker stacks against other text markers drawn over the
            // same span.
            this.ZOrder = 5;
        }
    }
}
