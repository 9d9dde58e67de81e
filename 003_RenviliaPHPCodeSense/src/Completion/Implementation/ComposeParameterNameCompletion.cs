using System;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow.TypeRef.Helpers;
using Renvilia.PHP.Syntax;

namespace Renvilia.PHP.CodeSense.Completion.Implementation
{
    /// <summary>
    /// Suggests a variable name from the type written before a parameter or declared variable.
    /// </summary>
    public static class ComposeParameterNameCompletion
    {
        /// <summary>
        /// Tries to guess the variable name from a type name.
        /// </summary>
        private static string GuessVariableName(string typeName)
        {
            // Cannot determine variable name without type
            if (string.IsNullOrEmpty(typeName))
            {
                return null;
            }

            // Skip built-in types (scalar, array, etc.)
            if (PHPDoc.IsKnownType(typeName))
            {
                return null;
            }

            // If all uppercase, just prefix with $ (e.g., "PDO" -> "$PDO", "API" -> "$API")
            bool isAllUpper = true;
            for (int i = 0; i < typeName.Length; i++)
            {
                char c = typeName[i];
                // Digits and underscores count as upper case, so "HTTP2_CLIENT" is kept as it
                // stands.
                if ((c < 'A' || c > 'Z') && c != '_' && (c < '0' || c > '9'))
                {
                    isAllUpper = false;
                    break;
                }
            }
            if (isAllUpper)
            {
                // Prefix with $ - PHP is case-sensitive, so $PDO is different from $pdo
                return "$" + typeName;
            }

            // Mixed case: make first character lowercase (e.g., "Controller" -> "$controller")
            return "$" + char.ToLowerInvariant(typeName[0]) + typeName.Substring(1);
        }

        /// <summary>
        /// Moves index backwards to skip over whitespace tokens.
        /// </summary>
        private static void SkipWhitespace(TokensBuffer tokens, ref int index)
        {
            // There is no lower bound check; a whitespace run at the start of the buffer would
            // step below index 0.
            while (tokens[index].IsWhitespace)
            {
                index--;
            }
        }

        /// <summary>
        /// Checks if we're in a variable declaration context (e.g. global, static or const).
        /// Returns true if found, index is left at the declaration keyword.
        /// </summary>
        private static bool IsAfterVarDecl(TokensBuffer tokens, ref int index)
        {
            while (true)
            {
                var tokenInfo = tokens[index];
                if (tokenInfo.Token == Tokens.T_GLOBAL
                    || tokenInfo.Token == Tokens.T_STATIC
                    || tokenInfo.Token == Tokens.T_CONST
                    || tokenInfo.Token == Tokens.T_VAR
                    || tokenInfo.Token == Tokens.T_READONLY)
                {
                    // index stays at the keyword
                    return true;
                }

                if (tokenInfo.IsWhitespace || tokenInfo.IsComment)
                {
                    index--;
                    continue;
                }

                return false;
            }
        }

        /// <summary>
        /// Checks if we're in a function parameter context.
        /// Returns true if found, index is left at the function keyword.
        /// </summary>
        private static bool IsAfterFunctionDecl(TokensBuffer tokens, ref int index)
        {
            int parentheses = 0;
            // Looks back at most 256 tokens so that a long file cannot make each keystroke scan to
            // its start.
            int endIndex = index - 256;
            while (index > endIndex)
            {
                var tokenInfo = tokens[index];

                if (!tokenInfo.IsWhitespace && !tokenInfo.IsComment)
                {
                    // An unmatched '(' is the parameter list start; only a name, '&' or trivia may
                    // sit between it and the function keyword.
                    if (tokenInfo.Token == Tokens.T_OPEN_PARENTHESIS && parentheses == 0)
                    {
                        index--;
                        while (true)
                        {
                            tokenInfo = tokens[index];
                            if (tokenInfo.Token == Tokens.T_FUNCTION
                                || tokenInfo.Token == Tokens.T_FN)
                            {
                                return true;
                            }

                            if (tokenInfo.Token != Tokens.T_STRING
                                && tokenInfo.Token != Tokens.T_AMPERSAND_NOT_FOLLOWED_BY_VAR_OR_VARARG
                                && !tokenInfo.IsComment
                                && !tokenInfo.IsWhitespace)
                            {
                                return false;
                            }

                            index--;
                        }
                    }

                    if (tokenInfo.Token == Tokens.EOF
                        || tokenInfo.Token == Tokens.T_RETURN
                        || tokenInfo.Token == Tokens.T_ECHO
                        || tokenInfo.Token == Tokens.T_NAMESPACE)
                    {
                        return false;
                    }

                    // At depth zero a ';' or '=>' ends the statement, so the cursor is not inside
                    // a parameter list.
                    if (parentheses == 0
                        && (tokenInfo.Token == Tokens.T_SEMI || tokenInfo.Token == Tokens.T_DOUBLE_ARROW))
                    {
                        return false;
                    }

                    // Walking backwards, closers raise the depth and openers lower it, so the
                    // brackets of earlier parameters' defaults are skipped.
                    switch (tokenInfo.Token)
                    {
                        case Tokens.T_OPEN_PARENTHESIS:
                        case Tokens.T_OPEN_BRACKET:
                        case Tokens.T_OPEN_CURLY_BRACES:
                            parentheses--;
                            break;
                        case Tokens.T_CLOSE_PARENTHESIS:
                        case Tokens.T_CLOSE_BRACKET:
                        case Tokens.T_CLOSE_CURLY_BRACES:
                            parentheses++;
                            break;
                    }
                }
                index--;
            }

            return false;
        }

        /// <summary>
        /// Tries to compose a variable name from the type written before the variable being typed.
        ///
        /// Two contexts:
        /// 1. Inside function parameters (e.g., (Controller $| -> $controller, (PDO $| -> $PDO)
        /// 2. After a variable declaration keyword (e.g., global PDO $| -> $PDO)
        ///
        /// Returns true if a declaration context was found, with parameterName containing the composed name.
        /// </summary>
        public static bool TryCompose(TokensBuffer tokens, int index, out string parameterName)
        {
            parameterName = null;

            var tokenInfo = tokens[index];

            // Only runs when the cursor is on '$' or a variable; a by-reference '&' before it is
            // skipped.
            if (tokenInfo.Token == Tokens.T_DOLLAR || tokenInfo.Token == Tokens.T_VARIABLE)
            {
                index--;
                if (tokens[index].Token == Tokens.T_AMPERSAND_FOLLOWED_BY_VAR_OR_VARARG)
                {
                    index--;
                }

                // skip whitespace
                SkipWhitespace(tokens, ref index);

                // GLOBAL [\]NAME`*cursor*`<whitespace>`
                string actualTypeName = null;
                // Walks back over a qualified type such as \App\Model; the first name found from
                // the cursor side is the last segment, so "App\Model" gives "Model".
                for (; ; index--)
                {
                    tokenInfo = tokens[index];

                    if (tokenInfo.Token == Tokens.T_STRING)
                    {
                        if (actualTypeName == null)
                        {
                            // actual type name
                            actualTypeName = tokens.GetText(tokenInfo.Span);
                        }
                    }
                    else if (!tokenInfo.IsWhitespace && tokenInfo.Token != Tokens.T_NS_C && tokenInfo.Token != Tokens.T_NAMESPACE && tokenInfo.Token != Tokens.T_NS_SEPARATOR && tokenInfo.Token != Tokens.T_ELLIPSIS)
                    {
                        break;
                    }
                }

                // Skips the nullable marker of a "?Type" so the keyword or '(' test sees the token
                // before it.
                if (tokens[index].Token == Tokens.T_QUESTION)
                {
                    index--;
                }

                // <open parenthesis>,<php type>,<comma>
                if (IsAfterVarDecl(tokens, ref index) ||
                    IsAfterFunctionDecl(tokens, ref index))
                {
                    // guess the variable name
                    if (GuessVariableName(actualTypeName) is string variableName)
                    {
                        parameterName = variableName;
                        return true;
                    }
                }
            }

            return false;
        }
    }

}
