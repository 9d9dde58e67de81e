using System.Text;

namespace Renvilia.Utils.FileSystem
{
    internal class Utf8Detector : IEncodingDetector
    {
        private Utf8Detector() { }

        Encoding IEncodingDetector.GetTextEncoding(byte[] content, int offset, int count, out string text, Encoding defaulEncoding)
        {
            // A decoder that throws on invalid bytes turns decoding into a validity check; pure
            // ASCII also passes.
            try
            {
                // Try to decode bytes of supposed Utf-8 encoding. This is slower compared to working
                // with the underlying stream but is the best way to determine if the file is UTF-8.
                text = s_encoding.GetString(content, offset, count);
            }
            catch (DecoderFallbackException)
            {
                // Not decodable as UTF-8 text
                text = null;
                // Every caller passes null, so invalid UTF-8 makes the chain go on to the next
                // step.
                return defaulEncoding;
            }

            // Decodable as UTF-8 text
            return Encoding.UTF8;
        }

        /// <summary>
        /// Does not emit a byte-order mark; a UTF-8 mark in the input is decoded as U+FEFF.
        /// </summary>
        readonly UTF8Encoding s_encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        public static IEncodingDetector Instance = new Utf8Detector();
    }
}
