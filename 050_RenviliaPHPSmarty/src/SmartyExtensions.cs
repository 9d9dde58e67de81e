/*
 * Character-by-character test of whether a string occurs at a given position, where an
 * out-of-range position or an overrun of the text gives false.
 */
namespace Renvilia.PHP.Smarty
{
    internal static class SmartyExtensions
    {
        public static bool ContainsAt(this string text, string match, int position)
        {
            var result = position >= 0 && position < text.Length && !(position + match.Length > text.Length);

            for (var index = 0; index < match.Length && result; result &= text[position + index] == match[index], index++);

            return result;
        }
    }
}
