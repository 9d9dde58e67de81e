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
    }
}
