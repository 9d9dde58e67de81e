// Stand-in: formatting enums of the web tools' CSS library; only the members that the parts use.
namespace Microsoft.WebTools.Languages.Css.Format
{
    /// <summary>How the formatter writes the case of names.</summary>
    public enum Casing
    {
        Original = 0,
        Lower = 1,
        Upper = 2,
        maintain = Original,
        lowercase = Lower,
        uppercase = Upper,
    }

    /// <summary>Where the opening brace of a block goes; the default keeps a block on one line.</summary>
    public enum BracePosition
    {
        Compact = 0,
        start = 1,
        NewLine = 2,
    }

    /// <summary>Which quotes string literals get.</summary>
    public enum QuoteType
    {
        Original = 0,
        single = 1,
        @double = 2,
    }
}
