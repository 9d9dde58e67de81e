/*
 * Joins an `extends` clause in a type declaration header, or a closure's `use` clause, onto one
 * line by turning each newline-bearing whitespace token into a single space. The
 * `_beforeImplements` flag carries this state from one token call to the next, and every other
 * token goes to the base composer unchanged.
 */
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Syntax.Ast;
using System.Linq;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    internal class ExtendsImplementsUseComposer : WrapperComposer
    {
        bool _beforeImplements = false;
        public ExtendsImplementsUseComposer(IFormattingComposer composer, ITreeContext context, IWhiteSpaceService ws) : base(composer, context, ws)
        {
        }

        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            _beforeImplements |= (Context.IsInTypeDeclHeader(out _) && token == Tokens.T_EXTENDS) || (Context.IsIn<LambdaFunctionExpr>() && token == Tokens.T_USE);
      
            // The flag is cleared by the `{` or `implements` token itself, after the whitespace
            // before it was already handled. For example, `class A extends B\n implements C\n{`
            // becomes `class A extends B implements C\n{`.
            _beforeImplements &= token != Tokens.T_LBRACE && token != Tokens.T_IMPLEMENTS;

            if (_beforeImplements 
                && !_startLine 
                && token.IsWhitespace() 
                && text.Contains('\n')
                && (Context.IsInTypeDeclHeader(out _) || Context.IsIn<LambdaFunctionExpr>())) 
            {
                 base.ConsumeToken(Tokens.T_WHITESPACE, " ", Span.Invalid);
                 return;
            }

            base.ConsumeToken(token, text, position);
        }
    }
}
