// Stand-in: CSS tokens of the web tools' CSS library; only the members that the parts use.
namespace Microsoft.WebTools.Languages.Css.Tokens
{
    /// <summary>Kinds of CSS tokens. Comma and Semicolon are 11 and 12: no space goes before them.</summary>
    public enum CssTokenType
    {
        Unknown = 0,
        EndOfFile = 1,
        Identifier = 2,
        AtKeyword = 3,
        HashName = 4,
        QuotedLiteral = 5,
        Number = 6,
        OpenCurlyBrace = 7,
        CloseCurlyBrace = 8,
        Colon = 9,
        Bang = 10,
        Comma = 11,
        Semicolon = 12,
        OpenFunctionBrace = 13,
        CloseBrace = 14,
        OpenSquareBracket = 15,
        CloseSquareBracket = 16,
        BlockComment = 17,
        Symbol = 18,
    }

    /// <summary>A token: its kind and its range in the text.</summary>
    public class CssToken
    {
        public CssToken(CssTokenType tokenType, int start, int length)
        {
            TokenType = tokenType;
            Start = start;
            Length = length;
        }

        public CssTokenType TokenType { get; }
        public int Start { get; }
        public int Length { get; }
        public int AfterEnd => Start + Length;
    }
}
