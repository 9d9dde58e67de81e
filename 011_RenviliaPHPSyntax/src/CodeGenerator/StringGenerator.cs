using System;
using System.Linq;
using System.Text;

namespace Renvilia.PHP.Syntax.CodeGenerator
{
    /// <summary>
    /// Contains methods used to generate PHP string literals.
    /// </summary>
    public static class StringGenerator
    {
        /// <summary>
        /// Appends the stringified value as a PHP double-quoted string to the given string builder instance.
        /// Escape sequences are inserted where necessary. <paramref name="value"/> can be <c>null</c> in which case
        /// no append operation occurs.
        /// </summary>
        public static void AppendAsPhpDoubleQuotedString(StringBuilder result, string value)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));

            if (value == null) return;

            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];

                switch (c)
                {
                    case '\n': result.Append("\\n"); break;
                    case '\r': result.Append("\\r"); break;
                    case '\t': result.Append("\\t"); break;
                    case '\v': result.Append("\\v"); break;
                    case '\x1b': result.Append("\\e"); break;
                    case '\f': result.Append("\\f"); break;
                    case '\\': result.Append("\\\\"); break;
                    case '\0': result.Append("\\0"); break;
                    case '"': result.Append("\\\""); break;
                    // A dollar sign is escaped so PHP does not treat the following text as
                    // variable interpolation.
                    case '$': result.Append("\\$"); break;
                    default:
                        // Remaining control characters below space have no named escape and are
                        // written as two-digit hex, so 0x01 becomes \x01.
                        if (c < ' ')
                        {
                            result.Append("\\x" + ((int)c).ToString("X2"));
                        }
                        else
                        {
                            result.Append(c);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Escapes given string to PHP double-quoted string value.
        /// </summary>
        /// <param name="value">String to be escaped.</param>
        /// <returns>
        /// Given string escaped by double-quotes and slashes.
        /// If <paramref name="value"/> is <c>null</c>, result is an empty double-quoted string.
        /// </returns>
        public static string EscapeAsDoubleQuotedString(string value)
        {
            // Null and empty both produce an empty literal, so null cannot be told apart from ""
            // in the output.
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }

            // optimization, don't escape printable characters
            if (value.All(c => c >= ' ' && c != '"' && c != '\\' && c != '$'))
            {
                return "\"" + value + "\"";
            }

            var result = DocComments.ObjectPool.StringBuilderPool.Allocate();
            result.Append('\"');
            AppendAsPhpDoubleQuotedString(result, value);
            result.Append('\"');

            return DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(result);
        }

        /// <summary>
        /// Encodes a string as a single-quoted string.
        /// </summary>
        /// <param name="value">Value of the string.</param>
        /// <returns>Code representation of the string.</returns>
        public static string EscapeAsSingleQuotedString(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "''";
            }

            // In single-quoted PHP strings only quote and backslash are special, so any other text
            // is wrapped unchanged.
            if (value.All(c => c != '\'' && c != '\\'))
            {
                return "'" + value + "'";
            }

            var result = DocComments.ObjectPool.StringBuilderPool.Allocate();

            result.Append('\'');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '\'':
                        result.Append("\\\'");
                        break;
                    case '\\':
                        // A lone backslash followed by an ordinary character is kept as is,
                        // because PHP reads '\n' literally; it is doubled only at the end or
                        // before another backslash or quote, where PHP would otherwise consume it.
                        // Example: a\b stays a\b, but a\ becomes 'a\\'.
                        if (i + 1 >= value.Length || value[i + 1] == '\\' || value[i + 1] == '\'')
                        {
                            result.Append("\\\\");
                        }
                        else
                        {
                            result.Append(c);
                        }
                        break;
                    default:
                        result.Append(c);
                        break;
                }
            }
            result.Append('\'');

            // The builder is returned to the pool once the final string has been taken from it.
            return DocComments.ObjectPool.StringBuilderPool.GetStringAndFree(result);
        }
    }
}
