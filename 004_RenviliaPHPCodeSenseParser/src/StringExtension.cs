/*
 * Tests whether a character span ends with a given character; empty spans yield false.
 */
using System;

namespace Renvilia.PHP.CodeSense.Parser
{
    internal static class StringExtension
    {
        public static bool EndsWith(this ReadOnlySpan<char> text, char character)
        {
            return text.Length > 0 && text[text.Length - 1] == character;
        }
    }
}
