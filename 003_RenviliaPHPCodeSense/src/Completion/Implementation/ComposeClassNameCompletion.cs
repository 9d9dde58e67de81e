/*
 * Suggests a class-like name after a class, trait, interface or enum keyword by deriving it from
 * the file name in the given path or URI. It walks tokens backwards from the caret and accepts the
 * keyword only when whitespace separates it from the caret. Before that keyword it then needs a
 * statement boundary, a modifier, a comment or a PHP tag to confirm that a declaration starts
 * there.
 */
using System;
using Renvilia.PHP.CodeSense.Parser;
using Renvilia.PHP.ControlFlow;
using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;

namespace Renvilia.PHP.CodeSense.Completion.Implementation
{
    public static class ComposeClassNameCompletion
    {
        /// <summary>
        /// Tries to guess the class name from file path.
        /// </summary>
        public static bool TryCompose(TokensBuffer tokens, int tokenIndex, string pathOrUri, out string value)
        {
            value = null;
            if (string.IsNullOrEmpty(pathOrUri))
                return false;

            // Set once whitespace has been passed; reaching the keyword without it means the caret
            // touches the keyword, so nothing is offered.
            bool afterWhitespace = false;

            for (; ; )
            {
                var tokenInfo = tokens[tokenIndex--];

                switch (tokenInfo.Token)
                {
                    case Tokens.T_WHITESPACE:
                        afterWhitespace = true;
                        continue;

                    case Tokens.T_CLASS:
                    case Tokens.T_TRAIT:
                    case Tokens.T_INTERFACE:
                    case Tokens.T_ENUM:
                        if (afterWhitespace == false)
                            return false;

                        var name = PathUtils.GetFileNameWithoutExtension(pathOrUri.AsSpan());
                        // Names that are empty, contain a colon, or are generic
                        // index/default/untitled names in any casing give no suggestion.
                        if (name.IsEmpty || name.IndexOf(':') >= 0 || name.Equals("index".AsSpan(), StringComparison.OrdinalIgnoreCase) || name.Equals("default".AsSpan(), StringComparison.OrdinalIgnoreCase) || name.Equals("untitled".AsSpan(), StringComparison.OrdinalIgnoreCase))
                        {
                            return false;
                        }
                        // Example: the file name my-file gives My-file here and My_file after the
                        // replacements below.
                        value = $"{char.ToUpperInvariant(name[0])}{name.Slice(1).ToString()}";

                        // remove spaces and other restricted chars from the name
                        value = value
                            .Replace(' ', '_')
                            .Replace('-', '_')
                            .Replace('.', '_')
                            .Replace('~', '_')
                            .Replace('#', '_')
                            .Replace("__", "_");
                        // Keeps scanning, because the tokens before the keyword decide whether the
                        // composed value is returned.
                        continue;

                    case Tokens.T_SEMI:
                    case Tokens.T_CLOSE_BRACKET:
                    case Tokens.T_ABSTRACT:
                    case Tokens.T_FINAL:
                    case Tokens.T_COMMENT:
                    case Tokens.T_OPEN_TAG:
                    case Tokens.T_CLOSE_TAG:
                        // Succeeds only when a keyword was passed first; e.g. `final class |`
                        // reaches T_FINAL with value set, while `; |` reaches T_SEMI with value
                        // still null.
                        return value != null;

                    default:
                        return false;
                }
            }
        }
    }
}
