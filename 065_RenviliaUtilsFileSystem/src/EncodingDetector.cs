using System;
using System.Text;

namespace Renvilia.Utils.FileSystem
{
    /// <summary>
    /// Encoding detector detects the encoding of textual content.
    /// </summary>
    public interface IEncodingDetector
    {
        /// <summary>
        /// Determines the encoding of the text represented by the passed bytes. 
        /// </summary>
        /// <param name="content">The byte content with the textual data.</param>
        /// <param name="offset">Offset into the array where the content begins.</param>
        /// <param name="count">Count of the content bytes.</param>
        /// <param name="text">The text content of the file</param>
        /// <param name="defaulEncoding">Default encoding to return in case the real encoding cannot be determined.</param>
        /// <returns>The determined encoding of the text file, or a default encoding
        /// if the encoding cannot be determined.</returns>
        Encoding GetTextEncoding(byte[] content, int offset, int count, out string text, Encoding defaulEncoding = null);
    }

    /// <summary>
    /// Encoding detector that attempts to determine text encoding.
    /// </summary>
    public class EncodingDetector : IEncodingDetector
    {
        /// <summary>
        /// Used when the content is empty and when no detector or caller fallback yields an
        /// encoding.
        /// </summary>
        private static Encoding DefaultEncoding => Encoding.UTF8;

        private EncodingDetector() { }

        Encoding IEncodingDetector.GetTextEncoding(byte[] content, int offset, int count, out string text, Encoding defaulEncoding)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            // Only an empty array returns early; a zero count on a non-empty array still runs the
            // detectors.
            if (content.Length == 0)
            {
                text = string.Empty;
                return DefaultEncoding;
            }

            // Order matters: a byte-order mark wins over UTF-8 validity, and the caller's fallback
            // is only tried when the bytes are not valid UTF-8.
            var encoding =
                EncodingDetectorByPreamble.Instance.GetTextEncoding(content, offset, count, out text, null)
                ?? Utf8Detector.Instance.GetTextEncoding(content, offset, count, out text, null)
                ?? TryNonDefaultEncoding(content, offset, count, out text, defaulEncoding)
                ?? DefaultEncoding;

            // Only the preamble match leaves text null, so decode here; the mark itself is decoded
            // as U+FEFF and trimmed below.
            text ??= encoding.GetString(content, offset, count);

            // Removes every leading U+FEFF or U+200B character, not only the first one.
            text = text.TrimStart(s_utfPreambleChars);

            return encoding;
        }

        static Encoding TryNonDefaultEncoding(byte[] content, int offset, int count, out string text, Encoding enc)
        {
            // A fallback equal to UTF-8 adds nothing, because strict UTF-8 decoding has already
            // failed on these bytes.
            if (enc == null || enc == DefaultEncoding)
            {
                text = null;
                return null;
            }

            try
            {
                // The clone keeps the caller's encoding unchanged while the strict fallback is
                // applied to the copy.
                var strictEncoding = (Encoding)enc.Clone();
                strictEncoding.DecoderFallback = DecoderFallback.ExceptionFallback;   // good to know about encodings deficit
                text = strictEncoding.GetString(content, offset, count);
                // The caller's own instance is returned, not the clone with the exception
                // fallback.
                return enc;
            }
            catch
            {
                text = null;
                return null;
            }
        }

        /// <summary>
        /// Instance of the encoding detector.
        /// </summary>
        public readonly static IEncodingDetector Instance = new EncodingDetector();

        readonly static char[] s_utfPreambleChars = new char[]
        {
            '\uFEFF', //BOM
            '\u200B', //Zero width space
        };
    }
}
