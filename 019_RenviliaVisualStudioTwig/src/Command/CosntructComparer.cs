/*
 * Compares construct names without regard to case; hashing the invariant lowercase form gives
 * names that differ only in case the same hash.
 */
using System;
using System.Collections.Generic;

namespace Renvilia.VisualStudio.Twig.Command
{
    /// <summary>
    /// Case-insensitive comparer of construct names.
    /// </summary>
    internal class CosntructComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y) { return x.Equals(y, StringComparison.InvariantCultureIgnoreCase); }
        public int GetHashCode(string obj) { return obj.ToLowerInvariant().GetHashCode(); }
    }
}
