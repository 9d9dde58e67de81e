/*
 * Rewrites the whitespace between PHP tokens so that blank lines around classes, functions,
 * methods, properties, class constants, enum cases, namespaces, use statements, return statements
 * and the open tag follow the format settings, and caps other runs of blank lines. ConsumeToken
 * does not forward whitespace tokens. It stores their text and, based on the previous token and
 * statement, may record a pending blank-line count. When the next non-whitespace token arrives, it
 * may add counts from the current context. PrintWhitespaces then emits either the pending count or
 * the stored text, resets all pending state and passes the token on. The statement and head node
 * are saved after each forwarded token for the next decision.
 */
using System;
using System.Linq;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;

namespace Renvilia.PHP.Formatter
{
    internal class BlankLinesLimitter : WrapperComposer
    {
        readonly IFormatSettings _settings;

        /// <summary>
        /// Pending blank-line counts, where -1 means nothing is pending. PrintWhitespaces uses only
        /// the first one set, in the order 0, 1, 2. So the class-body and before-class counts in
        /// _blankLines0 win over the rules in _blankLines1, which win over the MaxBlankLines cap
        /// kept in _blankLines2.
        /// </summary>
        int _blankLines0 = -1;
        int _blankLines1 = -1;
        int _blankLines2 = -1;
        /// <summary>
        /// Text of the last whitespace token, held back until the next token decides what is
        /// printed instead; it is nulled after every print.
        /// </summary>
        string _whitespaces;
        /// <summary>
        /// Set when a property is followed by whitespace without a line break, so that a trailing
        /// comment on the same line is passed through with its original spacing.
        /// </summary>
        bool _processCommentSeparatly;
        /// <summary>
        /// Spans of the declaration or statement a rule last fired for. Since a header spans many
        /// tokens, these make each before-rule fire only once, on its first token. The property,
        /// class constant and enum case rules share _currentPropertySpan.
        /// </summary>
        Span _currentMethodSpan;
        Span _currentFunctionSpan;
        Span _currentClassSpan;
        Span _currentReturnSpan;
        Span _currentPropertySpan;
        /// <summary>
        /// Head node and statement seen with the previous non-whitespace token, compared against
        /// the current ones to detect where a member or group of use statements ends.
        /// </summary>
        IAstNode _lookbackHead;
        Statement _lookbackStatement;
        ISourceTokenProvider _tokens;
        /// <summary>
        /// Source token of the last open tag, kept only until the whitespace after it has been
        /// examined.
        /// </summary>
        ISourceToken _openTagSourceToken;

        public BlankLinesLimitter(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws, ISourceTokenProvider tokens) :
            base(composer, context, ws)
        {
            _settings = settings;
            _tokens = tokens;
        }

        string BlankLinesString(int blankLines)
        {
            // One more line break than blank lines, because the first break only ends the current
            // line: 2 blank lines gives 3 newlines.
            return WS.NewLines(blankLines + 1);
        }

        /// <summary>
        /// Blank lines are refused inside a single-line control statement, function, method or type
        /// when the matching keep-on-one-line setting is on. PrintBlankLines then emits nothing,
        /// which drops the buffered whitespace.
        /// </summary>
        bool CanInsertBlankLines()
        {
            var statement = Context.Get<Statement>();

            if (statement != null && statement.IsControlflowStatement() && !statement.IsMultiline(Context) && _settings.GetSettingValue<bool>(KnownSettings.KeepControlStatementsOnOneLine))
            {
                return false;
            }

            var functionDecl = Context.Get<FunctionDecl>();

            if (functionDecl != null && !functionDecl.IsMultiline(Context) && _settings.GetSettingValue<bool>(KnownSettings.KeepFunctionsOnOneLine))
            {
                return false;
            }

            var methodDecl = Context.Get<MethodDecl>();

            if (methodDecl != null && !methodDecl.IsMultiline(Context) && _settings.GetSettingValue<bool>(KnownSettings.KeepFunctionsOnOneLine))
            {
                return false;
            }

            var typeDecl = Context.Get<TypeDecl>();

            if (typeDecl != null && !typeDecl.IsMultiline(Context) && _settings.GetSettingValue<bool>(KnownSettings.KeepClassesOnOneLine))
            {
                return false;
            }

            return true;
        }

        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            IAstNode head = Context.Scope.FirstOrDefault();
            var statement = Context.Get<Statement>();

            if (token.IsWhitespace())
            {
                _whitespaces = text;

                // Rules keyed on the token before this whitespace fill in the pending count. Rules
                // using Math.Max keep the largest of several matching rules, while the
                // after-class, function and method rules overwrite it. A setting of -1 disables a
                // rule.
                if (_lookbackToken1 == Tokens.T_LBRACE && _lookbackStatement.IsTypeDecl(out _) && _settings.BlankLinesBeforeClassBody() != -1)
                {
                    _blankLines0 = _settings.BlankLinesBeforeClassBody();
                }
                else if (_lookbackToken1 == Tokens.T_LBRACE && _lookbackStatement.IsFunctionOrMethod(out var functionBody) && functionBody is FunctionDecl && _settings.BlankLinesBeforeFunctionBody() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesBeforeFunctionBody());
                }
                else if (_lookbackToken1 == Tokens.T_LBRACE && _lookbackStatement.IsFunctionOrMethod(out var methodBody) && methodBody is MethodDecl && _settings.BlankLinesBeforeMethodBody() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesBeforeMethodBody());
                }
                else if (_lookbackToken1 == Tokens.T_RBRACE && _lookbackStatement.IsTypeDecl(out _) && _settings.BlankLinesAfterClass() != -1)
                {
                    _blankLines1 = _settings.BlankLinesAfterClass();
                }
                else if (_lookbackToken1 == Tokens.T_RBRACE && _lookbackStatement.IsFunctionOrMethod(out var endedFunction) && endedFunction is FunctionDecl && _settings.BlankLinesAfterFunction() != -1)
                {
                    _blankLines1 = _settings.BlankLinesAfterFunction();
                }
                else if (_lookbackToken1 == Tokens.T_RBRACE && _lookbackStatement.IsFunctionOrMethod(out var endedMethod) && endedMethod is MethodDecl && _settings.BlankLinesAfterMethod() != -1)
                {
                    _blankLines1 = _settings.BlankLinesAfterMethod();
                }
                else if ((_lookbackToken1 == Tokens.T_SEMI || _lookbackToken1 == Tokens.T_LBRACE) && head != _lookbackHead && _lookbackHead.IsProperty(out _) && _settings.BlankLinesAroundProperty() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesAroundProperty());

                    // No line break follows the property, so a comment may follow on the same
                    // line.
                    if (!text.ContainsNewLine())
                    {
                        _processCommentSeparatly = true;
                        return;
                    }
                }
                else if ((_lookbackToken1 == Tokens.T_SEMI || _lookbackToken1 == Tokens.T_LBRACE) && head != _lookbackHead && _lookbackHead.IsClassConstant(out _) && _settings.BlankLinesAroundClassConstant() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesAroundClassConstant());
                }
                else if ((_lookbackToken1 == Tokens.T_SEMI || _lookbackToken1 == Tokens.T_LBRACE) && _lookbackStatement.IsNamespaceDecl(out _) && _settings.BlankLinesAfterNamespace() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesAfterNamespace());
                }
                else if (_lookbackStatement is UseStatement && !(statement is UseStatement) && _settings.BlankLinesAfterUseStatements() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesAfterUseStatements());
                }
                else if (_lookbackToken1.IsOpenTag())
                {
                    // Blank lines after the open tag apply unless inline HTML follows on the same
                    // line as the tag. Math.Max leaves the count at -1 when the setting is -1, so
                    // no explicit check is needed.
                    var toks = _tokens.GetTokens(Span.FromBounds(_openTagSourceToken.Span.End, int.MaxValue));
                    var first = toks.FirstOrDefault(x => x.Token == Tokens.T_INLINE_HTML);

                    if (first == null || _openTagSourceToken.Line != first.Line)
                    {
                        _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesAfterOpenTag());
                    }

                    _openTagSourceToken = null;
                }

                return;
            }
            else
            {
                // The trailing comment is sent with its original whitespace and without flushing
                // the pending counts. The counts therefore apply to the token after the comment,
                // and the lookback state is not updated.
                if (_processCommentSeparatly && token.IsComment())
                {
                    if (!string.IsNullOrEmpty(_whitespaces))
                    {
                        base.ConsumeToken(Tokens.T_WHITESPACE, _whitespaces, Span.Invalid);
                        _whitespaces = null;
                    }

                    base.ConsumeToken(token, text, position);

                    _processCommentSeparatly = false;
                    return;
                }
                else if (token.IsOpenTag())
                {
                    // Recorded here because the following whitespace token needs the tag's line
                    // and end position.
                    _openTagSourceToken = _tokens.GetTokens(position).First();
                }
                else if (statement is UseStatement && !(_lookbackStatement is UseStatement) && _settings.BlankLinesBeforeUseStatements() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesBeforeUseStatements());
                }
                else if (statement is UseStatement st1 && _lookbackStatement is UseStatement st2 && st1 != st2 && st1.Kind != st2.Kind && _settings.BlankLinesBetweenUseTypes() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesBetweenUseTypes());
                }
                else if (token == Tokens.T_NAMESPACE && statement.IsNamespaceDecl(out _) && _settings.BlankLinesBeforeNamespace() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesBeforeNamespace());
                }
                else if ((Context.IsInAnonymousClassStatement(out var span) || Context.IsInTypeDeclHeader(out span)) && !_currentClassSpan.OverlapsWith(span) && _settings.BlankLinesBeforeClass() != -1)
                {
                    _blankLines0 = Math.Max(_blankLines0, _settings.BlankLinesBeforeClass());
                    _currentClassSpan = span;
                }
                else if (_lookbackToken1 != Tokens.T_LBRACE && !_lookbackToken1.IsComment() && head is JumpStmt el && el.Type == JumpStmt.Types.Return && (token == Tokens.T_RETURN || token.IsComment()) && _currentReturnSpan != el.Span && _settings.BlankLinesBeforeReturn() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesBeforeReturn());
                    _currentReturnSpan = el.Span;
                }
                else if (token == Tokens.T_RBRACE && statement.IsTypeDecl(out _) && _settings.BlankLinesAfterClassBody() != -1)
                {
                    _blankLines0 = Math.Max(_blankLines0, _settings.BlankLinesAfterClassBody());
                }
                else if (Context.IsInMethodDeclHeader(out span) && !Context.IsInLambdaFunctionHeader() && _currentMethodSpan != span && _settings.BlankLinesBeforeMethod() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesBeforeMethod());
                    _currentMethodSpan = span;
                }
                else if (Context.IsInFunctionDeclHeader(out span) && _currentFunctionSpan != span && _settings.BlankLinesBeforeFunction() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesBeforeFunction());
                    _currentFunctionSpan = span;
                }
                else if (head.IsProperty(out var fd) && _currentPropertySpan != fd.Span && _settings.BlankLinesAroundProperty() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesAroundProperty());
                    _currentPropertySpan = fd.Span;
                }
                else if (head.IsClassConstant(out var cd) && _currentPropertySpan != cd.Span && _settings.BlankLinesAroundClassConstant() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesAroundClassConstant());
                    _currentPropertySpan = cd.Span;
                }
                else if (head.IsEnumCase(out var ec) && _currentPropertySpan != ec.Span && _settings.BlankLinesAroundEnumCase() != -1)
                {
                    _blankLines1 = Math.Max(_blankLines1, _settings.BlankLinesAroundEnumCase());
                    _currentPropertySpan = ec.Span;
                }
                else if (_settings.MaxBlankLines() != -1 && _whitespaces.CountNewLines() > _settings.MaxBlankLines())
                {
                    var value = _lookbackToken1.IsEndLine(_lookbackText1) ? 1 : 0;
                    _blankLines2 = Math.Min(_settings.MaxBlankLines(), Math.Max(0, _whitespaces.CountNewLines() - value));
                }
            }

            // The pending whitespace must be written before the token it precedes. At end of file
            // one less blank line is printed.
            PrintWhitespaces(token == Tokens.EOF);

            base.ConsumeToken(token, text, position);

            _lookbackStatement = statement;
            _lookbackHead = head;
        }

        void PrintBlankLines(int blankLines, bool end)
        {
            // A comment whose text already ends with a line break has supplied the first newline.
            // It is treated like the end case, and zero blank lines then prints nothing.
            if (_lookbackToken1.IsComment() && (_lookbackText1.EndsWith("\r") || _lookbackText1.EndsWith("\n")))
            {
                end = true;

                if (blankLines == 0)
                {
                    return;
                }
            }

            // The open tag ended with CR and the whitespace starts with LF. The LF is kept to
            // finish that line break, and blankLines newlines are added after it: with 1, that
            // gives "\n\n".
            if (_lookbackToken1.IsOpenTag() && formsSingleNewLineSequence(_lookbackText1, _whitespaces))
            {
                var whites = _whitespaces[0].ToString();

                if (blankLines > 0)
                {
                    whites += BlankLinesString(blankLines - 1);
                }

                base.ConsumeToken(Tokens.T_WHITESPACE, whites, Span.Invalid);
                return;
            }

            // In the end case one blank line is dropped, never going below zero: 2 at end of file
            // prints 2 newlines, not 3.
            blankLines = Math.Max(0, blankLines - (end ? 1 : 0));

            if (CanInsertBlankLines())
            {
                base.ConsumeToken(Tokens.T_WHITESPACE, BlankLinesString(blankLines), Span.Invalid);
            }
        }

        /// <summary>
        /// The end flag is true only for the EOF token. Every pending count and the buffered
        /// whitespace are cleared, even when nothing was printed.
        /// </summary>
        void PrintWhitespaces(bool end)
        {
            if (_blankLines0 > -1)
            {
                PrintBlankLines(_blankLines0, end);
            }
            else if (_blankLines1 > -1)
            {
                PrintBlankLines(_blankLines1, end);
            }
            else if (_blankLines2 > -1)
            {
                PrintBlankLines(_blankLines2, end);
            }
            else if (!string.IsNullOrEmpty(_whitespaces))
            {
                base.ConsumeToken(Tokens.T_WHITESPACE, _whitespaces, Span.Invalid);
            }

            _blankLines0 = -1;
            _blankLines1 = -1;
            _blankLines2 = -1;
            _whitespaces = null;
        }

        /// <summary>
        /// True only when a CR ending the first string and an LF starting the second form one CRLF
        /// split across two tokens. A null argument yields false.
        /// </summary>
        bool formsSingleNewLineSequence(string str1, string str2)
        {
            return str1 != null && str2 != null && str1.EndsWith("\r") && str2.StartsWith("\n");
        }
    }
}
