using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace PHP.VisualStudio.Language.MEF
{
    /// <summary>
    /// Declares new classification type 'variable' and 'encapsulated variable'.
	/// For more information, see http://msdn.microsoft.com/en-us/library/ee217841.aspx
    /// </summary>
    public static class PhpClassificationTypes
    {
        /// <summary>
        /// Defines a Variable classification type.
        /// </summary>
        [Export]
        [Name("PHP - Variable")]
        public static ClassificationTypeDefinition Variable
        {
            // MEF reads the Export and Name attributes from this property and never the value it
            // returns. The property can stay null; only its declaration registers the type.
            get;
            set;
        }

        /// <summary>
        /// Defines an encapsulated variable classification type.
        /// </summary>
        [Export]
        [Name("PHP - Encapsulated Variable")]
        public static ClassificationTypeDefinition EncapsulatedVariable
        {
            get;
            set;
        }

        /// <summary>
        /// Defines a tag in PHP doc.
        /// </summary>
        [Export]
        [Name("PHP Doc - Tag")]
        public static ClassificationTypeDefinition PhpDocTag
        {
            get;
            set;
        }

        /// <summary>
        /// Defines a PHP doc delimiter.
        /// </summary>
        [Export]
        [Name("PHP Doc - Delimiter")]
        public static ClassificationTypeDefinition PhpDocDelimiter
        {
            get;
            set;
        }

        /// <summary>
        /// Defines a PHP doc variable.
        /// </summary>
        [Export]
        [Name("PHP Doc - Variable")]
        public static ClassificationTypeDefinition PhpDocVariable
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Defines an editor format for the variables classification type.
	/// For more information, see http://msdn.microsoft.com/en-us/library/ee217858.aspx
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "PHP - Variable")]
    [Name("PHP - Variable")]
    [DisplayName("PHP - Variable")]
    [UserVisible(true)]
    [Order(Before = "Formal Language Priority", After = "Natural Language Priority")]
    internal sealed class PhpVariableFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Each format is paired with its classification type only by the string in
        /// ClassificationTypeNames, which must match the Name on the exported
        /// ClassificationTypeDefinition exactly. A mismatch raises no error; the colour is simply
        /// never applied.
        /// </summary>
        public PhpVariableFormat()
        {
            // This is only the default. A colour the user sets in Fonts and Colors overrides it,
            // and DisplayName is the label shown there.
            this.ForegroundColor = System.Windows.Media.Colors.DarkCyan;
        }
    }

    /// <summary>
    /// Defines an editor format for the encapsulated variables classification type.
	/// For more information, see http://msdn.microsoft.com/en-us/library/ee217858.aspx
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "PHP - Encapsulated Variable")]
    [Name("PHP - Encapsulated Variable")]
    [DisplayName("PHP - Encapsulated Variable")]
    [UserVisible(true)]
    [Order(Before = "Formal Language Priority", After = "Natural Language Priority")]
    internal sealed class PhpEncapsulatedVariableFormat : ClassificationFormatDefinition
    {
        public PhpEncapsulatedVariableFormat()
        {
            // Bold sets this apart from a plain variable, which gets DarkCyan at normal weight.
            // That way a variable interpolated inside a string stays visible against the string
            // colour.
            this.ForegroundColor = System.Windows.Media.Colors.Maroon;
            this.IsBold = true;
        }
    }

    /// <summary>
    /// Defines an editor format for the doc tag classification type.
	/// For more information, see http://msdn.microsoft.com/en-us/library/ee217858.aspx
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "PHP Doc - Tag")]
    [Name("PHP Doc - Tag")]
    [DisplayName("PHP Doc - Tag")]
    [UserVisible(true)]
    [Order(Before = "Formal Language Priority", After = "Natural Language Priority")]
    internal sealed class PhpDocTagFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Tags share DarkGray with the delimiter. Only the classification name keeps them apart in
        /// the settings.
        /// </summary>
        public PhpDocTagFormat()
        {
            this.ForegroundColor = System.Windows.Media.Colors.DarkGray;
        }
    }

    /// <summary>
    /// Defines an editor format for the doc variable classification type.
	/// For more information, see http://msdn.microsoft.com/en-us/library/ee217858.aspx
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "PHP Doc - Variable")]
    [Name("PHP Doc - Variable")]
    [DisplayName("PHP Doc - Variable")]
    [UserVisible(true)]
    [Order(Before = "Formal Language Priority", After = "Natural Language Priority")]
    internal sealed class PhpDocVariableFormat : ClassificationFormatDefinition
    {
        public PhpDocVariableFormat()
        {
            this.ForegroundColor = System.Windows.Media.Colors.Green;
            // Green bold matches no other format, so a variable named in a doc comment stands out
            // from the grey tags and delimiters around it.
            this.IsBold = true;
        }
    }

    /// <summary>
    /// Defines an editor format for the doc delimiter classification type.
    /// For more information, see http://msdn.microsoft.com/en-us/library/ee217858.aspx
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [ClassificationType(ClassificationTypeNames = "PHP Doc - Delimiter")]
    [Name("PHP Doc - Delimiter")]
    [DisplayName("PHP Doc - Delimiter")]
    [UserVisible(true)]
    [Order(Before = "High Priority", After = "Natural Language Priority")]
    internal sealed class PHPDocDelimiterFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// Unlike the other formats, this one is ordered before "High Priority" instead of "Formal
        /// Language Priority". That range is wider, so it can rank above formal-language formats
        /// when spans overlap.
        /// </summary>
        public PHPDocDelimiterFormat()
        {
            this.ForegroundColor = System.Windows.Media.Colors.DarkGray;
        }
    }
}
