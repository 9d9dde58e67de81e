using System;
using System.Text;

namespace PHP.VisualStudio.Language.Nodes
{
    /// <summary>
    /// Identifier and line helpers over strings.
    /// </summary>
    public static class StringExtension
    {
        /// <summary>
        /// How <see cref="AdjustIdentifier"/> joins a prefix and a name.
        /// </summary>
        public enum NamingConvention
        {
            /// <summary><c>get</c> + <c>first_name</c> gives <c>getFirstName</c>.</summary>
            Camel = 0,
            camelCase = Camel,

            /// <summary><c>get</c> + <c>first_name</c> gives <c>GetFirstName</c>.</summary>
            PascalCase = 1,

            /// <summary>The prefix goes before the first letter of the name as it is: <c>end</c> + <c>@if</c> gives <c>@endif</c>.</summary>
            AddPrefixBeforeFirstLetter = 2,

            /// <summary>Words of the name (split at underscores and case changes) separated by spaces, the first one capitalized: <c>unusedVariable</c> gives <c>Unused variable</c>.</summary>
            UpperFirstChar = 4,
        }

        /// <summary>
        /// Joins <paramref name="prefix"/> (may be <c>null</c>) and <paramref name="name"/> according to <paramref name="convention"/>.
        /// </summary>
        public static string AdjustIdentifier(this string prefix, string name, NamingConvention convention)
        {
            prefix ??= string.Empty;
            name ??= string.Empty;

            switch (convention)
            {
                case NamingConvention.PascalCase:
                    return ToStudly(prefix) + ToStudly(name);

                case NamingConvention.AddPrefixBeforeFirstLetter:
                    int i = 0;
                    while (i < name.Length && !char.IsLetter(name[i])) i++;
                    return name.Substring(0, i) + prefix + name.Substring(i);

                case NamingConvention.UpperFirstChar:
                    return ToUpperFirstChar(ToWords(prefix.Length != 0 ? prefix + "_" + name : name));

                default: // Camel
                    return prefix.Length == 0
                        ? ToLowerFirstChar(ToStudly(name))
                        : ToLowerFirstChar(ToStudly(prefix)) + ToStudly(name);
            }
        }

        /// <summary>
        /// Gets the text with its first character in upper case.
        /// </summary>
        public static string ToUpperFirstChar(this string text)
        {
            return string.IsNullOrEmpty(text) || char.IsUpper(text[0])
                ? text
                : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Gets the text with its first character in lower case.
        /// </summary>
        public static string ToLowerFirstChar(this string text)
        {
            return string.IsNullOrEmpty(text) || char.IsLower(text[0])
                ? text
                : char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Gets the identifier in snake case: <c>AddCommaAfterLastArrayElement</c> gives <c>add_comma_after_last_array_element</c>.
        /// </summary>
        public static string ToSnakeCase(this string text) => string.IsNullOrEmpty(text) ? text : ToWords(text).Replace(' ', '_');

        /// <summary>
        /// The id of a Blade view or component in kebab case: <paramref name="prefix"/> followed by the segments of
        /// <paramref name="rawname"/> (separated by <c>/</c>) joined by <c>.</c>, each in kebab case (<c>UserProfile</c> gives <c>user-profile</c>).
        /// </summary>
        public static string LaravelViewKebabCase(string prefix, string rawname)
        {
            var segments = (rawname ?? string.Empty).Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                segments[i] = ToWords(segments[i]).Replace(' ', '-');
            }

            return prefix + string.Join(".", segments);
        }

        /// <summary>Words separated by underscores or dashes joined, each with its first character in upper case: <c>first_name</c> gives <c>FirstName</c>.</summary>
        static string ToStudly(string text)
        {
            var sb = new StringBuilder(text.Length);
            bool upper = true;
            foreach (var ch in text)
            {
                if (ch == '_' || ch == '-' || ch == ' ')
                {
                    upper = true;
                    continue;
                }

                sb.Append(upper ? char.ToUpperInvariant(ch) : ch);
                upper = false;
            }

            return sb.ToString();
        }

        /// <summary>Lower-case words split at underscores and at lower-to-upper case changes, joined by spaces.</summary>
        static string ToWords(string text)
        {
            var sb = new StringBuilder(text.Length + 4);
            for (int i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (ch == '_' || ch == '-' || ch == ' ')
                {
                    if (sb.Length != 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
                    continue;
                }

                if (char.IsUpper(ch) && i > 0 && char.IsLower(text[i - 1]) && sb.Length != 0 && sb[sb.Length - 1] != ' ')
                {
                    sb.Append(' ');
                }

                sb.Append(char.ToLowerInvariant(ch));
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Enumerates the lines of the text, without their line breaks (<c>\r\n</c>, <c>\n</c> or <c>\r</c>).
        /// Text ending with a line break gives an empty last line; empty text gives one empty line.
        /// </summary>
        public static SplitLinesEnumerable SplitLines(this ReadOnlySpan<char> text) => new SplitLinesEnumerable(text);

        /// <summary>
        /// Lines of a text, see <see cref="SplitLines"/>.
        /// </summary>
        public readonly ref struct SplitLinesEnumerable
        {
            readonly ReadOnlySpan<char> _text;

            public SplitLinesEnumerable(ReadOnlySpan<char> text)
            {
                _text = text;
            }

            public Enumerator GetEnumerator() => new Enumerator(_text);

            public ref struct Enumerator
            {
                ReadOnlySpan<char> _rest;
                bool _done;

                public Enumerator(ReadOnlySpan<char> text)
                {
                    _rest = text;
                    _done = false;
                    Current = default;
                }

                public ReadOnlySpan<char> Current { get; private set; }

                public bool MoveNext()
                {
                    if (_done)
                    {
                        return false;
                    }

                    int i = _rest.IndexOfAny('\r', '\n');
                    if (i < 0)
                    {
                        Current = _rest;
                        _rest = default;
                        _done = true;
                        return true;
                    }

                    Current = _rest.Slice(0, i);
                    int length = _rest[i] == '\r' && i + 1 < _rest.Length && _rest[i + 1] == '\n' ? 2 : 1;
                    _rest = _rest.Slice(i + length);
                    return true;
                }
            }
        }
    }
}
