/*
 * Inserts a newline before the first non-whitespace, non-comment token of each new statement, by
 * comparing the statement found in the tree context with the one recorded for the previous token.
 * A chain of checks and format settings suppresses that newline for HTML echoes, blocks, colon
 * blocks, tokens right after a closure's `}`, do-while conditions, if-else chains and constructs
 * kept on one line.
 */
using System.Linq;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Ast = Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Inserts new line after some tokens
    /// </summary>
    internal class NewLineComposer : WrapperComposer
    {
        private IFormatSettings Settings { get; }

        /// <summary>
        /// The statement, case item or type member that owned the previous non-whitespace token; it
        /// is null at the start and after a close tag.
        /// </summary>
        private Syntax.Ast.LangElement _statement;
        /// <summary>
        /// Set when the previous token was `}` inside a lambda, so the token after a closure body
        /// gets no newline.
        /// </summary>
        private bool _wasLambda;

        public NewLineComposer(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws)
            : base(composer, context, ws)
        {
            this.Settings = settings;
        }

        override public void ConsumeToken(Tokens token, string text, Span position)
        {
            // Resetting here means the first statement after a close tag never gets an inserted
            // newline.
            if (token == Tokens.T_CLOSE_TAG_WITH_REPLACED_NEW_LINE)
            {
                _statement = null;
                base.ConsumeToken(token, text, position);
                return;
            }

            // Whitespace and comments pass through and leave _statement alone, so they never count
            // as a change of statement.
            if (token.IsWhitespace() || token.IsComment())
            {
                base.ConsumeToken(token, text, position);
                return;
            }

            var caseItem = Context.Get<CaseItem>();
            var typeMemberDecl = Context.Get<TypeMemberDecl>();
            var statement = (LangElement)Context.Get<Statement>();

            // Narrows to the innermost element, e.g. a case item whose span lies inside the switch
            // statement replaces that switch as the current statement.
            if (caseItem != null && statement.Span.Contains(caseItem.Span))
                statement = caseItem;

            if (typeMemberDecl != null && statement.Span.Contains(typeMemberDecl.Span))
                statement = typeMemberDecl;

            // An inline HTML echo on either side suppresses the newline.
            var current_was_html = _statement is EchoStmt echo_1 && echo_1.IsHtmlCode;
            var statement_is_html = statement is EchoStmt echo_2 && echo_2.IsHtmlCode;

            // Check for the token `{` as well as we dont need to define the newline there.
            if (!_startLine && _statement != null && statement != null && _statement != statement && !current_was_html && !statement_is_html && !(statement is BlockStmt) && !statement.IsColonBlock() && !_wasLambda)
            {
                //We dont need to set the new line for the do-while loop statement.
                if (token == Tokens.T_WHILE && Context.Get<Statement>() is WhileStmt w && w.LoopType == WhileStmt.Type.DoCond)
                    goto skip;

                // Dont add new line before `catch`, `finally` or `else` when current statement is `{...}` block, keep '} finally'
                if (_statement is BlockStmt _statement_blk && _statement_blk.ClosingToken == Tokens.END)
                    goto skip;

                if (!statement.IsIfElseChain(token, _startLine))
                {
                    // When the previous statement is a block, `else` or `END` gets a newline only
                    // if ElseOnNewLine is on; `catch` and `finally` likewise depend on their own
                    // settings.
                    if (!(_statement is BlockStmt) || ((token != Tokens.T_ELSE && token != Tokens.END) || Settings.GetSettingValue<bool>(KnownSettings.ElseOnNewLine)))
                    {
                        if (token != Tokens.T_CATCH || Settings.GetSettingValue<bool>(KnownSettings.CatchOnNewLine))
                        {
                            if (token != Tokens.T_FINALLY || Settings.GetSettingValue<bool>(KnownSettings.FinallyOnNewLine))
                            {
                                // The previous statement's kind decides the last checks: control
                                // statements, single-line functions and single-line type
                                // declarations stay joined when their keep-on-one-line setting is
                                // on.
                                if (!_statement.IsControlflowStatement() || !Settings.GetSettingValue<bool>(KnownSettings.KeepControlStatementsOnOneLine))
                                {
                                    if (!_statement.IsFunctionOrMethod(out var element) || element.IsMultiline(Context) || !Settings.GetSettingValue<bool>(KnownSettings.KeepFunctionsOnOneLine))
                                    {
                                        if (!_statement.IsTypeDecl(out var typeDecl) || typeDecl.IsMultiline(Context) || !Settings.GetSettingValue<bool>(KnownSettings.KeepClassesOnOneLine))
                                        {
                                            base.ConsumeToken(Tokens.T_WHITESPACE, NewLine);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            skip:

            _statement = statement;

            // Outside a lambda the flag is always false; inside one it is true only right after
            // `}`.
            if (Context.IsIn<LambdaFunctionExpr>())
                _wasLambda = token == Tokens.T_RBRACE;
            else
                _wasLambda = false;

            base.ConsumeToken(token, text, position);
        }
    }
}
