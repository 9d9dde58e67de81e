// Stand-in: the PCRE regular expression library, which no registry serves; it works on .NET's regular expressions.
using System;
using System.Text.RegularExpressions;

namespace Peachpie.Library.RegularExpressions
{
    /// <summary>
    /// A PHP (PCRE) regular expression, <c>/pattern/modifiers</c> with any delimiter that is not alphanumeric,
    /// backslash or white space (or a bracket pair), compiled with the .NET regular expression engine.
    /// </summary>
    public class Regex
    {
        readonly System.Text.RegularExpressions.Regex _regex;

        /// <summary>
        /// Parses the pattern.
        /// </summary>
        /// <exception cref="RegexParseException">The pattern is not valid.</exception>
        public Regex(string pattern)
        {
            if (pattern == null) throw new ArgumentNullException(nameof(pattern));

            int start = 0;
            while (start < pattern.Length && char.IsWhiteSpace(pattern[start])) start++;

            if (start == pattern.Length)
            {
                throw new RegexParseException(start, "Empty regular expression");
            }

            var open = pattern[start];
            if (char.IsLetterOrDigit(open) || open == '\\')
            {
                throw new RegexParseException(start, "Delimiter must not be alphanumeric or backslash");
            }

            var close = open == '(' ? ')' : open == '[' ? ']' : open == '{' ? '}' : open == '<' ? '>' : open;

            // the closing delimiter: not escaped, and for brackets the one matching the opening one
            int end = -1, depth = 0;
            for (int i = start + 1; i < pattern.Length; i++)
            {
                var c = pattern[i];
                if (c == '\\')
                {
                    i++;
                }
                else if (c == close && depth == 0)
                {
                    end = i;
                    break;
                }
                else if (close != open)
                {
                    if (c == open) depth++;
                    else if (c == close) depth--;
                }
            }

            if (end < 0)
            {
                throw new RegexParseException(pattern.Length, "No ending delimiter '" + close + "' found");
            }

            var options = RegexOptions.None;
            for (int i = end + 1; i < pattern.Length; i++)
            {
                switch (pattern[i])
                {
                    case 'i': options |= RegexOptions.IgnoreCase; break;
                    case 'm': options |= RegexOptions.Multiline; break;
                    case 's': options |= RegexOptions.Singleline; break;
                    case 'x': options |= RegexOptions.IgnorePatternWhitespace; break;
                    case 'u': case 'U': case 'D': case 'A': case 'S': case 'X': case 'J': case 'n': case '\n': case '\r': case ' ':
                        break;
                    default:
                        throw new RegexParseException(i, "Unknown modifier '" + pattern[i] + "'");
                }
            }

            try
            {
                _regex = new System.Text.RegularExpressions.Regex(pattern.Substring(start + 1, end - start - 1), options);
            }
            catch (ArgumentException ex)
            {
                throw new RegexParseException(null, ex.Message);
            }
        }

        /// <summary>
        /// Names of the groups of the pattern; a group without a name is named by its number.
        /// </summary>
        public string[] GetGroupNames() => _regex.GetGroupNames();

        /// <summary>
        /// All matches of the pattern in <paramref name="input"/>.
        /// </summary>
        public MatchCollection Matches(string input) => new MatchCollection(_regex, _regex.Matches(input));
    }

    /// <summary>
    /// The pattern of a <see cref="Regex"/> is not valid.
    /// </summary>
    public class RegexParseException : Exception
    {
        /// <summary>
        /// Position of the error within the pattern, if known.
        /// </summary>
        public int? Offset { get; }

        public RegexParseException(int? offset, string message)
            : base(message)
        {
            Offset = offset;
        }
    }
}
