/*
 * Token kinds returned by the Smarty lexer; completion treats Identifier and Variable tokens as a
 * replaceable prefix.
 */
namespace Renvilia.VisualStudio.Editor.Htmlx.Smarty
{
    public enum SmartyTokens
    {
        Delimiter = 0,
        Type = 1,
        Operator = 2,
        LogicOperator = 3,
        Keyword = 4,
        ModifierKeyword = 5,
        Variable = 6,
        String = 7,
        Number = 8,
        Comment = 9,
        Identifier = 10,
        End = 11
    }
}
