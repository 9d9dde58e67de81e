/*
 * Re-spaces a PHP token stream before it reaches the wrapped composer. Same-line whitespace is
 * held back, and for each following token ConsumeToken uses the previous token, the current scope
 * node and the formatting settings to decide whether a single space goes in between. A large rule
 * set first decides whether the pair needs a separator at all. A second rule set can veto the
 * space in special pairs, and a surviving space is sent as its own whitespace token with no source
 * span. The spaceWithin and spaceBefore helpers turn individual settings into those decisions, and
 * IsEmpty keeps empty calls, declarations and arrays unpadded. State carried between calls
 * (withheld whitespace, the previous token's node, whether a space preceded it) means tokens must
 * arrive in source order.
 */
using System;
using System.Linq;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Formatter.Helpers;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// Adds spaces between tokens according to the formatting settings and existing line breaks.
    /// </summary>
    class PrettyPrintComposer : WrapperComposer
    {
        /// <summary>
        /// Scope node that was current when the previous token was consumed. The opening-side paren
        /// and bracket checks test it because the opening token was consumed while that node was
        /// current.
        /// </summary>
        IAstNode _previousNode;
        /// <summary>
        /// Formatting options; every spacing rule queries it per token instead of caching values.
        /// </summary>
        readonly IFormatSettings _settings;
        /// <summary>
        /// Same-line whitespace withheld from output since the last forwarded token; reset to
        /// default(Tokens) after each forwarded token.
        /// </summary>
        Tokens _skippedToken;
        /// <summary>
        /// Text of the withheld whitespace, reused as it is when a comment follows mid-line.
        /// </summary>
        string _skippedTokenText;
        /// <summary>
        /// True when the previous call inserted a space before the token that is now the lookback
        /// token; lets `= &amp;$x` keep the ampersand attached to its operand.
        /// </summary>
        bool _whitespaceAddedBeforeLookbackToken1 = false;

        /// <summary>
        /// Composer, context and whitespace service go to the wrapper base; only the settings are
        /// kept here.
        /// </summary>
        public PrettyPrintComposer(IFormattingComposer composer, ITreeContext context, IFormatSettings settings, IWhiteSpaceService ws)
            : base(composer, context, ws)
        {
            _settings = settings;
        }

        /// <summary>
        /// Either withholds the token, if it is same-line whitespace, or decides on one inserted
        /// space and then forwards the token to the base composer. It then records the node and
        /// clears the withheld whitespace.
        /// </summary>
        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            // Whitespace without a line break that does not follow an end-of-line token is held
            // back, and the rules below decide whether one space replaces it. For example, `$a
            // =` collapses to `$a =`.
            if (token.IsWhitespace() && !text.Contains('\n') && !_lookbackToken1.IsEndLine(_lookbackText1))
            {
                _skippedToken = token;
                _skippedTokenText = text;
                // _previousNode is not updated here, so the next token is still compared with the
                // node of the token before the whitespace.
                return;
            }

            // The first node of the context scope serves as the current node; it is null when the
            // scope is empty.
            var currentNode = Context.Scope.FirstOrDefault();

            // True means the pair needs no separator: no space is inserted and any withheld
            // same-line whitespace is dropped. Each clause names a pair that forces the space
            // branch instead, such as any `=` or `=>`, a keyword followed on the same line by a
            // non-delimiter, a comma not followed by a line end, `) {`, and binary operators
            // (concatenation only when enabled). The setting-driven cases from spaceWithin and
            // spaceBeforeParen also force it. Example: in `$a=1` the `=` fails the T_EQ clause.
            bool keepSpacing =
                (_lookbackToken1 != Tokens.T_COLON || token.IsEndLine(text)) &&
                (_lookbackToken1 != Tokens.T_QUESTION || _previousNode is NullableTypeRef || token.IsEndLine(text)) &&
                (_lookbackToken1.IsEndLine(_lookbackText1) || !IsIn<ConditionalEx>(currentNode, position) || token != Tokens.T_QUESTION) &&
                (_lookbackToken1.IsEndLine(_lookbackText1) || !IsIn<ConditionalEx>(currentNode, position) || token != Tokens.T_COLON) &&
                (token != Tokens.T_FN || !Context.IsIn<LambdaFunctionExpr>() || _lookbackToken1.IsWhitespace()) &&
                (token != Tokens.T_WHILE || _lookbackToken1.IsWhitespace() || !Context.IsIn<WhileStmt>()) &&
                (token != Tokens.T_ECHO || _lookbackToken1 == Tokens.T_LPAREN) &&
                (token != Tokens.T_PRINT || _lookbackToken1 == Tokens.T_LPAREN) &&
                (token != Tokens.T_CASE || _lookbackToken1 == Tokens.T_LPAREN) &&
                token != Tokens.T_EQ &&
                (_lookbackToken1 != Tokens.T_EQ || token.IsEndLine(text)) &&
                token != Tokens.T_DOUBLE_ARROW &&
                (_lookbackToken1 != Tokens.T_DOUBLE_ARROW || token.IsEndLine(text)) &&
                (token != Tokens.T_CLOSE_TAG || !_skippedToken.IsWhitespace()) &&
                (_lookbackToken1 != Tokens.T_SEMI || token.IsEndLine(text)) &&
                (_lookbackToken1 != Tokens.T_RBRACKET || token.IsEndLine(text) || !(_previousNode is AttributeGroup)) &&
                token != Tokens.T_END_HEREDOC &&
                (_lookbackToken1 != Tokens.T_END_HEREDOC || token.IsEndLine(text)) &&
                (!_lookbackToken1.IsOpenTag() || token.IsEndLine(text)) &&
                (token != Tokens.T_CONTINUE || _lookbackToken1 == Tokens.T_LPAREN) &&
                (token != Tokens.T_BREAK || _lookbackToken1 == Tokens.T_LPAREN) &&
                (!_lookbackToken1.IsType(_previousNode) ||
                    (token != Tokens.T_VARIABLE_NAME && token != Tokens.T_NAME_FULLY_QUALIFIED && token != Tokens.T_NAME_RELATIVE && token != Tokens.T_NAME_QUALIFIED && token != Tokens.T_ELLIPSIS && !token.IsAmpersand())) &&
                (_lookbackToken1 != Tokens.T_COMMA || token.IsEndLine(text)) &&
                (!_lookbackToken1.IsKeyword() || token.IsEndLine(text) || token.IsDelimiter()) &&
                !(_lookbackToken1 == Tokens.T_RPAREN && !token.IsEndLine(text) && token != Tokens.T_COLON && token != Tokens.T_SEMI &&
                    (token.IsKeyword() || _previousNode is Statement st && st.IsControlflowStatement())) &&
                (_lookbackToken1 != Tokens.T_RPAREN || token != Tokens.T_LBRACE) &&
                (_lookbackToken1 != Tokens.T_RPAREN || token != Tokens.T_COLON || !spaceBeforeColon(currentNode, position)) &&
                (_lookbackToken1 != Tokens.T_ELSE || token != Tokens.T_COLON || !spaceBeforeColon(currentNode, position)) &&
                (token != Tokens.T_LBRACE || _lookbackToken1.IsWhitespace() || TreeContextExtensions.IsInEncapsedExpression(Context) ||
                    currentNode is ClassConstUse) &&
                (_lookbackToken1 != Tokens.T_LBRACE || token.IsWhitespace() || _previousNode is ClassConstUse) &&
                (_lookbackToken1.IsWhitespace() || !token.IsComment()) &&
                (!_lookbackToken1.IsComment() || token.IsWhitespace() || token.IsRightParenthesis()) &&
                (!IsIn<BinaryEx>(currentNode, position) || _lookbackToken1.IsWhitespace() || token.IsWhitespace() || !spaceAroundOperator(token)) &&
                (!IsIn<BinaryEx>(_previousNode, position) || _lookbackToken1.IsWhitespace() || token.IsWhitespace() || !spaceAroundOperator(_lookbackToken1)) &&
                (!IsIn<AssignEx>(currentNode, position) || _lookbackToken1.IsWhitespace() || token.IsWhitespace()) &&
                (!IsIn<AssignEx>(_previousNode, position) || _lookbackToken1.IsWhitespace() || token.IsWhitespace()) &&
                (_lookbackToken1.IsEndLine(_lookbackText1) || _lookbackToken1.IsWhitespace() || token != Tokens.T_INLINE_HTML) &&
                (_lookbackToken1 != Tokens.T_RBRACE || (token != Tokens.T_ELSE && token != Tokens.T_ELSEIF && token != Tokens.T_CATCH && token != Tokens.T_FINALLY)) &&
                (!_lookbackToken1.IsCast() || !_settings.GetSettingValue(KnownSettings.SpaceAfterCast)) &&
                (_lookbackToken1 != Tokens.T_EXCLAM || !_settings.GetSettingValue(KnownSettings.SpaceAfterUnaryNot)) &&
                (token != Tokens.T_EXCLAM || !_settings.GetSettingValue(KnownSettings.SpaceBeforeUnaryNot)) &&
                (!Context.IsIn<CatchItem>() || (token != Tokens.T_PIPE && _lookbackToken1 != Tokens.T_PIPE) || token.IsEndLine(text)) &&
                (_lookbackToken1 != Tokens.T_RBRACE || token != Tokens.T_RBRACE) &&
                !spaceWithin(token, text, currentNode, position) &&
                !spaceBeforeParen(token, text, currentNode, position);

            // Same-line whitespace between two words (names, keywords, variables) is never dropped, or they would merge.
            bool separateWords = !_startLine && _skippedToken.IsWhitespace() && IsWordEnd(_lookbackText1) && IsWordStart(text);

            // Entered when a separator is called for, or when dropping whitespace would merge two
            // words. `$a=1` enters at `=` (T_EQ clause) and again at `1` (lookback T_EQ, no line
            // end).
            if (!keepSpacing || separateWords)
            {
                // Vetoes the space in special pairs, but never when separateWords holds. Examples:
                // the `?:` shorthand stays together, nothing goes before `\`, and `{}` stays
                // closed in function and method bodies. A `(` after a keyword stays attached
                // inside arrays and declaration headers, and in calls when the calls option is
                // off. At the start of a line no space is inserted at all.
                bool noSpace = !separateWords && (
                    (_lookbackToken1 == Tokens.T_CLOSE_TAG && token == Tokens.T_INLINE_HTML) ||
                    (token == Tokens.T_LBRACE && _lookbackToken1 == Tokens.T_NS_SEPARATOR) ||
                    // a space before the closing label would go into the heredoc's last line
                    token == Tokens.T_END_HEREDOC ||
                    (_lookbackToken1 == Tokens.T_END_HEREDOC && (token.IsDelimiter() || token == Tokens.T_COMMA || token.IsRightParenthesis())) ||
                    (_lookbackToken1.IsComment() && _lookbackText1.LastCharacter() == ' ' && token == Tokens.T_INLINE_HTML) ||
                    ((token == Tokens.T_RBRACKET || token == Tokens.T_RPAREN) && _lookbackToken1.IsKeyword()) ||
                    (token == Tokens.T_LPAREN && _lookbackToken1.IsKeyword() && !TreeContextExtensions.IsInLambdaFunctionHeader(Context) &&
                        ((IsInCallLike(currentNode, position) && !_settings.GetSettingValue(KnownSettings.SpaceBeforeParenthesesInCalls)) ||
                            IsIn<ArrayEx>(currentNode, position) ||
                            Context.IsInMethodDeclHeader(out _) ||
                            Context.IsInFunctionDeclHeader(out _))) ||
                    token == default(Tokens) ||
                    (_lookbackToken1 == Tokens.T_QUESTION && token == Tokens.T_COLON) ||
                    (_lookbackToken1 == Tokens.T_STRING && token == Tokens.T_LBRACE && !(currentNode is TypeDecl || currentNode is BlockStmt || currentNode is NewEx || currentNode is TraitAdaptationBlock)) ||
                    (_lookbackToken1 == Tokens.T_LBRACE && (Context.IsIn<UseStatement>() || Context.IsIn<EncapsedExpression.BracesExpression>())) ||
                    (_lookbackToken1 == Tokens.T_ARROW && token == Tokens.T_LPAREN && !_settings.GetSettingValue(KnownSettings.SpaceBeforeParenthesesInArrowFunctions)) ||
                    (token == Tokens.T_LPAREN && IsIn<Statement>(currentNode, position) && !_settings.GetSettingValue(KnownSettings.SpaceBeforeParenthesesInControlStatements)) ||
                    (_lookbackToken1 == Tokens.T_ELLIPSIS && (token.IsRightParenthesis() || token == Tokens.T_COMMA)) ||
                    (_lookbackToken1 == Tokens.T_COMMA && token == Tokens.T_RBRACKET) ||
                    ((token == Tokens.T_EQ || _lookbackToken1 == Tokens.T_EQ) && Context.IsIn<DeclareStmt>()) ||
                    token == Tokens.T_NS_SEPARATOR ||
                    ((_lookbackToken1 == Tokens.T_NAMESPACE || _lookbackToken1 == Tokens.T_USE) && (token == Tokens.T_STRING || token == Tokens.T_LPAREN) && _previousNode == currentNode) ||
                    (_lookbackToken1 == Tokens.T_FUNCTION && token == Tokens.T_PIPE) ||
                    (_lookbackToken1 == Tokens.T_EQ && !_skippedToken.IsWhitespace() && token.IsAmpersand()) ||
                    (_whitespaceAddedBeforeLookbackToken1 && _lookbackToken1.IsAmpersand() && Context.IsIn<RefAssignEx>()) ||
                    (_lookbackToken1 == Tokens.T_LBRACE && token == Tokens.T_RBRACE && (Context.IsIn<MethodDecl>() || Context.IsIn<FunctionDecl>())) ||
                    _startLine);

                if (!noSpace)
                {
                    // Tells the next call that its lookback token was preceded by an inserted
                    // space.
                    _whitespaceAddedBeforeLookbackToken1 = true;

                    // A single space replaces whatever width was withheld.
                    string newText = " ";
                    // Before a comment that does not start the line, the withheld whitespace is
                    // copied as it was, keeping the original gap before a trailing comment.
                    if (!_startLine && token.IsComment())
                    {
                        newText = _skippedTokenText;
                    }
                    // The inserted whitespace has no place in the source, hence Span.Invalid.
                    base.ConsumeToken(Tokens.T_WHITESPACE, newText, Span.Invalid);
                }
                else
                    _whitespaceAddedBeforeLookbackToken1 = false;
            }

            // The token itself is forwarded on every path that reaches here, after any inserted
            // space.
            base.ConsumeToken(token, text, position);
            // Kept for the next call's opening-side and previous-node checks.
            _previousNode = currentNode;

            // The withheld whitespace is now either replaced by the inserted space or dropped.
            _skippedToken = default(Tokens);
            _skippedTokenText = string.Empty;
        }

        /// <summary>
        /// True when the last character is a word character, e.g. true for `abc`, false for `)`.
        /// </summary>
        static bool IsWordEnd(string text) => !string.IsNullOrEmpty(text) && IsWordChar(text[text.Length - 1]);

        /// <summary>
        /// Like IsWordEnd but for the first character, also accepting `$` so variables count as
        /// words: `$x` and `foo` qualify, `(` does not.
        /// </summary>
        static bool IsWordStart(string text) => !string.IsNullOrEmpty(text) && (IsWordChar(text[0]) || text[0] == '$');

        /// <summary>
        /// Letters, digits, underscore, backslash and every non-ASCII char count, so `Foo\Bar` and
        /// names with non-ASCII letters are treated as single words.
        /// </summary>
        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '\\' || c > 127;

        /// <summary>
        /// True only for `(` whose node is call-like with the calls option on, or a function or
        /// method declaration header with the declarations option on. ConsumeToken negates it, so
        /// true forces the space branch.
        /// </summary>
        bool spaceBeforeParen(Tokens token, string text, IAstNode head, Span position)
        {
            if (token != Tokens.T_LPAREN)
            {
                return false;
            }
            else if (IsInCallLike(head, position) && _settings.GetSettingValue(KnownSettings.SpaceBeforeParenthesesInCalls))
            {
                return true;
            }
            else if ((IsInDecl<FunctionDecl>(head, position) || IsInDecl<MethodDecl>(head, position)) && _settings.GetSettingValue(KnownSettings.SpaceBeforeParenthesesInDeclarations))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Used for `):` and `else:`. True when the control-statement option is on inside a
        /// Statement, e.g. `if ($x) :`, or when the return-type option is on in a declaration
        /// header, e.g. `function f() : int`.
        /// </summary>
        bool spaceBeforeColon(IAstNode head, Span position)
        {
            return (_settings.GetSettingValue(KnownSettings.SpaceBeforeColonInControlStatements) && IsIn<Statement>(head, position)) ||
                (_settings.GetSettingValue(KnownSettings.SpaceBeforeColonInReturnType) && head is DummyDeclHeader);
        }

        bool spaceAroundOperator(Tokens token)
        {
            // Every binary operator gets surrounding space except `.`, which gets it only with
            // SpaceAroundConcatenation; `$a.$b` stays tight when that option is off.
            return token != Tokens.T_DOT || _settings.GetSettingValue(KnownSettings.SpaceAroundConcatenation);
        }

        /// <summary>
        /// True when any setting asks for padding just inside the parentheses or brackets at hand;
        /// the checks are ORed, so evaluation stops at the first match. Declaration kinds go
        /// through the header check, while calls, `new` and `unset` share the call option. The
        /// Expression check covers parentheses whose node is an Expression.
        /// </summary>
        bool spaceWithin(Tokens token, string text, IAstNode head, Span position)
        {
            return
                spaceWithinDeclCheck<FunctionDecl>(_settings.GetSettingValue(KnownSettings.SpaceWithinDeclParens), token, text, head, position) ||
                spaceWithinDeclCheck<MethodDecl>(_settings.GetSettingValue(KnownSettings.SpaceWithinDeclParens), token, text, head, position) ||
                spaceWithinDeclCheck<ArrowFunctionExpr>(_settings.GetSettingValue(KnownSettings.SpaceWithinDeclParens), token, text, head, position) ||
                spaceWithinDeclCheck<LambdaFunctionExpr>(_settings.GetSettingValue(KnownSettings.SpaceWithinDeclParens), token, text, head, position) ||
                spaceWithinCheck<NewEx>(_settings.GetSettingValue(KnownSettings.SpaceWithinCallParens), token, text, head, position) ||
                spaceWithinCheck<FunctionCall>(_settings.GetSettingValue(KnownSettings.SpaceWithinCallParens), token, text, head, position) ||
                spaceWithinCheck<UnsetStmt>(_settings.GetSettingValue(KnownSettings.SpaceWithinCallParens), token, text, head, position) ||
                spaceWithinCheck<IfStmt>(_settings.GetSettingValue(KnownSettings.SpaceWithinIfParens), token, text, head, position) ||
                spaceWithinCheck<WhileStmt>(_settings.GetSettingValue(KnownSettings.SpaceWithinWhileParens), token, text, head, position) ||
                spaceWithinCheck<ForStmt>(_settings.GetSettingValue(KnownSettings.SpaceWithinForParens), token, text, head, position) ||
                spaceWithinCheck<ForeachStmt>(_settings.GetSettingValue(KnownSettings.SpaceWithinForeachParens), token, text, head, position) ||
                spaceWithinCheck<SwitchStmt>(_settings.GetSettingValue(KnownSettings.SpaceWithinSwitchParens), token, text, head, position) ||
                spaceWithinCheck<CatchItem>(_settings.GetSettingValue(KnownSettings.SpaceWithinCatchParens), token, text, head, position) ||
                spaceWithinCheck<ArrayEx>(_settings.GetSettingValue(KnownSettings.SpaceWithinArrayInitilizersParens), token, text, head, position) ||
                spaceWithinCheck<Expression>(_settings.GetSettingValue(KnownSettings.SpaceWithinExpressionParens), token, text, head, position) ||
                spaceWithinBracketsCheck<ArrayEx>(_settings.GetSettingValue(KnownSettings.SpaceWithinArrayInitilizersParens), token, text, head, position) ||
                spaceWithinBracketsAroundLiteralsCheck(token, text, head, position) ||
                spaceWithinBracketsAroundExpressionCheck(token, text, head, position);
        }

        /// <summary>
        /// A literal used directly as an index, like the `0` in `$a[0]`. Such brackets follow
        /// SpaceWithinBrackets rather than the expression option.
        /// </summary>
        private static bool IsLiteralItemUse(IAstNode node) => node is Literal l && l.ContainingElement is ItemUse;

        /// <summary>
        /// Decides whether a construct has nothing between its delimiters, so `foo()`, `[]` or a
        /// bare `exit` gets no inner padding. Node kinds not listed count as non-empty.
        /// </summary>
        private static bool IsEmpty(IAstNode node)
        {
            if (node is FunctionCall f)
                return f.CallSignature.IsEmpty;

            if (node is NewEx n)
                return n.CallSignature.IsEmpty;

            // A declaration header is empty when its declaration is.
            if (node is DummyDeclHeader h)
                return IsEmpty(h.Decl);

            // Empty when every parameter is null or unnamed; with no parameters at all, All
            // returns true.
            if (node is FunctionDecl fd)
                return fd.Signature.FormalParams.All(arg => arg == null || string.IsNullOrEmpty(arg.Name.Name.Value));

            if (node is MethodDecl md)
                return md.Signature.FormalParams.All(arg => arg == null || string.IsNullOrEmpty(arg.Name.Name.Value));

            if (node is LambdaFunctionExpr lf)
                return lf.Signature.FormalParams.IsEmpty();

            if (node is ArrayEx ar)
                return ar.Items.Length == 0;

            // `exit` with no argument expression.
            if (node is ExitEx e)
                return e.ResulExpr is null;

            // `$a[]` with no index.
            if (node is ItemUse iu)
                return iu.Index is null;

            return false;
        }

        /// <summary>
        /// Pads brackets around non-literal indexes when SpaceWithinBracketsAroundExpression is on.
        /// A space goes after `[` unless a line break follows, and before `]` unless the line just
        /// broke. Unlike the other bracket check, the opening side tests the current node and the
        /// closing side the previous one. Example: `$a[$i]` gets a space after `[` and before `]`.
        /// </summary>
        bool spaceWithinBracketsAroundExpressionCheck(Tokens token, string text, IAstNode head, Span position)
        {
            if (!_settings.GetSettingValue(KnownSettings.SpaceWithinBracketsAroundExpression))
            {
                return false;
            }
            if (_lookbackToken1 == Tokens.T_LBRACKET && !token.IsEndLine(text) && !IsLiteralItemUse(head) && !IsEmpty(head))
            {
                return true;
            }
            else if (token == Tokens.T_RBRACKET && !IsLiteralItemUse(_previousNode) && !_lookbackToken1.IsEndLine(_lookbackText1) && !IsEmpty(_previousNode))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Companion for literal indexes under SpaceWithinBrackets: `$a[0]` gets padded on both
        /// sides. There is no emptiness test, because a literal index is present.
        /// </summary>
        bool spaceWithinBracketsAroundLiteralsCheck(Tokens token, string text, IAstNode head, Span position)
        {
            if (!_settings.GetSettingValue(KnownSettings.SpaceWithinBrackets))
            {
                return false;
            }

            if (_lookbackToken1 == Tokens.T_LBRACKET && IsLiteralItemUse(head))
            {
                return true;
            }
            else if (token == Tokens.T_RBRACKET && IsLiteralItemUse(_previousNode) && !_lookbackToken1.IsEndLine(_lookbackText1))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Padding inside `[` and `]` of construct T, here array initializers. The opening side
        /// tests the previous node because `[` was consumed while it was current. The closing side
        /// tests the current node and skips when `]` directly follows an end-of-line token.
        /// </summary>
        bool spaceWithinBracketsCheck<T>(bool settings, Tokens token, string text, IAstNode head, Span position) where T : LangElement
        {
            if (!settings)
            {
                return false;
            }
            if (_lookbackToken1 == Tokens.T_LBRACKET && IsIn<T>(_previousNode, position) && !IsEmpty(_previousNode))
            {
                return true;
            }
            else if (token == Tokens.T_RBRACKET && IsIn<T>(head, position) && !_lookbackToken1.IsEndLine(_lookbackText1) && !IsEmpty(head))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Same pattern for parentheses: `foo($x)` gets `foo( $x )` when the option for T is on.
        /// `foo()` stays as it is, because IsEmpty vetoes both sides.
        /// </summary>
        bool spaceWithinCheck<T>(bool settings, Tokens token, string text, IAstNode head, Span position) where T : LangElement
        {
            if (!settings)
            {
                return false;
            }
            if (_lookbackToken1 == Tokens.T_LPAREN && IsIn<T>(_previousNode, position) && !IsEmpty(_previousNode))
            {
                return true;
            }
            else if (token == Tokens.T_RPAREN && IsIn<T>(head, position) && !_lookbackToken1.IsEndLine(_lookbackText1) && !IsEmpty(head))
            {
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Declarations appear in the scope as DummyDeclHeader nodes; this unwraps the header and
        /// tests its declaration for T.
        /// </summary>
        bool IsInDecl<T>(IAstNode node, Span position) where T : LangElement
        {
            return node is DummyDeclHeader dummy && IsIn<T>(dummy.Decl, position);
        }

        /// <summary>
        /// Parenthesis padding for declaration headers, e.g. `function f( $a )` with
        /// SpaceWithinDeclParens. Empty parameter lists stay `()`.
        /// </summary>
        bool spaceWithinDeclCheck<T>(bool settings, Tokens token, string text, IAstNode head, Span position) where T : LangElement
        {
            if (!settings)
            {
                return false;
            }
            if (_lookbackToken1 == Tokens.T_LPAREN && IsInDecl<T>(_previousNode, position) && !IsEmpty(_previousNode))
            {
                return true;
            }
            else if (token == Tokens.T_RPAREN && IsInDecl<T>(head, position) && !_lookbackToken1.IsEndLine(_lookbackText1) && !IsEmpty(head))
            {
                return true;
            }
            else
                return false;
        }
    }
}
