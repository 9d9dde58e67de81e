namespace Renvilia.PHP.DocComments.Text
{
    /// <summary>
    /// Kinds of <see cref="DocBlockTextToken"/>.
    /// </summary>
    public enum DocBlockTextTokens
    {
        /// <summary>Markup that is consumed and not shown.</summary>
        Empty,

        /// <summary>Plain text.</summary>
        Text,

        /// <summary>Item of a list, <c>&lt;li&gt;</c>.</summary>
        ListItem,

        /// <summary>Horizontal line, <c>&lt;hr&gt;</c>.</summary>
        Separator,

        /// <summary>Code on one line.</summary>
        SinglelineCode,

        /// <summary>Code over more lines, with <see cref="DocBlockTextToken.Lang"/>.</summary>
        MultilineCode,

        /// <summary>Reference to a symbol.</summary>
        See,

        /// <summary>Start of bold text.</summary>
        BoldOpen,

        /// <summary>End of bold text.</summary>
        BoldClose,

        /// <summary>Start of italic text.</summary>
        ItalicOpen,

        /// <summary>End of italic text.</summary>
        ItalicClose,

        /// <summary>Link with <see cref="DocBlockTextToken.Url"/>, <c>{@link ...}</c> or a plain URL.</summary>
        Link,

        /// <summary>Inline <c>{@see ...}</c> with <see cref="DocBlockTextToken.Url"/>.</summary>
        SeeLink,
    }
}
