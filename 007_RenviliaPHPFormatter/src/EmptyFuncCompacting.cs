using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;
using System.Linq;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Text;
using static Renvilia.PHP.Syntax.ListUtils;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// When param is empty func or method body is empty and the 'make compact' option is set
    /// then we ignore all whitespace chars from <see cref="WhiteSpaceService.ConsumeToken(Tokens?, string, Span)"/> and <see cref="IndentComposer.ConsumeToken(Tokens?, string, Span)"/>
    /// 
    /// It is simple state machine.
    /// When we reach left brace '{' we don't know if it is basic '{}' or class/interface/enum body '{ }'.
    /// So we temporarily store all tokens and wait.
    /// If we reach right brace '}' before any token/comment then the whole thing is method/func body so we compact it => we ignore
    /// all tokens until we reach '}'.
    /// 
    /// If we reach any token/comment before right brace we dump all tokens including the left brace and leave the body as it is
    /// through calling base.ConsumeToken() 
    /// </summary>
    class EmptyFuncCompacting : WrapperComposer
    {
        /// <summary>
        /// True while tokens after an empty body's start are being held back in the buffer instead
        /// of passed on.
        /// </summary>
        bool _compacting = false;
        /// <summary>
        /// Comments before '{' do not cancel compaction; only those inside the braces do.
        /// </summary>
        bool _beforeLbrace = false;
        /// <summary>
        /// Starts true so compaction can begin on the first empty body; it is set again after each
        /// '}'.
        /// </summary>
        bool _afterRBrace = true;

        List<(Tokens token, string text, Span)> _previousTokens = new List<(Tokens, string, Span)>();

        public EmptyFuncCompacting(IFormattingComposer composer, ITreeContext context,
          IFormatSettings settings, IWhiteSpaceService ws) : base(composer, context, ws)
        { }

        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            // The innermost scope node decides whether the current token starts an empty method or
            // function body.
            var currentNode = Context.Scope.FirstOrDefault();
            // we are starting new compaction
            if (!_compacting && _afterRBrace)
            {
                // test whether the function or method body is empty
                // text before or comments do not compact)
                if (currentNode is BlockStmt blockStmt && blockStmt.Statements.IsEmpty())
                {
                    // only for method or function decl
                    if (blockStmt.ContainingElement is MethodDecl
                        || blockStmt.ContainingElement is FunctionDecl)
                    {
                        _compacting = true;
                        _beforeLbrace = true;
                        _afterRBrace = false;
                        // Clears tokens left over from an earlier compaction.
                        _previousTokens.Clear();
                    }
                }
            }
            if (_compacting)
            {
                // left brace '{' must be in the method/func/class/iface body
                if (token == Tokens.T_LBRACE)
                    _beforeLbrace = false;
                // discard compaction - if func body brace is not empty - text or comment
                else if (token.IsComment() && !_beforeLbrace)
                {
                    // dump all tokens into the base .ConsumeToken
                    _previousTokens.ForEach(x => base.ConsumeToken(x.token, x.text, x.Item3));
                    // Once flushed, the held tokens must not be replayed again by a later '}'.
                    _previousTokens.Clear();
                    _compacting = false;
                }
                // normal close brace '}' and compaction is in the progress - dump only open '{' and close '}'
                // '{' comes before any tokens detected after '{' - all tokens are discarded until finding right '}'
                else if (token == Tokens.T_RBRACE && _compacting)
                {
                    // Only '{' is replayed from the buffer and the '}' follows right after, so
                    // whitespace between them is dropped and the body becomes '{}'. After a comment
                    // (passed on or held) the held tokens before '{' are replayed too, so the comment
                    // stays and a line comment keeps its line end instead of swallowing the braces.
                    var lbraceIndex = _previousTokens.FindIndex(x => x.token == Tokens.T_LBRACE);
                    var commentIndex = _previousTokens.FindIndex(x => x.token.IsComment());
                    var afterComment = _lookbackToken1.IsComment() || (commentIndex >= 0 && commentIndex < lbraceIndex);

                    for (int i = afterComment ? 0 : Math.Max(lbraceIndex, 0); i <= lbraceIndex; i++)
                        base.ConsumeToken(_previousTokens[i].token, _previousTokens[i].text, _previousTokens[i].Item3);

                    _compacting = false;
                    _afterRBrace = true;
                }
            }
            // Any '}', compacting or not, allows the next empty body to start compaction.
            if (token == Tokens.T_RBRACE)
                _afterRBrace = true;

            //hand over to the rest of WS triming if the state is not compacting
            if (_compacting)
                _previousTokens.Add((token, text, position));
            else
                base.ConsumeToken(token, text, position);
        }
    }
}
