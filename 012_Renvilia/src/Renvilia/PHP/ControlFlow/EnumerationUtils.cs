using System.Collections.Generic;

namespace Renvilia.PHP.ControlFlow
{
    /// <summary>
    /// Helpers for arrays and enumerations.
    /// </summary>
    internal static class EnumerationUtils
    {
        /// <summary>Whether the arrays have equal items in the same order (two <c>null</c> arrays are equal).</summary>
        public static bool ArrayValueEquals<T>(T[] a, T[] b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (a == null || b == null || a.Length != b.Length)
            {
                return false;
            }

            var comparer = EqualityComparer<T>.Default;
            for (int i = 0; i < a.Length; i++)
            {
                if (!comparer.Equals(a[i], b[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
