/*
 * Represents a file with no conventions: every lookup fails with a null value and IsEmpty is
 * always true, while FullPath keeps the required non-null path.
 */
using System;

namespace Renvilia.Utils.EditorConfig
{
    /// <summary>
    /// Context with no conventions.
    /// </summary>
    internal sealed class EmptyContext : IConventionContext
    {
        public string FullPath { get; }

        public EmptyContext(string fullPath)
        {
            FullPath = fullPath ?? throw new ArgumentNullException(nameof(fullPath));
        }

        bool IConventionContext.TryGetConvention(string name, out string value)
        {
            value = null;
            return false;
        }

        public bool IsEmpty => true;
    }
}
