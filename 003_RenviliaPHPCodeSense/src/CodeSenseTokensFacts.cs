using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.Nodes;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Linq;

namespace Renvilia.PHP.CodeSense
{
    public static class CodeSenseTokensFacts
    {
        /// <summary>
        /// Only positions within the first 128 characters are considered; later positions always
        /// return false.
        /// </summary>
        internal static bool IsAfterFirstOpeningTag(this TokensBuffer tokens, int pos_in_tokens)
        {
            if (pos_in_tokens < 128)
            {
                int str_count = 0;

                // Walks backwards from the token just before the position; only whitespace,
                // comments and at most one identifier may separate it from the opening tag.
                for (int j = tokens.FindTokenAt(pos_in_tokens - 1); j >= 0; j--)
                {
                    switch (tokens[j].Token)
                    {
                        case Tokens.T_WHITESPACE:
                        case Tokens.T_COMMENT:
                        case Tokens.T_DOC_COMMENT:
                            break;
                        case Tokens.T_STRING:
                            // The first non-trivia token met going back is the one right before
                            // the position, so any later identifier means two identifiers and
                            // fails.
                            if (str_count != 0) return false; // an identifier is allowed only right before the position
                            break;
                        case Tokens.T_OPEN_TAG:

                            // <?php is first tag of the file
                            return (j < 8);

                        default:
                            return false; // Other tokens are not valid before T_OPEN_TAG

                    }

                    // Counts every token scanned, trivia included, so an identifier preceded by
                    // whitespace going backwards also fails.
                    str_count++;
                }
            }

            return false;
        }

        /// <summary>
        /// Determines there is a '(' or ',' preceeding the token at <paramref name="_index"/> and skipping whitespaces and comments.
        /// </summary>
        internal static bool IsPossiblyArgumentStart(this TokensBuffer _tokens, int _index, int _pos_in_tokens)
        {
            while (_index >= 0)
            {
                var token = _tokens[_index--];

                if (!token.IsWhitespace && !token.IsComment)
                {
                    // token must precede the position
                    if (token.Span.End > _pos_in_tokens) continue;

                    // A colon also counts, so a value after a named argument label such as `name:
                    // value` is treated as an argument start.
                    return token.Token == Tokens.T_COMMA || token.Token == Tokens.T_LPAREN || token.Token == Tokens.T_COLON;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets index of method name (e.g. function name even if token is namespace place holder)
        /// before the beginning of arguments list found in backward direction from <paramref name="index"/>.
        /// </summary>
        /// <param name="tokens">Tokens.</param>
        /// <param name="index">Index where to start.</param>
        /// <returns>Index of method identifier (also a keyword which behaves like identifier when used as method name: eval).</returns>
        /// <remarks>Inaccurate and not very fast as it's called often, could be optimized using declarations index.</remarks>
        public static int FindSignatureStart(this TokensBuffer tokens, int index)
        {
            int dummy; IExpression dummyarg; ExpectedArgumentPlace.ArgumentPlace dummyplace;
            return FindSignatureStart(tokens, index, out dummy, out dummyarg, out dummyplace);
        }

        /// <summary>
        /// Gets index of method name (e.g. function name even if token is namespace place holder)
        /// before the beginning of arguments list found in backward direction from <paramref name="index"/>.
        /// </summary>
        /// <param name="tokens">Tokens.</param>
        /// <param name="index">Index where to start.</param>
        /// <returns>Index of method identifier (also a keyword which behaves like identifier when used as method name: eval).</returns>
        /// <remarks>Inaccurate and not very fast as it's called often, could be optimized using declarations index.</remarks>
        public static int FindSignatureStart(this TokensBuffer tokens, int index, out int pindex, out IExpression firstArgument, out ExpectedArgumentPlace.ArgumentPlace pplace)
        {
            int lparenIndex;
            if (!FindArgumentPlace(tokens, index, out lparenIndex, out pindex, out firstArgument, out pplace))
            {
                return -1;
            }

            int returnIndex = FindIdentifier(tokens, lparenIndex);

            // An unnamed parenthesis with no commas before the cursor, such as `if (` or a
            // grouping paren, is skipped and the search restarts at the enclosing level.
            if (returnIndex == -1 && pindex == 0)
            {
                // No identifier and no commas -> NOT A ROUTINE SIGNATURE (e.g. "if ()")

                pplace = ExpectedArgumentPlace.ArgumentPlace.Unknown;

                ExpectedArgumentPlace.ArgumentPlace originalplace;
                // The resolved place of the outer call is discarded, so the caller always receives
                // Unknown here.
                return FindSignatureStart(tokens, lparenIndex - 1, out pindex, out firstArgument, out originalplace);
            }
            else
            {
                return returnIndex;
            }
        }

        /// <summary>
        /// Gets index of the nearest unprepared left parenthesis and number of commas between <paramref name="index"/> and it.
        /// </summary>
        /// <param name="tokens">Tokens.</param>
        /// <param name="index">Index of token to start with.</param>
        /// <param name="lparen_index">Index of parenthesis or <c>-1</c>.</param>
        /// <param name="commas">Number of commas between left parenthesis and start index. Zero commas value indicates that start index is argument of.</param>
        /// <returns>Success.</returns>
        /// <remarks>Inaccurate and not very fast as it's called often, could be optimized using declarations index.</remarks>
        internal static bool FindArgumentPlace(TokensBuffer tokens, int index, out int lparen_index, out int commas, out IExpression firstArgument, out ExpectedArgumentPlace.ArgumentPlace place)
        {
            int orig = index;
            // The backward scan is limited to 256 tokens; a call opened further back is not found
            // and false is returned.
            int min = Math.Max(0, index - 256);

            // Depth starts at 1 so that the first unmatched '(' brings it to 0 and ends the scan.
            int depth = 1;
            int sqdepth = 0;
            commas = 0;
            lparen_index = -1;
            place = ExpectedArgumentPlace.ArgumentPlace.Unknown;
            firstArgument = null;

            for (; index >= min; index--)
            {
                Tokens token = tokens[index].Token;

                switch (token)
                {
                    case Tokens.T_RPAREN:
                        {
                            depth++;
                        }
                        break;

                    case Tokens.T_LPAREN:
                    // The `array` keyword also closes the level when its '(' was not already met
                    // in the scan, since `array(` is treated as an argument list opening.
                    case Tokens.T_ARRAY: // array(
                        {
                            // a '(' right after the keyword has already lowered the depth
                            int next = index + 1;
                            while (next <= orig && (tokens[next].IsWhitespace || tokens[next].IsComment)) next++;
                            if (token == Tokens.T_ARRAY && next <= orig && tokens[next].Token == Tokens.T_LPAREN) break;

                            depth--;

                            if (depth == 0)
                            {
                                lparen_index = index;

                                // Resolved only when no comma was met, meaning the cursor is in
                                // the first argument.
                                if (commas == 0)
                                {
                                    place = ResolveArgumentPlace(tokens, index + 1, orig);
                                }

                                firstArgument = GuessExpression(tokens, index + 1);

                                return true; // found
                            }
                        }
                        break;

                    case Tokens.T_LBRACE:
                        {
                            depth--;

                            if (depth == 0)
                            {
                                // An unmatched '{' means the position is inside a block, not an
                                // argument list.
                                return false; // fail
                            }
                        }
                        break;

                    case Tokens.T_RBRACE:
                        {
                            depth++;
                        }
                        break;

                    case Tokens.T_COMMA:
                        {
                            if (depth == 1 && sqdepth <= 0)
                            {
                                // Only the comma nearest the cursor resolves the place, since the
                                // scan runs backwards and that comma is met first.
                                if (commas == 0)
                                {
                                    place = ResolveArgumentPlace(tokens, index + 1, orig);
                                }

                                commas++;
                            }
                        }
                        break;

                    case Tokens.T_LBRACKET:
                        {
                            sqdepth--;
                            // An unmatched '[' means the cursor is inside a short array literal;
                            // commas counted so far belonged to it and are reset.
                            if (sqdepth == -1) commas = 0;
                        }
                        break;

                    case Tokens.T_RBRACKET:
                        {
                            sqdepth++;
                        }
                        break;

                    case Tokens.T_SEMI:
                    case Tokens.T_INLINE_HTML:
                        {
                            // A ';' or inline HTML at the top level ends the statement, so no
                            // enclosing call exists.
                            if (depth == 1)
                            {
                                return false; // this could not be the signature
                            }
                        }
                        break;
                }
            }

            lparen_index = -1;
            return false;
        }

        static IExpression GuessExpression(TokensBuffer tokens, int token_from)
        {
            // guess how the expression looks as we do not expect expression from parser
            int i = token_from;

            while (tokens[i].IsWhitespace || tokens[i].IsComment) if (++i > token_from + 16) return null;

            var t1 = tokens[i];

            switch (tokens[i].Token)
            {
                case Tokens.T_CONSTANT_ENCAPSED_STRING:
                    {
                        i++;

                        while (tokens[i].IsWhitespace || tokens[i].IsComment) if (++i > token_from + 16) return null;

                        if ((tokens[i].Token == Tokens.T_COMMA || tokens[i].Token == Tokens.T_RPAREN))
                        {
                            var text = tokens.GetText(t1.Span);
                            // Only single-quoted strings followed by ',' or ')' become literals;
                            // the quotes are stripped, so `'abc'` gives `abc`.
                            if (text.Length >= 2 && text[0] == '\'' && text[text.Length - 1] == '\'')
                            {
                                return Literal.Create(t1.Span, text.Substring(1, text.Length - 2), text.AsSpan());  // string literal
                            }
                        }
                    }
                    break;
            }

            return null;
        }

        static ExpectedArgumentPlace.ArgumentPlace ResolveArgumentPlace(TokensBuffer tokens, int token_from, int token_to)
        {
            // if an expression matches ANAME => ..., or ANAME => (... the result is ArgumentPlace.AsKeys
            var place = ExpectedArgumentPlace.ArgumentPlace.AsListItem;

            // Counts brackets and parens from the argument start up to the cursor to decide
            // whether it is inside an array literal.
            int squareBrackets = 0, parens = 0;
            for (int i = token_from; i < token_to; i++)
            {
                var t = tokens[i];
                switch (t.Token)
                {
                    case Tokens.T_COLON:
                    case Tokens.T_DNUMBER:
                    case Tokens.T_LNUMBER:
                    case Tokens.T_STRING:
                    case Tokens.T_CONSTANT_ENCAPSED_STRING:
                    case Tokens.T_NUM_STRING:
                    case Tokens.T_WHITESPACE:
                    case Tokens.T_COMMENT:
                    case Tokens.T_DOC_COMMENT:
                        // Scalars, names, colons and trivia leave the current place unchanged.
                        continue;
                    case Tokens.T_LBRACKET:
                        squareBrackets++;
                        if (parens == 0)
                        {
                            place = ExpectedArgumentPlace.ArgumentPlace.AsArrayElement;
                            continue;
                        }
                        break;
                    case Tokens.T_RBRACKET:
                        squareBrackets--;
                        break;
                    case Tokens.T_DOUBLE_ARROW:
                        // A `=>` directly inside a single '[' makes the cursor stand in a key
                        // position.
                        if (squareBrackets == 1 && parens == 0)
                        {
                            // EXPRESSION '=>'
                            place = ExpectedArgumentPlace.ArgumentPlace.AsKeys;
                            continue;
                        }

                        break;
                    case Tokens.T_LPAREN:
                        parens++;
                        break;
                    case Tokens.T_RPAREN:
                        parens--;
                        break;
                    case Tokens.T_COMMA:
                        if (squareBrackets == 1 && parens == 0)
                        {
                            place = ExpectedArgumentPlace.ArgumentPlace.AsArrayElement;
                            continue;
                        }

                        break;
                }

                // Any other token, or a bracket or paren case that did not continue, makes the
                // place Unknown.
                place = ExpectedArgumentPlace.ArgumentPlace.Unknown;
            }

            // Nested arrays deeper than one level are not resolved.
            if (squareBrackets > 1)
            {
                return ExpectedArgumentPlace.ArgumentPlace.Unknown;
            }

            return place;
        }
        
        /// <summary>
        /// Gets identifier index.
        /// </summary>
        /// <param name="tokens">Tokens.</param>
        /// <param name="lparenIndex">Index to be decreased until <c>-1</c> or identifier is found.</param>
        /// <returns>Index of identifier (including keyword which behaves like identifier) or <c>-1</c> if identifier was not found.</returns>
        /// <remarks>
        /// Doc comments are not supported in this function.
        /// Commented out code is not ignored.
        /// Tokens after argument list (after last left parenthesis) are not considered.</remarks>
        public static int FindIdentifier(TokensBuffer tokens, int lparenIndex)
        {
            for (int index = lparenIndex - 1; index >= 0; index--)
            {
                var token = tokens[index];

                if (token.Category == TokenCategory.Whitespace || token.Category == TokenCategory.Comment)
                {
                    continue;
                }

                // A variable also counts, so `$fn(` yields the variable's index.
                if (ParserFactory.IsIdentifier(token.Token) || token.Token == Tokens.T_VARIABLE)
                {
                    return index; // the signature strats at ++return_index
                }

                break;
            }

            return -1;
        }


        public static bool MaybeNamedArgument(
            this TokensBuffer tokens,
            int pos,
            bool mustbevalid,
            out int signatureStart,
            out int parameterIndex,
            out VariableNameRef namedarg)
        {
            // Scans back over identifiers and trivia; true if '(' or ',' is reached. Index 0 is
            // never examined.
            bool FollowsCommaOrParenthesis(TokensBuffer toks, int n)
            {
                for (; n > 0; n--)
                {
                    switch (toks[n].Token)
                    {
                        case Tokens.T_STRING: break;
                        case Tokens.T_WHITESPACE: break;
                        case Tokens.T_COMMENT:
                        case Tokens.T_DOC_COMMENT: break;
                        case Tokens.T_LPAREN:
                        case Tokens.T_COMMA: return true;
                        default: return false;
                    }
                }
                return false;
            }

            namedarg = default(VariableNameRef);
            signatureStart = -1;
            parameterIndex = -1;

            int i = tokens.FindTokenAt(pos);
            if (FollowsCommaOrParenthesis(tokens, i))
            {
                var token = tokens[i];

                if (token.Token == Tokens.T_STRING)
                {
                    namedarg = new VariableNameRef(token.Span, tokens.GetText(token.Span));

                    // With mustbevalid, the identifier must be followed immediately by ':', with
                    // no whitespace between.
                    if (mustbevalid && tokens[i + 1].Token != Tokens.T_COLON)
                    {
                        return false; // invalid
                    }
                }
                else if (mustbevalid)
                {
                    return false;
                }

                int start;
                signatureStart = start = FindSignatureStart(tokens, i);
                if (start >= 0)
                {
                    IExpression dummy;
                    ExpectedArgumentPlace.ArgumentPlace dummyplace;
                    // The resolved signature start is overwritten with the '(' index; only
                    // parameterIndex, the comma count, is kept from this call.
                    CodeSenseTokensFacts.FindArgumentPlace(tokens, i, out start, out parameterIndex, out dummy, out dummyplace);
                    return true;
                }
            }

            return false;
        }
    }
}
