/*
 * Builds the text edit that adds a PHP use statement to a document, by scanning its token buffer
 * for the last namespace or use statement before a given position and inserting the new line after
 * it, with matching indentation.
 */
namespace Renvilia.PHP.LanguageServer
{
    using Renvilia.LanguageServer.Protocol;
    using Renvilia.LanguageServer.Utils;
    using Renvilia.PHP.CodeSense.Parser;
    using Renvilia.PHP.Syntax;
    using Renvilia.PHP.Text;
    using global::PHP.VisualStudio.Language.Nodes.Ast;
    using global::PHP.VisualStudio.Language.Nodes.Project;

    static class CodeActionsHelper
    {
        /// <summary>
        /// Ordinal, case-insensitive comparison of the two name values.
        /// </summary>
        public static bool IsTheSameName(Name a, Name b) => StringUtils.EqualsOrdinalIgnoreCase(a.Value, b.Value);

        public static string UseStatement(QualifiedName qname)
        {
            return $"use {qname.ToString()};";
        }

        /// <summary>
        /// Returns null when there is no token buffer, or when no end can be found for the last
        /// namespace or use statement before maxpos; if no opening tag, namespace or use token is
        /// found at all, it inserts a new &lt;?php block holding the statement at the start of the
        /// document.
        /// </summary>
        public static TextEdit UseStatementEdit(ILineBreaks lines, IProjectContainer project, TextDocumentIdentifier doc, int maxpos, QualifiedName qname)
        {
            var node = NodeUtils.GetNode(project, doc);
            var tokens = node.GetTokensBuffer();
            if (tokens != null)
            {
                var expectedtext = UseStatement(qname);
                int rnamespacepos = -1, ruseposEnd = -1;

                // find beginning of the naming section: common namespace and use statements
                int i = 0;
                // Records the first opening tag, then overrides it with each later use or
                // namespace token; the scan ends at EOF, at a token ending past maxpos, or at the
                // first '(', class, interface or trait token.
                while (true)
                {
                    var t = tokens[i];

                    if (t.Token == Tokens.EOF) break;
                    if (t.Span.End > maxpos) break;

                    if (t.Token == Tokens.T_OPEN_TAG && rnamespacepos < 0)
                        rnamespacepos = i;
                    if (t.Token == Tokens.T_USE)
                        rnamespacepos = i;
                    if (t.Token == Tokens.T_NAMESPACE)
                        rnamespacepos = i;
                    if (t.Token == Tokens.T_LPAREN || t.Token == Tokens.T_CLASS || t.Token == Tokens.T_INTERFACE || t.Token == Tokens.T_TRAIT)
                        break;

                    i++;
                }

                // use token is:
                if (rnamespacepos >= 0)
                {
                    if (tokens[rnamespacepos].Token == Tokens.T_OPEN_TAG)
                    {
                        ruseposEnd = rnamespacepos;
                    }
                    else
                    {
                        // skip
                        int j = rnamespacepos + 1;
                        // Finds where that statement ends: at a ';', or at a '{' only when it
                        // opens a braced namespace; inline HTML or any other '{' stops the search
                        // with no end found.
                        while (true)
                        {
                            var t = tokens[j];

                            if (t.Token == Tokens.EOF) break;
                            if (t.Span.End > maxpos) break;

                            if (t.Token == Tokens.T_LBRACE && tokens[rnamespacepos].Token == Tokens.T_NAMESPACE)
                            {
                                ruseposEnd = j;
                                break;
                            }
                            if (t.Token == Tokens.T_SEMI)
                            {
                                ruseposEnd = j;
                                break;
                            }
                            if (t.Token == Tokens.T_INLINE_HTML || t.Token == Tokens.T_LBRACE)
                                break;              // unexpected token

                            j++;
                        }
                    }

                    // move to the end of the line
                    if (ruseposEnd < 0) return null;
                    // Extends the end to the last token on its line, so the insertion lands after
                    // anything that follows the statement on that line.
                    while (tokens[ruseposEnd + 1].Line == tokens[ruseposEnd].Line) { ruseposEnd++; }

                    // Steps back over same-line tokens that are flagged both as comment and
                    // whitespace, so indentation is measured from the first of them.
                    while (rnamespacepos > 0 && tokens[rnamespacepos - 1].IsComment && tokens[rnamespacepos - 1].IsWhitespace && tokens[rnamespacepos - 1].Line == tokens[rnamespacepos].Line)
                        rnamespacepos--;

                    var nsinfo = tokens[rnamespacepos];
                    var useinfo = tokens[ruseposEnd];
                    var nsspan = lines.GetLineSpan(nsinfo.Line);
                    // The new statement copies the indentation before the start token and is
                    // inserted at the end of the end token's line, after a CRLF.
                    var indent = tokens.GetLineIndentationString(lines, nsinfo.Line, nsinfo.Span.Start - nsspan.Start);
                    return new TextEdit(
                        new Renvilia.LanguageServer.Protocol.Range(new Position(useinfo.Line, lines.GetLineSpan(useinfo.Line).Length), 0),
                        "\r\n" + indent + expectedtext);
                }
                else
                {
                    // no opening tag found, add it together with the statement
                    return new TextEdit(
                                new Renvilia.LanguageServer.Protocol.Range(new Position(0, 0), 0),
                                "<?php \r\n" + expectedtext + "\r\n?>");
                }
            }

            return null;
        }
    }
}
