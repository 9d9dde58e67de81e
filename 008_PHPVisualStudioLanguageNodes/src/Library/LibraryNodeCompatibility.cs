using System;
using System.Diagnostics;
using Renvilia.PHP.Manual.Model;

namespace PHP.VisualStudio.Language.Nodes.Library
{
    /// <summary>
    /// Provides compatibility extensions for <see cref="ILibraryNodeCompatibility"/>.
    /// </summary>
    static class LibraryNodeCompatibilityExtensions
    {
        /// <summary>
        /// Resolves whether the node is available in the specific PHP version.
        /// Note: Null value and range Any means available.
        /// </summary>
        public static bool IsAvailableInVersion(this ILibraryNodeCompatibility compatibility, int major, int minor)
        {
            return compatibility == null || compatibility.Availability.Includes(major, minor);
        }

        /// <summary>
        /// Resolves whether the node is deprecated in the specific PHP version, i.e. any version higher or equal <paramref name="major"/>, <paramref name="minor"/>.
        /// </summary>
        public static bool IsDeprecatedInVersion(this ILibraryNodeCompatibility compatibility, int major, int minor)
        {
            // Deprecated when DeprecatedFrom is at or below the given version. For example,
            // deprecation from 7.4 makes 8.0 deprecated but not 7.3. A null compatibility or Any
            // is never deprecated.
            return compatibility != null && !compatibility.DeprecatedFrom.IsAny && compatibility.DeprecatedFrom.CompareTo(major, minor) <= 0;
        }
    }

    /// <summary>
    /// Describes PHP version range where particular library node is supported or deprecated.
    /// </summary>
    [DebuggerDisplay("Available: {Availability}, Deprecated: {DeprecatedFrom}")]
    sealed class LibraryNodeCompatibility : ILibraryNodeCompatibility
    {
        /// <summary>
        /// Carries no information, since both parts are Any.
        /// </summary>
        internal static readonly LibraryNodeCompatibility AnySingleton = new LibraryNodeCompatibility(VersionRange.Any, VersionPrefix.Any);

        /// <summary>
        /// Creates a <see cref="LibraryNodeCompatibility"/> instance container compatibility information or <c>null</c> if both values are <c>Any</c>.
        /// </summary>
        public static LibraryNodeCompatibility TryCreate(VersionRange availableIn, VersionPrefix deprecatedFrom)
        {
            // Null stands for "any version", which saves an object per node. IsAvailableInVersion
            // treats null as available.
            return (availableIn.IsAny && deprecatedFrom.IsAny) ? null : new LibraryNodeCompatibility(availableIn, deprecatedFrom);
        }

        /// <summary>
        /// Tries creates information from <see cref="CompatibilityInfo"/>,
        /// <c>null</c> values are substituted by <paramref name="parent"/>.
        /// </summary>
        public static LibraryNodeCompatibility TryCreate(CompatibilityInfo info, LibraryNodeCompatibility parent = null)
        {
            // Each field that is missing from info falls back to the parent's value, then to Any.
            // For example, a parent with 5.6-7.4 and an info with only DeprecatedFrom 7.2 gives
            // 5.6-7.4, deprecated from 7.2.
            return (info == null || !info.HasValue)
                ? parent
                : TryCreate(
                    (info.AvailableVersionRange != null) ? VersionRange.Parse(info.AvailableVersionRange.AsSpan()) : (parent?.Availability ?? VersionRange.Any),
                    (info.DeprecatedFrom != null) ? VersionPrefix.Parse(info.DeprecatedFrom.AsSpan()) : parent?.DeprecatedFrom ?? VersionPrefix.Any);
        }

        public LibraryNodeCompatibility(VersionRange availableIn, VersionPrefix deprecatedFrom)
        {
            Availability = availableIn;
            DeprecatedFrom = deprecatedFrom;
        }

        public VersionRange Availability { get; }

        public VersionPrefix DeprecatedFrom { get; }

        /// <summary>
        /// A range of PHP language versions.
        /// </summary>
        public struct VersionRange
        {
            public VersionPrefix MinVersion { get; }

            public VersionPrefix MaxVersion { get; }

            public bool IsAny => MinVersion.IsAny && MaxVersion.IsAny;

            public static VersionRange Any => new VersionRange(VersionPrefix.Any, VersionPrefix.Any);

            public VersionRange(VersionPrefix min, VersionPrefix max)
            {
                MinVersion = min;
                MaxVersion = max;
            }

            public static VersionRange Parse(ReadOnlySpan<char> text)
            {
                // Text without a dash uses the same prefix as both bounds. For example, "7" gives
                // 7.*-7.*, which covers every 7.x.
                var dash = text.IndexOf('-');
                return dash < 0
                    ? new VersionRange(VersionPrefix.Parse(text), VersionPrefix.Parse(text))
                    : new VersionRange(VersionPrefix.Parse(text.Slice(0, dash)), VersionPrefix.Parse(text.Slice(dash + 1)));
            }

            public override string ToString()
            {
                return IsAny ? "*" : $"{MinVersion}-{MaxVersion}";
            }

            public bool Includes(int major, int minor = -1)
            {
                // Both bounds are inclusive. An Any bound compares as equal, so it never excludes
                // a version.
                return MinVersion.CompareTo(major, minor) <= 0 && MaxVersion.CompareTo(major, minor) >= 0;
            }
        }

        /// <summary>
        /// Variable length version prefix.
        /// Prefix "*" acts as an infinity - corresponds to a range
        /// from -infinity to +infinity, both limits included.
        /// </summary>
        public readonly struct VersionPrefix : IComparable<VersionPrefix>, IEquatable<VersionPrefix>
        {
            public readonly int Major;

            public readonly int Minor;

            /// <summary>
            /// A negative Major marks infinity. Minor of -1 alone only means the minor part is
            /// open.
            /// </summary>
            public bool IsAny => Major < 0;

            public VersionPrefix(int major, int minor = -1)
            {
                Major = major;
                Minor = minor;
            }

            public override string ToString()
            {
                if (IsAny) return "*";

                string str = Major.ToString();
                // A missing minor is printed as a wildcard. For example, (8,-1) prints "8.*".
                str += (Minor >= 0) ? $".{Minor}" : ".*";

                return str;
            }

            public static VersionPrefix Any => new VersionPrefix(-1, -1);

            /// <summary>
            /// Creates a <see cref="Version"/> from <see cref="Major"/> and <see cref="Minor"/>. <c>null</c> if <see cref="IsAny"/> is <c>true</c>.
            /// </summary>
            public Version ToVersion()
            {
                // A missing minor becomes 0. For example, 8.* gives Version 8.0.
                return IsAny ? null : new Version(Major, (Minor >= 0) ? Minor : 0);
            }

            public static VersionPrefix Parse(ReadOnlySpan<char> text)
            {
                // Empty text, or text starting with '*', gives Any. Text without leading digits
                // also gives Any.
                if (!text.IsEmpty && text[0] != '*')
                {
                    int j = 0;
                    if (rw(text, ref j, out var major))
                    {
                        if (j < text.Length)
                        {
                            // Any character after the major other than '.' is ignored, leaving
                            // just the major. For example, "8x" gives 8.*, and "8." also gives
                            // 8.*.
                            if (text[j++] == '.')
                            {
                                if (rw(text, ref j, out var minor))
                                {
                                    return new VersionPrefix(major, minor);// major.minor
                                }
                            }
                        }

                        return new VersionPrefix(major);// just major
                    }
                }

                return Any; // any .*
            }

            public static bool operator <=(VersionPrefix a, VersionPrefix b) => a.CompareTo(b) <= 0;

            public static bool operator >=(VersionPrefix a, VersionPrefix b) => a.CompareTo(b) >= 0;

            /// <summary>
            /// Equality here goes through CompareTo, so Any == anything and 8.* == 8.1. Equals(),
            /// by contrast, compares both fields exactly.
            /// </summary>
            public static bool operator ==(VersionPrefix a, VersionPrefix b) => a.CompareTo(b) == 0;

            public static bool operator !=(VersionPrefix a, VersionPrefix b) => a.CompareTo(b) != 0;

            public override int GetHashCode() => Major * 100 + Minor;

            public override bool Equals(object obj) => (obj is VersionPrefix prefix) && Equals(prefix);

            public bool Equals(VersionPrefix other) => Major == other.Major && Minor == other.Minor;

            /// <summary>
            /// Compares version prefixes. Treats infinity as equals to any value.
            /// Missing <paramref name="minor"/> minor is treated as equal to infinity.
            /// </summary>
            public int CompareTo(int major, int minor = -1)
            {
                // A negative major on either side is infinity and equals everything.
                if (major < 0 || Major < 0) return 0;

                int result = Major - major;
                // Minor counts only when both sides have one. For example, 8.* compared with 8.1
                // gives 0.
                if (result == 0 && minor >= 0 && Minor >= 0) result = Minor - minor;

                return result;
            }

            /// <inheritdoc cref="CompareTo(int, int)"/>
            public int CompareTo(VersionPrefix other) => CompareTo(other.Major, other.Minor);

            /// <summary>
            /// Reads a run of ASCII digits from j and moves j past them. Returns false when there
            /// are none. Very long runs overflow int silently.
            /// </summary>
            internal static bool rw(ReadOnlySpan<char> str, ref int j, out int value)
            {
                value = 0;
                int len = 0;
                while (j < str.Length)
                {
                    char c = str[j];
                    if (c >= '0' && c <= '9')
                    {
                        value = (value * 10) + (c - '0');
                        len++;
                        j++;
                    }
                    else
                    {
                        break;
                    }
                }

                return len > 0;
            }
        }
    }
}
