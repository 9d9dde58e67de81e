using System;
using System.Threading;

namespace Renvilia.PHP.Utilities
{
    /// <summary>
    /// Shares string instances of short, repeated texts such as names. Each table is a fixed-size hash
    /// table where a newer string replaces an older one with the same slot. Tables are pooled:
    /// get one with <see cref="GetInstance"/> and return it with <see cref="Free"/>.
    /// </summary>
    public sealed class StringTable
    {
        /// <summary>
        /// Texts longer than this are not kept.
        /// </summary>
        const int MaxLength = 64;

        const int LocalSize = 2048;   // power of two
        const int SharedSize = 8192;  // power of two

        static readonly ObjectPool<StringTable> s_pool = new ObjectPool<StringTable>(() => new StringTable(), t => Array.Clear(t._entries, 0, t._entries.Length));

        static readonly string[] s_shared = new string[SharedSize];

        readonly string[] _entries = new string[LocalSize];

        StringTable() { }

        /// <summary>
        /// Gets a table from the pool.
        /// </summary>
        public static StringTable GetInstance() => s_pool.Allocate();

        /// <summary>
        /// Empties the table and returns it to the pool.
        /// </summary>
        public void Free() => s_pool.Free(this);

        /// <summary>
        /// Gets the string equal to <paramref name="text"/>, adding it to the table where it is missing.
        /// </summary>
        /// <returns><c>null</c> where the text is too long to be kept.</returns>
        public string Add(ReadOnlySpan<char> text)
        {
            if (text.Length > MaxLength)
            {
                return null;
            }

            var index = Hash(text) & (LocalSize - 1);
            var entry = _entries[index];
            if (entry != null && text.SequenceEqual(entry.AsSpan()))
            {
                return entry;
            }

            var str = AddShared(text) ?? text.ToString();
            _entries[index] = str;
            return str;
        }

        /// <summary>
        /// Gets the string equal to <paramref name="text"/> from the table shared by all threads, adding it
        /// where it is missing.
        /// </summary>
        /// <returns><c>null</c> where the text is too long to be kept.</returns>
        public static string AddShared(ReadOnlySpan<char> text)
        {
            if (text.Length > MaxLength)
            {
                return null;
            }

            var index = Hash(text) & (SharedSize - 1);
            var entry = Volatile.Read(ref s_shared[index]);
            if (entry != null && text.SequenceEqual(entry.AsSpan()))
            {
                return entry;
            }

            var str = text.ToString();
            Volatile.Write(ref s_shared[index], str);
            return str;
        }

        /// <summary>
        /// FNV-1a hash of the characters.
        /// </summary>
        static int Hash(ReadOnlySpan<char> text)
        {
            uint hash = 2166136261;
            foreach (var ch in text)
            {
                hash = unchecked((hash ^ ch) * 16777619);
            }
            return (int)hash;
        }
    }
}
