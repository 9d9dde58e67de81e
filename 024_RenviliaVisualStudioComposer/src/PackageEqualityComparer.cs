/*
 * Packages count as equal when version, flags and case-insensitive name all match, and get a
 * matching hash for sets and dictionary keys.
 */
using System;
using System.Collections.Generic;
using Renvilia.PHP.Composer;

namespace Renvilia.VisualStudio.Composer
{
    public sealed class PackageEqualityComparer : IEqualityComparer<IPackage>
    {
        /// <summary>
        /// The constructor is private, so callers share this single instance.
        /// </summary>
        internal static readonly PackageEqualityComparer Instance = new PackageEqualityComparer();

        private PackageEqualityComparer() { }

        bool IEqualityComparer<IPackage>.Equals(IPackage x, IPackage y)
        {
            return x.Version == y.Version &&
                x.Flags == y.Flags &&
                string.Equals(x.Name, y.Name, StringComparison.OrdinalIgnoreCase);
        }

        int IEqualityComparer<IPackage>.GetHashCode(IPackage p)
        {
            // Flags are left out of the hash, so packages differing only in flags share a hash
            // code but still compare unequal.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(p.Name) ^ p.Version.ToString().GetHashCode();
        }
    }
}
