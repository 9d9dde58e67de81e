/*
 * Compares nodes first by kind and then by name, ignoring case with an ordinal comparison. One
 * singleton serves as both equality comparer and ordering. Two nodes are equal when they are the
 * same reference, or when they share a kind and their names match case-insensitively. The hash
 * mixes the case-insensitive name hash with the kind, so equal nodes hash alike.
 */
using Renvilia.PHP.Nodes;
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Helpers
{
    /// <summary>
    /// A comparer used for comparing two node instances. The function is type specific:
    /// if the type matches, case-insensitive name is used for comparison.
    /// </summary>
    public sealed class NodeComparer : IEqualityComparer<INode>, IComparer<INode>
    {
        /// <summary>
        /// Gets a singleton instance of the comparer.
        /// </summary>
        public static readonly NodeComparer Singleton = new NodeComparer();

        private NodeComparer()
        {

        }

        #region IEqualityComparer implementation

        public bool Equals(INode x, INode y) => EqualsImpl(x, y);

        public int GetHashCode(INode obj) => GetHashCodeImpl(obj);

        #endregion

        #region IComparer implementation

        public int Compare(INode x, INode y) => CompareImpl(x, y);

        #endregion

        #region Real implementation
        public static bool EqualsImpl(INode x, INode y)
        {
            if (x == y) return true;
            if (x == null || y == null) return false;
            // Nodes with equal names but different kinds stay distinct.
            if (x.Kind != y.Kind) return false;
            return EqualsImpl(x, y.Name);
        }

        public static int GetHashCodeImpl(INode obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name) ^ (int)obj.Kind;

        public static int CompareImpl(INode x, INode y)
        {
            // Equal nodes, including two nulls, yield zero here. Past this point at most one side
            // is null, and a null sorts first.
            if (EqualsImpl(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return +1;

            // both of them are not null
            var xkind = x.Kind;
            var ykind = y.Kind;
            if (xkind == ykind)
                return string.Compare(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
            else
                return xkind - ykind;
        }

        #endregion

        #region Additional useful implementations
        public static bool EqualsImpl(INode x, string name) => EqualsImpl(x.Name, name);

        public static bool EqualsImpl(string x, string y)
        {
            if (x == y) return true;
            if (x == null || y == null) return false;
            // Strings of different length never match under ordinal ignore-case, so this settles
            // inequality before the per-character comparison.
            if (x.Length != y.Length) return false; // cheap
            return x.Equals(y, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
