/*
 * Suggests a namespace declaration from the document's location under a root path, for a caret
 * right after `namespace `. Helpers walk the token buffer backwards and share one index, each
 * moving it only on a match: the namespace keyword, an optional declare(...) statement, then the
 * opening PHP tag. The namespace must therefore be the first statement. The directory segments of
 * the relative path, each capitalized and joined with backslashes, form the suggested name.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.DocComments.ObjectPool;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.CodeSense.Completion.Implementation
{
    public static class ComposeNamespaceCompletion
    {
        /// <summary>
        /// Tries to guess the namespace from file path.
        /// </summary>
        public static bool TryCompose(TokensBuffer tokens, int tokenIndex, string pathOrUri, string rootPathOrUri, out string value)
        {
            value = null;
            if (string.IsNullOrEmpty(pathOrUri) || string.IsNullOrEmpty(rootPathOrUri))
                return false;

            // The non-short-circuit `| true` still runs ConsumeDeclare, so a declare statement is
            // skipped when present, but its absence never fails the chain.
            if (ConsumeNamespace(tokens, ref tokenIndex, out var suggestionPrefix) &&    // T_NAMESPACE T_WHITESPACE
                (ConsumeDeclare(tokens, ref tokenIndex) | true) &&                       // optional: T_DECLARE ( T_STRING = T_LNUMBER (, ...) ) ; T_WHITESPACE, T_COMMENT
                ConsumeOpeningTag(tokens, ref tokenIndex) &&                             // T_OPEN_TAG
                PathUtils.IsSubPath(rootPathOrUri.AsSpan(), pathOrUri.AsSpan(), out var relative, StringComparison.InvariantCultureIgnoreCase))
            {
                // compose with "path\to\Some\Path\To\File.php" trimm the root path
                var ns = GuessNamespace(relative);
                if (!string.IsNullOrEmpty(ns))
                {
                    // Example: if the relative part is src/models/User.php, the value is "
                    // Src\Models;", with the leading space prefix and the file name dropped.
                    value = suggestionPrefix + GuessNamespace(relative) + ";";
                    return true;
                }
            }

            //
            return false;
        }

        static string GuessNamespace(ReadOnlySpan<char> relative)
        {
            string ns = "";

            // The list is taken from a pool and goes back to it when the scope is disposed, so it
            // must not be used after this block.
            using (ObjectPoolsExtensions.ObjectPoolScope<List<string>> segments = ListPool<string>.Scoped(out var result))
            {
                foreach (var s in PathUtils.EnumerateSegments(relative))
                {
                    if (s.Length == 0) continue;
                    result.Add(string.Concat(StringUtils.ToUpperAsciiInvariant(s[0]).ToString(), s.Slice(1).ToString()));
                }

                // drop the last segment, expecting it is the file name and not a namespace part
                for (int i = 0; i < result.Count - 1 /** drop ending segment */; i++)
                {
                    if (ns.Length != 0) ns += "\\";
                    ns += result[i];
                }
            }
            
            return ns;
        }

        static bool ConsumeToken(TokensBuffer tokens, ref int tokenIndex, Tokens token)
        {
            // Skips comments and whitespace backwards; the first other token must be the expected
            // one, and the index then moves to just before it. On a mismatch, or when the buffer
            // start is reached, the index is left unchanged.
            for (int i = tokenIndex; i >= 0; i--)
            {
                var info = tokens[i];
                if (!info.IsComment && !info.IsWhitespace)
                {
                    if (info.Token != token)
                        break;

                    tokenIndex = i - 1;
                    return true;
                }
            }
            return false;
        }

        static bool ConsumeNamespace(TokensBuffer tokens, ref int tokenIndex, out string suggestionPrefix)
        {
            // Always a single space, prepended to the composed namespace.
            suggestionPrefix = " ";
            int i = tokenIndex;

            // Exactly one whitespace token must sit at the caret, directly after the namespace
            // keyword; a comment between them fails the match.
            if (!tokens[i--].IsWhitespace)
                return false;

            var info = tokens[i];
            if (info.Token == Tokens.T_NAMESPACE)
            {
                tokenIndex = i - 1;
                return true;
            }

            return false;
        }

        static bool ConsumeDeclare(TokensBuffer tokens, ref int tokenIndex)
        {
            int i = tokenIndex;

            // Matches `declare(...);` from its end: first the semicolon, then the closing
            // parenthesis, then a scan back to the opening parenthesis, which must be preceded by
            // declare.
            if (ConsumeToken(tokens, ref i, Tokens.T_SEMI) &&
                ConsumeToken(tokens, ref i, Tokens.T_CLOSE_PARENTHESIS))
            {
                // find ending ('(' T_WHITESPACE T_STRING
                for (; i >= 0; i--)
                {
                    var info = tokens[i];

                    // open parens
                    if (info.Token == Tokens.T_OPEN_PARENTHESIS)
                    {
                        // Steps past the parenthesis because ConsumeToken also inspects its
                        // starting index.
                        i--;

                        if (ConsumeToken(tokens, ref i, Tokens.T_DECLARE))
                        {
                            tokenIndex = i;
                            return true;
                        }
                        break;
                    }

                    // ender
                    if (info.Token == Tokens.T_SEMI)
                        break;

                    // mess
                    if (info.Token == Tokens.T_CLOSE_PARENTHESIS)
                        break;
                }
            }

            // The working index is local, so a failed match leaves the caller's index untouched.
            return false;
        }

        static bool ConsumeOpeningTag(TokensBuffer tokens, ref int tokenIndex)
        {
            return ConsumeToken(tokens, ref tokenIndex, Tokens.T_OPEN_TAG);
        }
    }
}
