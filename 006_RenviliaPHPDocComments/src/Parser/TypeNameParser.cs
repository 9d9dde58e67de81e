using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;

namespace Renvilia.PHP.DocComments.Parser
{
    /// <summary>
    /// Parses PHPDoc type names (<c>int|string</c>, <c>array&lt;int, Foo&gt;</c>, <c>?callable(int): void</c>, ...)
    /// and builds the result through an <see cref="ITypeNameFactory{TElement, TArgument}"/>.
    /// </summary>
    public static class TypeNameParser
    {
        /// <summary>
        /// Name of the type function <c>template-type&lt;Type, Class, 'TName'&gt;</c>, the template type <c>TName</c>
        /// of <c>Class</c> as it is bound in <c>Type</c>.
        /// </summary>
        public const string TemplateTypeFunctionName = "template-type";

        /// <summary>
        /// Parses the type name at the beginning of <paramref name="source"/>.
        /// </summary>
        /// <returns>Whether a type name was read; <c>false</c> for an empty text.</returns>
        public static bool Parse<TElement, TArgument>(ReadOnlySpan<char> source, ITypeNameFactory<TElement, TArgument> factory, TArgument factoryArgument, out TElement element)
            => TypeNameParserMethods<TElement, TArgument>.Parse(source, factory, factoryArgument, out element);

        /// <summary>
        /// Parses the type name at the beginning of <paramref name="source"/>.
        /// </summary>
        public static bool Parse<TElement, TArgument>(string source, ITypeNameFactory<TElement, TArgument> factory, TArgument factoryArgument, out TElement element)
            => Parse(source.AsSpan(), factory, factoryArgument, out element);

        /// <summary>
        /// Builds the element of a syntax tree type reference; <c>false</c> for <c>null</c>.
        /// </summary>
        public static bool Parse<TElement, TArgument>(TypeRef tref, ITypeNameFactory<TElement, TArgument> factory, TArgument factoryArgument, out TElement element)
            => TypeRefVisitor<TElement, TArgument>.Parse(tref, factory, factoryArgument, out element);

        /// <summary>
        /// Splits a type name into its items separated by <c>|</c> or <c>,</c> outside brackets and quotes;
        /// items are trimmed, empty items are left out.
        /// </summary>
        public static IEnumerable<string> Split(string typeName)
        {
            if (string.IsNullOrEmpty(typeName))
            {
                yield break;
            }

            int depth = 0, start = 0;
            char quote = '\0';

            for (int i = 0; i <= typeName.Length; i++)
            {
                var c = i < typeName.Length ? typeName[i] : '|';

                if (quote != '\0')
                {
                    if (c == '\\') i++;
                    else if (c == quote) quote = '\0';
                    continue;
                }

                switch (c)
                {
                    case '\'':
                    case '"':
                        quote = c;
                        break;
                    case '<':
                    case '{':
                    case '(':
                    case '[':
                        depth++;
                        break;
                    case '>':
                    case '}':
                    case ')':
                    case ']':
                        depth--;
                        break;
                    case '|':
                    case ',':
                        if (depth <= 0 || i == typeName.Length)
                        {
                            var item = typeName.Substring(start, i - start).Trim();
                            if (item.Length != 0)
                            {
                                yield return item;
                            }

                            start = i + 1;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Whether one of the items of the type name (see <see cref="Split(string)"/>) is <paramref name="name"/>,
        /// ignoring case and a leading <c>?</c> or <c>\</c>.
        /// </summary>
        public static bool TypeNameContains(ReadOnlySpan<char> typeName, string name)
        {
            foreach (var item in Split(typeName.ToString()))
            {
                if (item.AsSpan().TrimStart('?').TrimStart('\\').Equals(name.AsSpan(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
