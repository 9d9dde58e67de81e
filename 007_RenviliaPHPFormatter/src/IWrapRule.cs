/*
 * Describes one wrapping rule: finding the element a node belongs to, deciding per token and span
 * whether to break, the delimiter tokens around and between items, and whether lines break inside
 * the outer delimiters.
 */
using Renvilia.PHP.DocComments;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Defines how the inner and outer elements are wrapped.
    /// </summary>
    internal interface IWrapRule
    {
        bool IsIn(IAstNode le, out LangElement element);
        bool ShouldWrap(LangElement element, Tokens token, Span position);
        Tokens LeftDelimiter { get; }
        Tokens RightDelimiter { get; }
        Tokens InnerDelimiter { get; }
        bool NewLineAfterLeftDelimiter { get; }
        bool NewLineBeforeRightDelimiter { get; }
        bool IsContainedInTargetElement(IAstNode node, out LangElement containingElement);
    }
}
