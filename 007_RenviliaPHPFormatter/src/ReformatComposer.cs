/*
 * Reformats a PHP token stream by choosing the whitespace that goes before each significant token,
 * while leaving the tokens themselves unchanged. ConsumeToken collects incoming whitespace in
 * _whitespace and, for opening braces, else/elseif, catch, finally, closing braces and semicolons,
 * replaces or extends it according to format settings and the current syntax scope from Context.
 * PrintWhitespace then writes the buffer out before the token is passed to the base
 * WrapperComposer. Comment directives switch _format off and on; while it is off, the Composer
 * property sends output to the separate printer and buffered whitespace is written unchanged.
 */
using System;
using System.Linq;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.PHP.Text;
using Renvilia.PHP.Formatter.Helpers;
using Renvilia.PHP.Formatter.Settings;
using Renvilia.PHP.Formatter.Visitor;
using Renvilia.Utils.EditorConfig;

namespace Renvilia.PHP.Formatter
{
    /// <summary>
    /// The implementation of <see cref="IFormattingComposer"/> which reformat the token stream modifying only non significative code
    /// such as whitespaces, new lines, indent aligment, etc...
    /// </summary>
    internal class ReformatComposer : WrapperComposer
    {
        /// <summary>
        /// Receives all output while a format-off directive is active; see the Composer property.
        /// </summary>
        private IFormattingComposer _printer;
        private IFormatSettings Settings { get; }
        /// <summary>
        /// Whitespace seen since the last significant token, held back so ConsumeToken can replace
        /// it before it is written; PrintWhitespace empties it.
        /// </summary>
        private string _whitespace = string.Empty;
        /// <summary>
        /// Starts true, so formatting applies until an off directive; only OnBeforeConsumeToken
        /// changes it.
        /// </summary>
        private bool _format = true;

        public ReformatComposer(IFormattingComposer composer, ITreeContext context, IFormatSettings settings,
            IFormattingComposer printer, IWhiteSpaceService ws)
            : base(composer, context, ws)
        {
            // Settings and printer must be non-null; composer, context and ws are passed to the
            // base class.
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _printer = printer ?? throw new ArgumentNullException(nameof(printer));
        }

        private static bool IsFormatOnComment(ReadOnlySpan<char> comment) =>
            comment.IsCommentDirective("@php-format on") ||
            comment.IsCommentDirective("@formatter:on");

        private static bool IsFormatOffComment(ReadOnlySpan<char> comment) =>
            comment.IsCommentDirective("@php-format off") ||
            comment.IsCommentDirective("@formatter:off");

        /// <summary>
        /// Recognises an opening curly brace whose first scope entry is a BlockStmt and whose next
        /// entry passes check; if either MoveNext fails, the result is false.
        /// </summary>
        private bool IsLeftBrace(Tokens token, Func<IAstNode, bool> check)
        {
            if (token == Tokens.T_OPEN_CURLY)
            {
                var scope = Context.Scope.GetEnumerator();
                // The top scope is always ScopedBlockStmt or DummyInsideBlockStmt or the statement has parameters declaration.
                if (scope.MoveNext() && scope.Current is BlockStmt)
                {
                    if (scope.MoveNext() && check(scope.Current) )
                    {
                        return true;
                    }
                }                           
            }
            return false;
        }

        private bool IsFunctionLeftBrace(Tokens token)
        {
            // Function and method braces are recognised by the declaration directly above the
            // BlockStmt scope.
            return IsLeftBrace(token, node => node is FunctionDecl || node is MethodDecl);
        }

        private bool IsLambdaLeftBrace(Tokens token)
        {
            return IsLeftBrace(token, node => node is LambdaFunctionExpr);
        }

        private bool IsNamespaceLeftBrace(Tokens token)
        {
            return IsLeftBrace(token, node => node is NamespaceDecl);
        }

        /// <summary>
        /// Unlike the BlockStmt-based helper, a type body brace matches as soon as the first scope
        /// entry is the TypeDecl itself.
        /// </summary>
        private bool IsTypeLeftBrace(Tokens token)
        {
            if (token == Tokens.T_OPEN_CURLY)
            {
                var scope = Context.Scope.GetEnumerator();

                if (scope.MoveNext() && scope.Current is TypeDecl)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Matches the body of an anonymous class: the first scope entry is a NewEx whose class
        /// reference is an AnonymousTypeRef.
        /// </summary>
        private bool IsAnonymousClassLeftBrace(Tokens token)
        {
            if (token == Tokens.T_OPEN_CURLY)
            {
                var scope = Context.Scope.GetEnumerator();
                if (scope.MoveNext())
                {
                    // We can enter to the class definition in this conditions.
                    if (scope.Current is NewEx newEx && newEx.ClassNameRef is AnonymousTypeRef)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Placed this method as own to make all the decissions about a brace depending on previous statement to allstatements.
        /// </summary>
        /// <param name="str">The new line string that will be set to this brace.</param>
        private string IgnoreIfColonBlock(string str)
        {
            // Inside colon-syntax blocks, buffered whitespace that already holds a line break is
            // kept in place of str. For example, a buffer of "\n    " before else stays "\n    "
            // whatever ElseOnNewLine says.
            if (Context.IsInColonBlock() && _whitespace != null && _whitespace.IndexOf('\n') >= 0)
            {
                return _whitespace;
            }
            return str;
        }

        /// <summary>
        /// Generic block brace: any open curly brace outside interpolated string expressions and
        /// use statements. ConsumeToken tests it only after the more specific brace checks, so it
        /// handles only braces those checks did not match.
        /// </summary>
        private bool IsLeftBrace(Tokens token)
        {
            return token == Tokens.T_OPEN_CURLY && !Context.IsInEncapsedExpression() &&
                (!Context.IsIn<UseStatement>());
        }

        /// <summary>
        /// Because base.ConsumeToken writes through this property, clearing _format sends
        /// everything to the printer.
        /// </summary>
        protected override IFormattingComposer Composer =>
            _format ? base.Composer : _printer;

        private void OnBeforeConsumeToken(Tokens token, string text)
        {
            if (token == Tokens.T_COMMENT)
            {
                // An on directive always wins, an off directive clears the flag, and any other
                // comment leaves it as it was. The check runs before the comment itself is
                // written, so an off comment is printed through the printer and an on comment
                // through the formatter.
                _format = IsFormatOnComment(text.AsSpan()) || 
                    !IsFormatOffComment(text.AsSpan()) && _format;
            }
        }

        public override void ConsumeToken(Tokens token, string text, Span position)
        {
            OnBeforeConsumeToken(token, text);

            if (!_format)
            {
                // Need to print the whitespace to make the Html valid.
                PrintWhitespace();

                // If the format is not active just print the code as is.
                base.ConsumeToken(token, text, position);
                return;
            }

            // At EOF after PHP code, a newline is added when EndWithNewLine is set and the buffer
            // holds none; it is sent before the buffer is flushed. After inline HTML, nothing is
            // added.
            if (token == Tokens.EOF)
            {
                if (_lookbackToken1 != Tokens.T_INLINE_HTML)
                {
                    if (Settings.GetSettingValue<bool>(KnownSettings.EndWithNewLine) && _whitespace.IndexOf("\n", StringComparison.Ordinal) < 0)
                        base.ConsumeToken(Tokens.T_WHITESPACE, NewLine, Span.Invalid);

                    PrintWhitespace();
                }

                base.ConsumeToken(Tokens.EOF, text, position);
                return;
            }

            // Whitespace is only collected here; what becomes of it is decided when the next
            // significant token arrives.
            if (token.IsWhitespace())
            {
                _whitespace += text;
                return;
            }

            // True when the previous token already ended a line; the newline rules below then fall
            // back to a single space so the line break is not doubled.
            var newLineRollback = _lookbackToken1.IsEndLine(_lookbackText1);
            // Innermost scope entry, or null when there is none.
            var currentContext = Context.Scope.FirstOrDefault();

            // With KeepFunctionsOnOneLine set, wrapping is allowed only when the current scope is
            // a function or method declared over several lines. A LangElement that is not a
            // function still allows it, and a non-LangElement or null scope forbids it.
            bool allowFuncWrapping()
            {
                if (Settings.GetSettingValue<bool>(KnownSettings.KeepFunctionsOnOneLine))
                {
                    if (!(currentContext is LangElement langElement) ||
                        langElement.IsFunctionOrMethod(out ILangElement _))
                    {
                        // the function was declared in multilines --> wrap braces
                        return currentContext is LangElement element &&
                            element.IsFunctionOrMethod(out ILangElement functionOrMethod) &&
                            functionOrMethod.IsMultiline(Context);
                    }
                }
                return true;
            }

            // Same rule as allowFuncWrapping, applied to type declarations under
            // KeepClassesOnOneLine.
            bool allowClassWrapping()
            {
                if (Settings.GetSettingValue<bool>(KnownSettings.KeepClassesOnOneLine))
                {
                    if (!(currentContext is LangElement langElement) ||
                        langElement.IsTypeDecl(out ILangElement _))
                    {
                        // the class was declared in multilines --> wrap braces
                        return currentContext is LangElement element &&
                            element.IsTypeDecl(out ILangElement typeDecl) &&
                            typeDecl.IsMultiline(Context);
                    }
                }
                return true;
            }

            // For example $obj->{'name'}: the buffered whitespace is left as it is.
            if (_lookbackToken1 == Tokens.T_OBJECT_OPERATOR && token == Tokens.T_OPEN_CURLY)
            {
                // Exception with brace after object operator. We should not wrap this brace.
            }
            else if (IsFunctionLeftBrace(token))
            {
                // Each branch below replaces the buffer outright. Example: with
                // OpenBraceOnNewLineForFunctions set, a previous ")" that did not end a line, and
                // wrapping allowed, "function f() {" gets NewLine in place of " ", moving the
                // brace to its own line.
                _whitespace =
                    (Settings.GetSettingValue<bool>(KnownSettings.OpenBraceOnNewLineForFunctions) &&
                     !newLineRollback && allowFuncWrapping())
                        ? NewLine
                        : " ";
            }
            else if (IsLambdaLeftBrace(token))
            {
                _whitespace =
                    (Settings.GetSettingValue<bool>(KnownSettings.OpenBraceOnNewLineForLambdas) &&
                     !newLineRollback)
                        ? NewLine
                        : " ";
            }
            else if (IsTypeLeftBrace(token))
            {
                _whitespace =
                    (Settings.GetSettingValue<bool>(KnownSettings.OpenBraceOnNewLineForTypes) &&
                     !newLineRollback && allowClassWrapping())
                        ? NewLine
                        : " ";
            }
            else if (IsAnonymousClassLeftBrace(token))
            {
                _whitespace =
                    (Settings.GetSettingValue<bool>(KnownSettings.OpenBraceOnNewLineForAnonymousClasses) &&
                     !newLineRollback)
                        ? NewLine
                        : " ";
            }
            else if (IsNamespaceLeftBrace(token))
            {
                _whitespace =
                    (Settings.GetSettingValue<bool>(KnownSettings.OpenBraceOnNewLineForNamespaces) &&
                     !newLineRollback)
                        ? NewLine
                        : " ";
            }
            else if (IsLeftBrace(token))
            {
                // A block brace that stays on the same line gets a single space before it, like
                // the braces above.
                _whitespace =
                    (Settings.GetSettingValue<bool>(KnownSettings.OpenBraceOnNewLineForBlocks) &&
                     !newLineRollback)
                        ? NewLine
                        : " ";
            }
            else if (!_lookbackToken1.IsOpenTag() && (token == Tokens.T_ELSE || token == Tokens.T_ELSEIF))
            {
                // Skipped right after an open tag, so "<?php else" keeps its layout.
                _whitespace =
                    IgnoreIfColonBlock(
                        (Settings.GetSettingValue<bool>(KnownSettings.ElseOnNewLine) &&
                         !newLineRollback)
                            ? NewLine
                            : " ");
            }
            else if (token == Tokens.T_CATCH)
            {
                _whitespace =
                    (Settings.GetSettingValue<bool>(KnownSettings.CatchOnNewLine) &&
                     !newLineRollback)
                        ? NewLine
                        : " ";
            }
            else if (token == Tokens.T_FINALLY)
            {
                _whitespace =
                    (Settings.GetSettingValue<bool>(KnownSettings.FinallyOnNewLine) &&
                     !newLineRollback)
                        ? NewLine
                        : " ";
            }
            // A token right after an open tag (e.g. '<?php } ?>' in a template) stays on the tag's line.
            else if (!_startLine && !_lookbackToken1.IsOpenTag() && !_whitespace.Contains('\n') && !_whitespace.Contains('\r'))
            {
                // Operator precedence groups this as: an open brace outside the listed statements,
                // or a close brace outside interpolated and single-line expressions with both
                // wrapping checks passing and no preceding comment, or a semicolon outside
                // DummyInsideBlockStmt. For example, a buffer of "  " before "}" becomes just
                // NewLine after trailing spaces and tabs are trimmed.
                if (token == Tokens.T_OPEN_CURLY && IsValidStatement() || // Open brace for blocks independents of other scope (if, case, try-catch, foreach, for, while).
                    (token == Tokens.T_CLOSE_CURLY &&
                    !Context.IsInEncapsedExpression() &&
                    !Context.IsInSingleLineExpression() &&
                    allowFuncWrapping() && allowClassWrapping() &&
                    _lookbackToken1 != Tokens.T_COMMENT || // A comment will wrap the close brace in a new line
                    (token == Tokens.T_SEMI && !Context.IsIn<DummyInsideBlockStmt>()))) // Ending the list to statements only for new lines.

                {
                    // The new line appends after the last whitespaces chars (it could be spaces or tabs).
                    _whitespace = _whitespace.TrimEnd(' ', '\t') + NewLine;
                }
            }

            // A line comment runs to its line end, so what follows it stays on the next line.
            if (_lookbackToken1 == Tokens.T_COMMENT && !newLineRollback && !_lookbackText1.StartsWith("/*") && !_whitespace.Contains('\n'))
                _whitespace = NewLine;

            // The whitespace is flushed first so that it comes before the token it belongs to.
            PrintWhitespace();
            base.ConsumeToken(token, text, position);
        }

        /// <summary>
        /// True only when not inside an interpolated expression or any of the listed statement and
        /// declaration scopes; the fallback rule uses it so that only free-standing blocks get a
        /// line break before their opening brace.
        /// </summary>
        private bool IsValidStatement()
        {
            return !Context.IsInEncapsedExpression() &&
                   !Context.IsIn<IfStmt>() &&
                   !Context.IsIn<SwitchStmt>() &&
                   !Context.IsIn<WhileStmt>() && 
                   !Context.IsIn<ForStmt>() && 
                   !Context.IsIn<FunctionDecl>() && 
                   !Context.IsIn<MethodDecl>() && 
                   !Context.IsIn<ForeachStmt>() && 
                   !Context.IsIn<TryStmt>() &&
                   !Context.IsIn<UseStatement>();
        }

        /// <summary>
        /// Writes the buffer as one whitespace token with Span.Invalid, since its text may be
        /// generated, then clears it so nothing is written twice.
        /// </summary>
        private void PrintWhitespace()
        {
            if (!string.IsNullOrEmpty(_whitespace))
            {
                base.ConsumeToken(Tokens.T_WHITESPACE, _whitespace, Span.Invalid);
                _whitespace = string.Empty;
            }
        }
    }
}
