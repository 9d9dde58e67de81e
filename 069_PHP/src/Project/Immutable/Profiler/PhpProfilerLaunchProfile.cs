/*
 * Describes a profiling launch as a mutable value type, with equality that compares paths
 * case-insensitively and the name and arguments exactly.
 */
using System;
using System.Diagnostics;

namespace PHP.Project.Immutable.Profiler
{
    /// <summary>
    /// PHP selected profile with configuration for profiling.
    /// </summary>
    [DebuggerDisplay("{Name,nq} ...")]
    public struct PhpProfilerLaunchProfile : IEquatable<PhpProfilerLaunchProfile>
    {
        /// <summary>
        /// Display name of profile.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Working directory.
        /// </summary>
        public string WorkingPath { get; set; }

        public string PhpExecutable { get; set; }

        public string PhpArguments { get; set; }

        /// <summary>
        /// Equals and GetHashCode ignore this flag, so profiles that differ only here compare
        /// equal.
        /// </summary>
        public bool IsReadOnly { get; set; }

        public static string DefaultJsonFileName => "profile.json";

        public override string ToString() => Name;

        public bool Equals(PhpProfilerLaunchProfile other)
        {
            // WorkingPath and PhpExecutable ignore case, so C:\Php and c:\php match, while Name
            // and PhpArguments compare ordinally.
            return Name == other.Name &&
                string.Equals(WorkingPath, other.WorkingPath, StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(PhpExecutable, other.PhpExecutable, StringComparison.InvariantCultureIgnoreCase) &&
                PhpArguments == other.PhpArguments;
        }

        public override int GetHashCode()
        {
            // Name is left out, which stays consistent because Equals also requires equal names.
            // Each comparer matches the one Equals uses for that field, and null hashes as empty.
            return StringComparer.Ordinal.GetHashCode(PhpArguments ?? string.Empty)
                   ^ StringComparer.InvariantCultureIgnoreCase.GetHashCode(PhpExecutable ?? string.Empty)
                   ^ StringComparer.InvariantCultureIgnoreCase.GetHashCode(WorkingPath ?? string.Empty);
        }
    }
}
