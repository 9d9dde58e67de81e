/*
 * Registers a user-visible editor format for the "PHP - PHPDoc Keyword" classification, ordered
 * between default and high priority, so spans with that classification are drawn dark gray unless
 * overridden.
 */
using System.ComponentModel.Composition;
using System.Windows.Media;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.MEF
{
    /// <summary>
    /// Defines an editor format for PHPDoc keyword.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [UserVisible(true)]
    [Name("PHP - PHPDoc Keyword")]
    [DisplayName("PHP - PHPDoc Keyword")]
    [ClassificationType(ClassificationTypeNames = "PHP - PHPDoc Keyword")]
    [Order(After = Priority.Default, Before = Priority.High)]
    sealed class PhpDocKeywordFormat : ClassificationFormatDefinition
    {
        public PhpDocKeywordFormat()
        {
            // Only the foreground is set; every other format property keeps its default.
            this.ForegroundColor = Colors.DarkGray;
        }
    }
}
