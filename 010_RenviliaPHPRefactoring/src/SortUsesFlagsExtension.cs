/*
 * Tests whether the CaseSensitive bit is set in a SortUsesFlags value.
 */
using Renvilia.PHP.Refactoring.CodeActions;

namespace Renvilia.PHP.Refactoring
{
    static class SortUsesFlagsExtension
    {
        public static bool IsCaseSensitive(this SortUsesFlags flags) => (flags & SortUsesFlags.CaseSensitive) != 0;
    }
}
