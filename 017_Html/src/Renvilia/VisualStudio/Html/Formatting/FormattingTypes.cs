/*
 * Declares the value types and contracts that the formatter reads its settings through. Every enum
 * member has an explicit int value, so stored or cast numbers keep their meaning if members are
 * reordered.
 */
namespace Renvilia.VisualStudio.Html.Formatting
{
    public enum Casing : int
    {
        Uppercase = 0,
        Lowercase = 1,
        Assembly = 2,
        AsEntered = 3,
    }

    public enum IndentType : int
    {
        Tabs = 0,
        Spaces = 1,
    }

    /// <summary>
    /// Member names are used as they stand, including the spelling Whithin in value 4, which the
    /// default options refer to.
    /// </summary>
    public enum LineBreaks : int
    {
        None = 0,
        BeforeAndAfter = 1,
        AfterTag = 2,
        BeforeAfterOpeningAndAfterClosing = 3,
        BeforeOpeningWhithinAndAfterClosing = 4,
        TwoBeforeOpeningWithinAndTwoAfterClosing = 5,
    }

    /// <summary>
    /// Per-element settings, obtained through IHtmlFormattingOptions.GetElementOptions.
    /// </summary>
    public interface IHtmlElementFormattingOptions
    {
        bool IndentContents { get; set; }
        LineBreaks LineBreaks { get; set; }
    }

    /// <summary>
    /// HtmlFormatter reads IndentType, IndentSize, TabSize and NewLine itself and passes the whole
    /// object on to its node dispatcher.
    /// </summary>
    public interface IHtmlFormattingOptions
    {
        IndentType IndentType { get; set; }
        int IndentSize { get; set; }
        int TabSize { get; set; }
        bool WrapLongLines { get; set; }
        int WrapLength { get; set; }
        Casing ElementCasing { get; set; }
        Casing AttributeCasing { get; set; }
        Casing ServerElementCasing { get; set; }
        Casing ServerAttributeCasing { get; set; }
        bool InsertAttributeQuotes { get; set; }
        Casing DocTypeCasing { get; set; }
        bool TrimStartLineBreaksOfTextInElement { get; set; }
        bool BreakSingleLineTextElements { get; set; }
        string NewLine { get; set; }
        IHtmlElementFormattingOptions GetElementOptions(string name);
    }
}
