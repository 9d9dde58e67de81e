using System;
namespace Renvilia.PHP.LanguageServer.Utils
{
    /// <summary>
    /// Callback used by sub path match methods.  Should return true if the
    /// path segment is a match.
    /// </summary>
    public delegate bool SubPathMatchCallback(ReadOnlySpan<char> segment);

    /// <summary>
    /// Creates a exclude matcher that supports glob and sub path checks.
    /// </summary>
    public interface IReadOnlyExcludeCollection
    {
        /// <summary>
        /// Determines if a path is excluded. Also checks nested sub paths.
        /// </summary>
        /// <param name="path">path text</param>
        bool IsExcluded(ReadOnlySpan<char> path);
    }
}
