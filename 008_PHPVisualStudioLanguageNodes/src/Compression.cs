using System;
using System.Collections.Generic;
using System.Text;

namespace Renvilia.Text.Compression
{
    /// <summary>
    /// Refers to a string stored in an <see cref="ICompressedStringPool"/>. The default token refers to no string.
    /// </summary>
    public readonly struct CompressedStringToken : IEquatable<CompressedStringToken>
    {
        /// <summary>Index of the string in its pool plus one; 0 for the default token.</summary>
        internal readonly int Id;

        internal CompressedStringToken(int id) { Id = id; }

        public bool IsDefault => Id == 0;

        public bool Equals(CompressedStringToken other) => Id == other.Id;

        public override bool Equals(object obj) => obj is CompressedStringToken t && Equals(t);

        public override int GetHashCode() => Id;
    }

    /// <summary>
    /// Strings stored compactly, read back by their token.
    /// </summary>
    public interface ICompressedStringPool
    {
        /// <summary>
        /// Gets the string of <paramref name="token"/>; <c>false</c> for the default token or a token of another pool.
        /// </summary>
        bool TryGetString(CompressedStringToken token, out string value);
    }

    /// <summary>
    /// Pools that store each string as a list of its parts split at a separator char, each distinct part stored once.
    /// </summary>
    public static class PackedStringPool
    {
        /// <summary>
        /// A pool to which strings can be added; <see cref="Build"/> makes the read-only pool of the same strings.
        /// </summary>
        public class CharSeparatedPoolBuilder : ICompressedStringPool
        {
            readonly char _separator;
            readonly Dictionary<string, int> _partIds = new Dictionary<string, int>(StringComparer.Ordinal);
            readonly List<string> _parts = new List<string>();
            readonly List<int[]> _entries = new List<int[]>();

            public CharSeparatedPoolBuilder(char separator)
            {
                _separator = separator;
            }

            /// <summary>
            /// Adds <paramref name="value"/> and gets its token.
            /// </summary>
            public CompressedStringToken AddString(ReadOnlySpan<char> value)
            {
                var ids = new List<int>();
                for (; ; )
                {
                    var sep = value.IndexOf(_separator);
                    var part = (sep < 0 ? value : value.Slice(0, sep)).ToString();
                    if (!_partIds.TryGetValue(part, out var id))
                    {
                        _partIds[part] = id = _parts.Count;
                        _parts.Add(part);
                    }

                    ids.Add(id);

                    if (sep < 0) break;
                    value = value.Slice(sep + 1);
                }

                lock (_entries)
                {
                    _entries.Add(ids.ToArray());
                    return new CompressedStringToken(_entries.Count);
                }
            }

            public bool TryGetString(CompressedStringToken token, out string value) => Pool.TryGetString(_separator, _parts, _entries, token, out value);

            /// <summary>
            /// Gets the read-only pool of the strings added so far; their tokens stay valid in it.
            /// </summary>
            public ICompressedStringPool Build() => new Pool(_separator, _parts.ToArray(), _entries.ToArray());
        }

        /// <summary>
        /// Builder of a pool of URIs, split at '/'.
        /// </summary>
        public sealed class UriPoolBuilder : CharSeparatedPoolBuilder
        {
            public UriPoolBuilder() : base('/') { }
        }

        sealed class Pool : ICompressedStringPool
        {
            readonly char _separator;
            readonly string[] _parts;
            readonly int[][] _entries;

            public Pool(char separator, string[] parts, int[][] entries)
            {
                _separator = separator;
                _parts = parts;
                _entries = entries;
            }

            public bool TryGetString(CompressedStringToken token, out string value) => TryGetString(_separator, _parts, _entries, token, out value);

            internal static bool TryGetString(char separator, IReadOnlyList<string> parts, IReadOnlyList<int[]> entries, CompressedStringToken token, out string value)
            {
                if (token.Id <= 0 || token.Id > entries.Count)
                {
                    value = null;
                    return false;
                }

                var ids = entries[token.Id - 1];
                var sb = new StringBuilder();
                for (int i = 0; i < ids.Length; i++)
                {
                    if (i != 0) sb.Append(separator);
                    sb.Append(parts[ids[i]]);
                }

                value = sb.ToString();
                return true;
            }
        }
    }
}
