/*
 * Names the global property key that carries the PHP interpreter path.
 */
namespace PHP.Project
{
    internal static class PhpGlobalProperties
    {
        internal const string InterpreterPath = "PhpExePath";
    }
}
