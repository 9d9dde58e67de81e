using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Refactoring
{
    /// <summary>
    /// Syntax facts used by the refactorings for break targets and for alternative colon block
    /// syntax.
    /// </summary>
    public static class RefactoringFacts
    {
        /// <summary>
        /// Keywords for control structures that accept a name to refer to it, for example, 'break'.
        /// </summary>
        static readonly HashSet<string> s_breakTargetKeyword = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "switch", "endswitch", "for", "endfor", "foreach", "endforeach", "while", "endwhile", "do"
        };

        /// <summary>
        /// Determines whether a given keyword can be used to specify a 'break' target.
        /// </summary>
        public static bool IsBreakTargetKeyword(string keyword) => s_breakTargetKeyword.Contains(keyword);

        /// <summary>
        /// Determines whether a <paramref name="body"/> of a control flow statement ends with a colon block:
        /// While, For, Foreach, If, and switch can end with ':' instead of matching braces.
        /// In this case, the span of the ending token is provided.
        /// </summary>
        internal static bool IsColonBlock(this Statement body, Tokens expectedClosingToken, out Span closingTokenSpan)
        {
            // For a colon block, the closing keyword such as endwhile is taken to start at the
            // block's end, and its length is the keyword text's length.
            if (body is BlockStmt block && block.ClosingToken == expectedClosingToken)
            {
                var closingTokenText = SyntaxFacts.GetTokenText(expectedClosingToken);
                var blockEnd = block.Span.End;
                closingTokenSpan = new Span(blockEnd, closingTokenText.Length);
                return true;
            }

            // A switch has its own end token span, so that span is used instead of working it out
            // from the text.
            if (body is SwitchStmt switchStmt && expectedClosingToken == Tokens.T_ENDSWITCH)
            {
                return IsColonBlock(switchStmt, out closingTokenSpan);
            }

            closingTokenSpan = Span.Invalid;
            return false;
        }

        internal static bool IsColonBlock(this SwitchStmt body, out Span closingTokenSpan)
        {
            if (body.ClosingToken == Tokens.T_ENDSWITCH)
            {
                closingTokenSpan = body.ClosingTokenSpan;
                return true;
            }

            closingTokenSpan = Span.Invalid;
            return false;
        }
    }
}
