/*
 * Appends an editor suffix to a context string and returns the suffix it used, turning a null
 * suffix into an empty string.
 */
using Renvilia.IntelliPhp.Context;

#nullable disable

namespace Renvilia.VisualStudio.IntelliPhp
{
    static class Utils
    {
        public static string WithSuffix(this string context, string suffix, out string safeSuffix)
        {
            string result = context;
            // Example: context "foo(" with suffix ")" gives "foo()"; a null suffix leaves "foo("
            // unchanged and gives "" as the suffix.
            safeSuffix = string.Empty;
            if (!string.IsNullOrEmpty(suffix))
            {
                safeSuffix = suffix;
                result = context + suffix;
            }
            return result;
        }
    }
}
