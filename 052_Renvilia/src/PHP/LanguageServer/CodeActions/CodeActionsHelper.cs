/*
 * Builds PHP use import statements and the text edit that inserts one into a file.
 * UseStatementEdit scans the file's tokens up to the given position to find an anchor (the open
 * tag, a namespace declaration, or the last use or declare before any code) and an insertion token
 * at the end of the anchor statement's line. It then asks the refactoring factory for the inserted
 * text. When no anchor is found, it falls back to a new PHP block at the start of the document
 * built with UseStatement.
 */
using Renvilia.PHP.LanguageServer.Text;
using Renvilia.PHP.LanguageServer.Utils;
using Renvilia.PHP.LSP.Text;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Refactoring;
using Renvilia.PHP.Refactoring.CodeActions;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.Text;
using Renvilia.PHP.Syntax.Ast;
using Renvilia.LanguageServer.Protocol;
using Renvilia.LanguageServer.Utils;
using Range = Renvilia.LanguageServer.Protocol.Range;

namespace Renvilia.PHP.LanguageServer.CodeActions
{
    internal static class CodeActionsHelper
    {

        /// <summary>
        /// PHP class and namespace names are case-insensitive, so names are compared ordinally with
        /// case ignored.
        /// </summary>
        public static bool IsTheSameName(Name a, Name b) => Renvilia.PHP.Syntax.StringUtils.EqualsOrdinalIgnoreCase(a.Value, b.Value);
        /// <summary>
        /// An empty alias-kind text gives "use A\B;"; otherwise that text and a space precede the
        /// name.
        /// </summary>
        public static string UseStatement(QualifiedName fullyQualifiedName, AliasKind aliasKind)
        {
            var aliasText = SyntaxFacts.GetAliasKindText(aliasKind);
            if (aliasText.Length != 0)
            {
                aliasText += " ";
            }
            return $"use {aliasText}{fullyQualifiedName};";
        }

        /// <summary>
        /// Leaves index just past the parenthesis that closes the first one read; if the first
        /// token read is not '(', the loop stops after that single token. For example, the tokens (
        /// x ( ) ) leave index after the final ).
        /// </summary>
        private static void SkipParenthesis(TokensBuffer tokens, ref int index)
        {
            int depth = 0;
            do
            {
                switch (tokens[index++].Token)
                {
                    case Tokens.T_LPAREN:
                        depth++;
                        break;
                    case Tokens.T_RPAREN:
                        depth--;
                        break;
                    case Tokens.T_WHITESPACE:
                        break;
                }
            } while (depth > 0);
        }

        /// <summary>
        /// Returns the nearest earlier token that is neither whitespace nor a comment; the token at
        /// index itself is not examined.
        /// </summary>
        private static TokenInfo PreviousNonWhite(TokensBuffer tokens, int index)
        {
            // Move back until we get a non white or code comment token
            while (true)
            {
                if (tokens[--index].IsWhitespace || tokens[index].IsComment)
                    continue;
                else
                    break;
            }
            return tokens[index];
        }

        /// <summary>
        /// Iterates over the tokens to find where to insert a new use statement.
        /// </summary>
        public static TextEdit? UseStatementEdit(ITextProjection sourceProjection, IProject project, IFileInfo file, int position, QualifiedName fullyQualifiedName, AliasKind aliasKind, SortUsesFlags sortImportsFlags)
        {
            // Offsets are taken straight from the token buffer, so only an identity projection is
            // handled; otherwise no edit is produced.
            if (!sourceProjection.IsIdentity() || !file.TryGetTokensBuffer(out _, out _, out TokensBuffer tokens) || tokens == null)
                return null;

            var ls = tokens.Source;

            int anchorToken = -1;
            int insertToken = -1;

            int index = 0;
            TokenInfo next;
            // This first pass covers tokens ending at or before position. The anchor starts at the
            // first open tag and moves to each namespace declaration preceded by ;, } or the open
            // tag, so the last such namespace wins. Requiring whitespace, ; or { right after the
            // keyword excludes namespace used inside a name.
            for (; ; )
            {
                next = tokens[index];
                if (next.Span.End > position || next.Token == Tokens.EOF)
                {
                    break;
                }

                if (next.Token == Tokens.T_OPEN_TAG)
                {
                    // the first open tag
                    if (anchorToken < 0)
                    {
                        anchorToken = index;
                    }
                }
                else if (next.Token == Tokens.T_NAMESPACE)
                {
                    var afterNamespace = tokens[index + 1].Token;

                    if (afterNamespace is Tokens.T_WHITESPACE or Tokens.T_SEMI or Tokens.T_LBRACE)
                    {
                        var prev = PreviousNonWhite(tokens, index);

                        // namespace declaration after a statement, a block or the open tag
                        if (prev.Token is Tokens.T_SEMI or Tokens.T_RBRACE or Tokens.T_OPEN_TAG)
                        {
                            anchorToken = index;
                        }
                    }
                }

                index++;
            }

            int iter = anchorToken;

            // This second pass starts at the anchor and moves it to the last use, namespace or
            // declare before position. It stops at the first (, class, trait, interface or
            // function token, so the import stays above declarations.
            for (; ; )
            {
                var curr = tokens[iter];
                if (curr.Token == Tokens.EOF)
                {
                    break;
                }

                if (curr.Span.End > position)
                {
                    break;
                }

                if (curr.Token == Tokens.T_OPEN_TAG && anchorToken < 0)
                {
                    anchorToken = iter;
                }

                if (curr.Token == Tokens.T_USE)
                {
                    anchorToken = iter;
                }

                if (curr.Token == Tokens.T_NAMESPACE)
                {
                    anchorToken = iter;
                }

                if (curr.Token == Tokens.T_DECLARE)
                {
                    anchorToken = iter;
                    // The declare's parenthesised directives are skipped so their contents are not
                    // scanned.
                    iter++;
                    SkipParenthesis(tokens, ref iter);
                }

                if (curr.Token == Tokens.T_LPAREN || curr.Token == Tokens.T_CLASS || curr.Token == Tokens.T_TRAIT || curr.Token == Tokens.T_INTERFACE || curr.Token == Tokens.T_FUNCTION)
                {
                    break;
                }

                iter++;
            }

            if (anchorToken >= 0)
            {
                // After an open tag, the new line goes right after it. Otherwise the anchor's
                // statement is scanned for its terminating ; (or the { of a braced namespace);
                // meeting a variable, [, : or class first leaves no insertion point, and null is
                // returned.
                if (tokens[anchorToken].Token == Tokens.T_OPEN_TAG)
                {
                    insertToken = anchorToken;
                }
                else
                {
                    var impIter = anchorToken + 1;
                    while (true)
                    {
                        next = tokens[impIter];
                        if (next.Token == Tokens.EOF)
                        {
                            break;
                        }

                        if (next.Span.End > position)
                        {
                            break;
                        }

                        if (next.Token == Tokens.T_LBRACE && tokens[anchorToken].Token == Tokens.T_NAMESPACE)
                        {
                            insertToken = impIter;
                            break;
                        }

                        if (next.Token == Tokens.T_SEMI)
                        {
                            insertToken = impIter;
                            break;
                        }

                        if (next.Token == Tokens.T_VARIABLE || next.Token == Tokens.T_LBRACKET || next.Token == Tokens.T_COLON || next.Token == Tokens.T_CLASS)
                        {
                            break;
                        }

                        impIter++;
                    }
                }

                if (insertToken < 0)
                {
                    return null;
                }

                // move to the last token on the line
                while (tokens[insertToken + 1].Line == tokens[insertToken].Line)
                {
                    insertToken++;
                }

                do
                {
                    var previous = tokens[anchorToken - 1];
                    if (!previous.IsWhitespace || !previous.IsComment || previous.Line != tokens[anchorToken].Line)
                    {
                        break;
                    }
                    anchorToken--;
                } while (anchorToken > 0);

                var anchor = tokens[anchorToken];
                var insert = tokens[insertToken];
                var lineSpan = ls.GetLineSpan(anchor.Line);

                // The indentation is copied from the anchor's column on its line.
                var edit = RefactoringFactory.GetInsertUseCodeAction(
                    tokens.GetLineIndentationString(anchor.Line, anchor.Span.Start - lineSpan.Start),
                    insert.Span.Start,
                    fullyQualifiedName, aliasKind, sortImportsFlags)
                .Apply(tokens, insert.Span.Start);

                // A newline prefix is needed when inserting after the open tag or on the same line
                // as a namespace declaration, so the use statement starts on its own line.
                var prefix = anchor.Token == Tokens.T_OPEN_TAG || (anchor.Token == Tokens.T_NAMESPACE && anchor.Line == insert.Line) ? "\n" : string.Empty;

                if (edit.IsValid)
                {
                    return new TextEdit(edit.Span.ToRange(ls), prefix + edit.NewText);
                }
            }
            else
            {
                // When no open tag precedes position, a complete "<?php … ?>" block holding the
                // use statement is inserted at the start of the document.
                var useStatement = UseStatement(fullyQualifiedName, aliasKind);
                return new TextEdit(new Range(new Position(0, 0), 0), $"<?php {"\n"}{useStatement}{"\n"}?>");
            }

            return null;
        }
    }
}
