using System;

namespace Renvilia.Utils.FileSystem
{
    sealed class EncodingDetectorByPreamble : IEncodingDetector
    {
        public static readonly IEncodingDetector Instance = new EncodingDetectorByPreamble();

        /// <summary>
        /// Order matters: the UTF-16 LE mark FF FE is a prefix of the UTF-32 LE mark FF FE 00 00,
        /// so UTF-32 is checked before Unicode.
        /// </summary>
        readonly System.Text.Encoding[] s_encodings = new[] { System.Text.Encoding.UTF8, System.Text.Encoding.UTF32, System.Text.Encoding.Unicode, System.Text.Encoding.BigEndianUnicode };

        private EncodingDetectorByPreamble() { }

        System.Text.Encoding IEncodingDetector.GetTextEncoding(byte[] content, int offset, int count, out string text, System.Text.Encoding defaulEncoding)
        {
            text = null;

            if (content != null)
            {
                // Optimization: use Span to avoid multiple array rangechecks of the specified indices
#pragma warning disable CA1825
                var bytes = content.AsSpan(offset, count);
#pragma warning restore CA1825

                // try detect encoding with specified preambles
                foreach (var enc in s_encodings)
                {
                    // With this order, FF FE 00 00 returns UTF32 because that check comes before
                    // Unicode.
                    if (PreambleMatches(enc.GetPreamble(), bytes))
                    {
                        return enc;
                    }
                }

                // UTF-32 big endian preamble
                if (bytes.Length >= 4 && bytes[0] == 0x00 && bytes[1] == 0x00 && bytes[2] == 0xFE && bytes[3] == 0xFF)
                {
                    // UTF32 big endian has no static property, so it is fetched by code page
                    // number.
                    return System.Text.Encoding.GetEncoding(12001);  // UTF32BE
                }
            }

            // nothing was detected
            return defaulEncoding;
        }

        private static bool PreambleMatches(byte[] preamble, ReadOnlySpan<byte> content)
        {
            // An empty preamble or content shorter than the preamble never matches.
            if (preamble != null && preamble.Length > 0 && preamble.Length <= content.Length)
            {
                for (int i = 0; i < preamble.Length; i++)
                    if (preamble[i] != content[i])
                        return false;

                return true;
            }

            return false;
        }
    }
}
