using System;

namespace Renvilia.PHP.LanguageServer.Project
{
    /// <summary>
    /// Simple version stamp keeping track of a moment in time and
    /// a pseudo version number.
    /// </summary>
    public readonly struct VersionStamp : IComparable<VersionStamp>, IEquatable<VersionStamp>
    {
        /// <summary>
        /// Last modify time of the item or based time.
        /// </summary>
        public DateTime LastModifiedTime { get; }

        /// <summary>
        /// Item version.
        /// </summary>
        public int Version { get; }

        /// <summary>
        /// Create an instance of <see cref="VersionStamp"/>.
        /// </summary>
        /// <param name="lastModifiedTime">Version last modified time.</param>
        /// <param name="version">Version.</param>
        public VersionStamp(DateTime lastModifiedTime, int version = -1)
        {
            // Version defaults to -1, so a stamp created without one sorts before version 0 of the
            // same time.
            LastModifiedTime = lastModifiedTime;
            Version = version;
        }

        /// <summary>
        /// Evaluates and returns true if VersionStamp a is less than VersionStamp b.
        /// </summary>
        /// <param name="a">VersionStamp a.</param>
        /// <param name="b">VersionStamp b.</param>
        public static bool operator <(VersionStamp a, VersionStamp b) { return a.CompareTo(b) < 0; }

        /// <summary>
        /// Evaluates and returns true if VersionStamp a is greater than VersionStamp b.
        /// </summary>
        /// <param name="a">VersionStamp a.</param>
        /// <param name="b">VersionStamp b.</param>
        public static bool operator >(VersionStamp a, VersionStamp b) { return a.CompareTo(b) > 0; }

        /// <summary>
        /// Compares the current instance of <see cref="VersionStamp"/> with another vs.
        /// </summary>
        /// <param name="obj">vs.</param>
        public int CompareTo(VersionStamp obj)
        {
            // Time decides first and Version only breaks ties. For example, (10:00, 5) is less
            // than (10:01, 1), and (10:00, 1) is less than (10:00, 2).
            int timeDiff = this.LastModifiedTime.CompareTo(obj.LastModifiedTime);
            if (timeDiff == 0)
            {
                // Returns the difference of the versions, so only the sign of the result is
                // meaningful.
                return this.Version - obj.Version;
            }
            else
            {
                return timeDiff;
            }
        }

        /// <inheritdoc/>
        public override bool Equals(object? obj)
        {
            if (obj is VersionStamp)
            {
                VersionStamp objToCompare = (VersionStamp)obj;

                return this.Equals(objToCompare);
            }
            else
            {
                return false;
            }
        }

        /// <inheritdoc/>
        public override int GetHashCode()
        {
            // Combines the same two fields that Equals compares, so equal stamps always hash
            // equally.
            return this.LastModifiedTime.GetHashCode() ^ this.Version;
        }

        /// <summary>
        /// Check if this instance and another vs are equals.
        /// </summary>
        /// <param name="other">vs.</param>
        public bool Equals(VersionStamp other)
        {
            // DateTime equality compares ticks only, so times with equal ticks but a different
            // Kind count as equal.
            return this.LastModifiedTime == other.LastModifiedTime && this.Version == other.Version;
        }
    }
}
