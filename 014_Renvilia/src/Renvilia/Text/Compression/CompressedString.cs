using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Renvilia.Text.Compression
{
    /// <summary>
    /// A string kept either as it is or as deflated UTF-8 bytes, to save memory on long texts that are rarely read.
    /// </summary>
    public readonly struct CompressedString
    {
        /// <summary>
        /// Either the <see cref="string"/> itself, or its deflated UTF-8 bytes; <c>null</c> for an empty string.
        /// </summary>
        readonly object _data;

        CompressedString(object data)
        {
            _data = data;
        }

        /// <summary>
        /// Whether the string is <c>null</c> or empty.
        /// </summary>
        public bool IsEmpty => _data == null;

        /// <summary>
        /// Keeps <paramref name="text"/>, compressed unless <paramref name="uncompressed"/> is set.
        /// </summary>
        /// <param name="text">The text, may be <c>null</c>.</param>
        /// <param name="uncompressed">Keep the text as it is (short texts do not gain from compression).</param>
        public static CompressedString Create(string text, bool uncompressed = false)
        {
            if (string.IsNullOrEmpty(text))
            {
                return default;
            }

            if (uncompressed)
            {
                return new CompressedString(text);
            }

            using (var stream = new MemoryStream())
            {
                using (var deflate = new DeflateStream(stream, CompressionLevel.Fastest, leaveOpen: true))
                {
                    var bytes = Encoding.UTF8.GetBytes(text);
                    deflate.Write(bytes, 0, bytes.Length);
                }

                return new CompressedString(stream.ToArray());
            }
        }

        /// <summary>
        /// Gets the text, an empty string for an empty one.
        /// </summary>
        public override string ToString()
        {
            switch (_data)
            {
                case string str:
                    return str;
                case byte[] bytes:
                    using (var deflate = new DeflateStream(new MemoryStream(bytes), CompressionMode.Decompress))
                    using (var reader = new StreamReader(deflate, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                default:
                    return string.Empty;
            }
        }
    }
}
