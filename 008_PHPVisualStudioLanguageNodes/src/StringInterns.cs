using System;

namespace Renvilia.PHP.Syntax
{
    /// <summary>
    /// Shared instances of the names that come up in almost every PHP file (type keywords, special class names).
    /// </summary>
    public static class StringInterns
    {
        static readonly string[] s_interns =
        {
            "int", "float", "bool", "string", "array", "object", "mixed", "void", "null", "never",
            "callable", "iterable", "resource", "true", "false", "static", "self", "parent", "this",
            "integer", "boolean", "double", "number", "scalar", "class-string", "list",
            "__construct", "__destruct", "__get", "__set", "__call", "__callStatic", "__invoke", "__toString",
        };

        /// <summary>
        /// Gets the shared instance of <paramref name="value"/> (case-sensitive), or <c>null</c> if it is not one of the well-known names.
        /// </summary>
        public static string TryIntern(ReadOnlySpan<char> value)
        {
            foreach (var s in s_interns)
            {
                if (value.SequenceEqual(s.AsSpan()))
                {
                    return s;
                }
            }

            return null;
        }
    }
}
