/*
 * Adds an in-place trim of trailing white space to StringBuilder.
 */
using System.Text;

namespace Renvilia.PHP.Refactoring
{
    internal static class StringBuilderExtensions
    {
        /// <summary>
        /// Removes trailing white-space characters; returns the same builder.
        /// </summary>
        public static StringBuilder TrimEnd(this StringBuilder builder)
        {
            int length = builder.Length;
            // Scans back from the end and then sets Length once, so "ab \n" becomes "ab" and a
            // builder holding only white space becomes empty.
            while (length > 0 && char.IsWhiteSpace(builder[length - 1]))
            {
                length--;
            }

            builder.Length = length;
            return builder;
        }
    }
}
