/*
 * Takes the first run of non-whitespace text after a trace tag and parses it as a PHP expression.
 * The resulting AST node is kept in Expression, and Visit hands it to a tree visitor.
 */
using System;

using Renvilia.PHP.DocComments.Catalog;
using Renvilia.PHP.DocComments.Parser;
using Renvilia.PHP.Errors;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.DocComments.Tags
{
    [DocEntryTag("trace")]
    [DocEntryTag("psalm-trace")] // similar but can have a label
    public class TraceTag : CommonTag
    {
        public IExpression Expression { get; private set; }

        internal override void Parse(DocParser parser)
        {
            parser.ConsumeWhitespace();
            // Only the characters up to the first whitespace are taken, so "$a + $b" gives just
            // "$a".
            if (parser.Consume((c, i) => !char.IsWhiteSpace(c), out var text, out var span))
            {
                // Appending ";" makes the text a full statement. Passing span.Start as the start
                // offset places node positions at the text's location.
                var code = CodeSourceUnit.ParseCode(text.ToString() + ";", "_",
                    null, null, LanguageFeatures.Php80, Lexer.LexicalStates.ST_IN_SCRIPTING, span.Start);

                // Expression stays null unless the parse gives exactly one expression statement.
                if (code.Ast != null && code.Ast.Statements.Length == 1 && code.Ast.Statements[0] is ExpressionStmt exprStmt)
                {
                    Expression = exprStmt.Expression;
                    Expression.ContainingElement = null;
                }
            }
        }

        public void Visit(TreeVisitor visitor)
        {
            visitor.VisitElement(Expression);
        }
    }
}
