namespace Renvilia.PHP.Smarty
{
    /// <summary>
    /// End is returned when no text remains and also seeds trie roots as a non-matching value.
    /// </summary>
    public enum SmartyTokens
    {
        Delimiter, Type, Operator, LogicOperator,
        Keyword, ModifierKeyword, Variable, String, Number, Comment, Identifier,
        OpenSeparator, CloseSeparator,
        End,

        // The Smarty editor (041) names the tokens as its classifier, syntax verifier and
        // completion know them; these are the same tokens under those names.
        SmartyLeft = OpenSeparator, SmartyRight = CloseSeparator,
        SmartyKeyword = Keyword, SmartyVariable = Variable, SmartyString = String, SmartyNumber = Number, SmartyComment = Comment,
        KEYWORD = Keyword, VARIABLE = Variable, STRING = String, NUMBER = Number, COMMENTS = Comment,
        IDENTIFIER = Identifier, OPERATOR = Operator, PUNCTUATION = Delimiter,
        T_VARIABLE = Variable, T_STRING = Identifier, T_COMMENT = Comment,

        /// <summary>No more tokens, under the name the editor's scans stop at.</summary>
        UNKNOWN = End,

        // Kinds the editor tells apart that these lexers do not produce (they give Variable,
        // Operator or Delimiter for that text); the editor's cases for them stay unused.
        SmartyCommentStart, SmartyRightRight, SmartyDecimal, SmartyEquals,
        FUNCTION, DOLLAR, OBJECT_OP, NAMESPACE_SEPARATOR, VAR_VARIABLE, T_INTERPOLATION_FRAGMENT,
    }
}
