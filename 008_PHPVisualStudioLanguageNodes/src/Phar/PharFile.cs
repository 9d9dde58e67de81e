using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Renvilia.PHP.Phar
{
    /// <summary>
    /// A PHP Archive (.phar) in the phar file format: the PHP stub ending with <c>__HALT_COMPILER();</c>,
    /// the manifest and the contents of the entries.
    /// </summary>
    public sealed class PharFile
    {
        const string HaltCompiler = "__HALT_COMPILER();";

        /// <summary>Entry flag: the content is compressed with zlib (raw deflate).</summary>
        const uint EntryCompressedZlib = 0x00001000;

        /// <summary>Entry flag: the content is compressed with bzip2.</summary>
        const uint EntryCompressedBzip2 = 0x00002000;

        /// <summary>
        /// Path of the archive.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        /// PHP code of the stub, up to and including <c>__HALT_COMPILER();</c>.
        /// </summary>
        public string StubCode { get; }

        /// <summary>
        /// The archive's manifest.
        /// </summary>
        public PharManifest Manifest { get; }

        PharFile(string fileName, string stubCode, PharManifest manifest)
        {
            FileName = fileName;
            StubCode = stubCode;
            Manifest = manifest;
        }

        /// <summary>
        /// Reads the archive at given path.
        /// </summary>
        public static PharFile OpenPharFile(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            {
                return OpenPharFile(stream, fileName);
            }
        }

        /// <summary>
        /// Reads the archive from a stream.
        /// </summary>
        /// <param name="content">The archive content.</param>
        /// <param name="fileName">Path of the archive.</param>
        public static PharFile OpenPharFile(Stream content, string fileName)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));

            byte[] data;
            using (var ms = new MemoryStream())
            {
                content.CopyTo(ms);
                data = ms.ToArray();
            }

            // the stub ends with __HALT_COMPILER();
            int halt = IndexOf(data, Encoding.ASCII.GetBytes(HaltCompiler));
            if (halt < 0) throw new InvalidDataException("Not a phar archive: __HALT_COMPILER(); not found.");

            int offset = halt + HaltCompiler.Length;
            var stub = Encoding.UTF8.GetString(data, 0, offset);

            // optional " ?>" or "\n?>", followed by an optional "\n" or "\r\n"
            if (offset + 3 <= data.Length && (data[offset] == ' ' || data[offset] == '\n') && data[offset + 1] == '?' && data[offset + 2] == '>')
            {
                offset += 3;
                if (offset < data.Length && data[offset] == '\r')
                {
                    if (offset + 1 >= data.Length || data[offset + 1] != '\n') throw new InvalidDataException("Malformed phar stub.");
                    offset++;
                }

                if (offset < data.Length && data[offset] == '\n')
                {
                    offset++;
                }
            }

            var reader = new Reader(data, offset);
            var manifestLength = reader.UInt32();
            var manifestEnd = reader.Position + manifestLength;
            if (manifestEnd > data.Length) throw new InvalidDataException("Truncated phar manifest.");

            var count = reader.UInt32();
            reader.Skip(2);    // API version
            reader.Skip(4);    // global flags
            reader.Skip((int)reader.UInt32());    // alias
            reader.Skip((int)reader.UInt32());    // metadata

            var headers = new List<(string name, uint size, uint compressedSize, uint flags)>();
            for (uint i = 0; i < count; i++)
            {
                var nameLength = (int)reader.UInt32();
                var name = reader.String(nameLength);
                var size = reader.UInt32();
                reader.Skip(4);    // timestamp
                var compressedSize = reader.UInt32();
                reader.Skip(4);    // CRC32
                var flags = reader.UInt32();
                reader.Skip((int)reader.UInt32());    // metadata
                headers.Add((name, size, compressedSize, flags));
            }

            if (reader.Position > manifestEnd) throw new InvalidDataException("Malformed phar manifest.");

            // the contents follow the manifest, in the order of the manifest entries
            var entries = new Dictionary<string, PharEntry>(StringComparer.Ordinal);
            long position = manifestEnd;
            foreach (var (name, size, compressedSize, flags) in headers)
            {
                if (position + compressedSize > data.Length) throw new InvalidDataException("Truncated phar entry: " + name);

                string code = null;
                if ((flags & EntryCompressedZlib) != 0)
                {
                    using (var deflate = new DeflateStream(new MemoryStream(data, (int)position, (int)compressedSize), CompressionMode.Decompress))
                    using (var text = new StreamReader(deflate, Encoding.UTF8))
                    {
                        code = text.ReadToEnd();
                    }
                }
                else if ((flags & EntryCompressedBzip2) == 0)
                {
                    code = Encoding.UTF8.GetString(data, (int)position, (int)compressedSize);
                }
                // bzip2 content is not decompressed, the entry has no code

                entries[name] = new PharEntry(name, code);
                position += compressedSize;
            }

            return new PharFile(fileName, stub, new PharManifest(entries));
        }

        static int IndexOf(byte[] data, byte[] pattern)
        {
            for (int i = 0; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }

            return -1;
        }

        /// <summary>
        /// Reads the little-endian fields of the manifest.
        /// </summary>
        sealed class Reader
        {
            readonly byte[] _data;

            public long Position { get; private set; }

            public Reader(byte[] data, long position)
            {
                _data = data;
                Position = position;
            }

            void Ensure(long count)
            {
                if (count < 0 || Position + count > _data.Length) throw new InvalidDataException("Truncated phar manifest.");
            }

            public uint UInt32()
            {
                Ensure(4);
                var p = (int)Position;
                Position += 4;
                return (uint)(_data[p] | _data[p + 1] << 8 | _data[p + 2] << 16 | _data[p + 3] << 24);
            }

            public string String(int length)
            {
                Ensure(length);
                var value = Encoding.UTF8.GetString(_data, (int)Position, length);
                Position += length;
                return value;
            }

            public void Skip(int count)
            {
                Ensure(count);
                Position += count;
            }
        }
    }

    /// <summary>
    /// The manifest of a <see cref="PharFile"/>.
    /// </summary>
    public sealed class PharManifest
    {
        /// <summary>
        /// Entries by their path within the archive.
        /// </summary>
        public IReadOnlyDictionary<string, PharEntry> Entries { get; }

        internal PharManifest(IReadOnlyDictionary<string, PharEntry> entries)
        {
            Entries = entries;
        }
    }

    /// <summary>
    /// A file or a directory within a <see cref="PharFile"/>.
    /// </summary>
    public sealed class PharEntry
    {
        /// <summary>
        /// Path within the archive, directories end with '/'.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Content of the file, <c>null</c> when it could not be read.
        /// </summary>
        public string Code { get; }

        /// <summary>
        /// Whether the entry is a file (not a directory).
        /// </summary>
        public bool IsFile => !Name.EndsWith("/", StringComparison.Ordinal);

        internal PharEntry(string name, string code)
        {
            Name = name;
            Code = code;
        }
    }
}
