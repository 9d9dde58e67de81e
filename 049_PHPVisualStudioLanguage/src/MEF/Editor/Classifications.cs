/*
 * Defines the extra classification types that PHP highlighting uses and a default editor format
 * for each one. The types are exported as static MEF properties whose Name strings act as their
 * identifiers. Each format class links to its type by repeating that exact string in
 * ClassificationType and Name, so renaming one side alone leaves the type without its format.
 * Order attributes put each format after the built-in format it must override, such as identifier,
 * string, comment or a priority level, so its settings win where both apply. Formats marked
 * UserVisible appear in the Fonts and Colors settings and can be changed there.
 */
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows.Media;

namespace PHP.VisualStudio.Language.MEF.Editor
{
    public static class PhpClassificationTypes
    {
        /// <summary>
        /// Variable name classification type.
        /// </summary>
        [Export, Name("PHP - Variable"), BaseDefinition("identifier")]
        public static ClassificationTypeDefinition Variable { get; set; }

        /// <summary>
        /// Label classification type.
        /// </summary>
        [Export, Name("PHP - Label"), BaseDefinition("identifier")]
        public static ClassificationTypeDefinition Label { get; set; }

        /// <summary>
        /// Variable inside T_STRING.
        /// </summary>
        [Export, Name("PHP - Encapsulated Variable"), BaseDefinition("identifier")]
        public static ClassificationTypeDefinition EncapsulatedVariable { get; set; }

        /// <summary>
        /// PHPDoc '@tag' text classification type.
        /// </summary>
        [Export, Name("PHP Doc - Tag"), BaseDefinition("comment")]
        public static ClassificationTypeDefinition PhpDocTag { get; set; }

        /// <summary>
        /// PHPDoc delimiter text classification type.
        /// </summary>
        [Export, Name("PHP Doc - Delimiter"), BaseDefinition("comment")]
        public static ClassificationTypeDefinition PhpDocDelimiter { get; set; }

        /// <summary>
        /// PHPDoc variable name classification type.
        /// </summary>
        [Export, Name("PHP Doc - Variable"), BaseDefinition("comment")]
        public static ClassificationTypeDefinition PhpDocVariable { get; set; }

        /// <summary>
        /// Inline HTML parts - outside of PHP blocks.
        /// </summary>
        [Export, Name("PHP - Inline Code")]
        public static ClassificationTypeDefinition InlineCode { get; set; }

        /// <summary>
        /// TODO keywords in comments.
        /// </summary>
        [Export, Name("PHP - TODOs")]
        public static ClassificationTypeDefinition ToDoKeyword { get; set; }

        /// <summary>
        /// Code we have no use for, always shown in faded color (eg. #if false ... #endif, false positive instructions after RET...) containing only code, not comments etc.
        /// </summary>
        [Export, Name("PHP - Unnecessary Code"), BaseDefinition("formal language")]
        public static ClassificationTypeDefinition UnnecessaryCode { get; set; }
    }

    /// <summary>
    /// Ordered after "identifier" because variables also derive from identifier; ordering it
    /// earlier would let the identifier color hide DarkCyan.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [UserVisible(true)]
    [Order(After = "identifier")]
    [ClassificationType(ClassificationTypeNames = "PHP - Variable")]
    [Name("PHP - Variable")]
    internal sealed class PhpVariableFormat : ClassificationFormatDefinition
    {
        public PhpVariableFormat()
        {
            this.ForegroundColor = Colors.DarkCyan;
        }
    }

    /// <summary>
    /// Sets only bold, so the label keeps the foreground color of identifier, its base type.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [UserVisible(true)]
    [Order(After = "identifier")]
    [ClassificationType(ClassificationTypeNames = "PHP - Label")]
    [Name("PHP - Label")]
    internal sealed class PhpLabelFormat : ClassificationFormatDefinition
    {
        public PhpLabelFormat()
        {
            this.IsBold = true;
        }
    }

    /// <summary>
    /// Ordered after "string" because these variables are highlighted inside string literals, where
    /// the string format would otherwise win.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [UserVisible(true)]
    [Order(After = "string")]
    [ClassificationType(ClassificationTypeNames = "PHP - Encapsulated Variable")]
    [Name("PHP - Encapsulated Variable")]
    internal sealed class PhpEncapsulatedVariableFormat : ClassificationFormatDefinition
    {
        public PhpEncapsulatedVariableFormat()
        {
            this.IsBold = true;
            this.ForegroundColor = Colors.Maroon;
        }
    }

    /// <summary>
    /// The three PHPDoc formats come after "comment" because their types derive from comment and
    /// sit inside doc comments.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [UserVisible(true)]
    [Order(After = "comment")]
    [ClassificationType(ClassificationTypeNames = "PHP Doc - Tag")]
    [Name("PHP Doc - Tag")]
    internal sealed class PhpDocTagFormat : ClassificationFormatDefinition
    {
        public PhpDocTagFormat()
        {
            this.ForegroundColor = Colors.DarkGray;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [UserVisible(true)]
    [Order(After = "comment")]
    [ClassificationType(ClassificationTypeNames = "PHP Doc - Variable")]
    [Name("PHP Doc - Variable")]
    internal sealed class PhpDocVariableFormat : ClassificationFormatDefinition
    {
        public PhpDocVariableFormat()
        {
            this.IsBold = true;
            this.ForegroundColor = Colors.Green;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [UserVisible(true)]
    [Order(After = "comment")]
    [ClassificationType(ClassificationTypeNames = "PHP Doc - Delimiter")]
    [Name("PHP Doc - Delimiter")]
    internal sealed class PHPDocDelimiterFormat : ClassificationFormatDefinition
    {
        public PHPDocDelimiterFormat()
        {
            this.ForegroundColor = Colors.DarkGray;
        }
    }

    /// <summary>
    /// The single visible effect is a light background tint that marks inline HTML outside PHP
    /// blocks.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [UserVisible(true)]
    [Order(After = "Default Priority")] // priority must be higher than plain text classifier formatting definition (default gray background)
    [ClassificationType(ClassificationTypeNames = "PHP - Inline Code")]
    [Name("PHP - Inline Code")]
    internal sealed class PhpInlineCodeFormatDefinition : ClassificationFormatDefinition
    {
        public PhpInlineCodeFormatDefinition()
        {
            this.BackgroundColor = Colors.DarkGray;
            // With an opacity of 0.1, DarkGray shows only as a faint tint, so the text colors
            // beneath it stay readable.
            this.BackgroundOpacity = 0.1d;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Order(After = "High Priority")]
    [ClassificationType(ClassificationTypeNames = "PHP - TODOs")]
    [Name("PHP - TODOs")]
    [UserVisible(true)]
    internal sealed class ToDoKeywordFormatDefinition : ClassificationFormatDefinition
    {
        private ToDoKeywordFormatDefinition()
        {
            this.BackgroundColor = Colors.LightGoldenrodYellow;
            this.ForegroundColor = Colors.Black;
        }
    }

    /// <summary>
    /// UserVisible(false) keeps this format out of the Fonts and Colors list, so users cannot
    /// change it there.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Order(After = "High Priority")]
    [ClassificationType(ClassificationTypeNames = "PHP - Unnecessary Code")]
    [Name("PHP - Unnecessary Code")]
    [UserVisible(false)]
    internal sealed class UnnecessaryCodeFormatDefinition : ClassificationFormatDefinition
    {
        private UnnecessaryCodeFormatDefinition()
        {
            // Only opacity is set, so faded code keeps whatever color other formats give it and is
            // drawn at 60 percent strength.
            this.ForegroundOpacity = 0.6;
        }
    }
}
