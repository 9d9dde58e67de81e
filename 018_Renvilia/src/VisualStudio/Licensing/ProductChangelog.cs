/*
 * Exposes the package release date, taken from the assembly build date, for the fallback-date and
 * trial checks.
 */
using System;

namespace Renvilia.VisualStudio.Licensing
{
    internal static class ProductChangelog
    {
        public static DateTime PackageReleaseDate => AssemblyVersionInfo.BuildDate;
    }
}
