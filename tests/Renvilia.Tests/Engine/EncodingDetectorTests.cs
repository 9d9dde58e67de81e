/*
 * Checks how EncodingDetector picks an encoding for a byte range and decodes it. Byte-order marks
 * are recognised and left out of the text, and UTF-32 is told apart from UTF-16. Invalid UTF-8
 * falls back to the caller's encoding, or to UTF-8 when none is given, and empty input yields
 * UTF-8 and "". A small extension builds the marked byte arrays.
 */
using System.Text;
using Renvilia.Utils.FileSystem;
using Xunit;

namespace Renvilia.Tests.Engine
{
    public class EncodingDetectorTests
    {
        /// <summary>
        /// Passes the whole array as the range, with offset 0 and the full length, and a null
        /// fallback unless one is given.
        /// </summary>
        static Encoding Detect(byte[] bytes, out string text, Encoding fallback = null)
            => EncodingDetector.Instance.GetTextEncoding(bytes, 0, bytes.Length, out text, fallback);

        [Fact]
        public void TellsUtf8WithAndWithoutBomFromUtf16()
        {
            var withBom = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("<?php echo 'é';"));
            var bom = Detect(withBom, out var bomText);
            Assert.Equal(Encoding.UTF8, bom);
            Assert.Equal("<?php echo 'é';", bomText); // the mark is not part of the text

            var plain = Detect(Encoding.UTF8.GetBytes("<?php echo 'é';"), out var plainText);
            Assert.Equal(Encoding.UTF8, plain);
            Assert.Equal("<?php echo 'é';", plainText);

            var utf16 = Detect(new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("<?php")), out var utf16Text);
            // The encoding is compared by WebName, not by instance.
            Assert.Equal(Encoding.Unicode.WebName, utf16.WebName);
            Assert.Equal("<?php", utf16Text);
        }

        [Fact]
        public void Utf32MarkIsNotTakenForTheUtf16One()
        {
            // The UTF-32 little-endian mark begins with the same two bytes as the UTF-16 one, so
            // this case requires the longer mark to be checked.
            var utf32 = Detect(Encoding.UTF32.GetPreamble().Concat(Encoding.UTF32.GetBytes("<?php")), out var text);
            Assert.Equal(Encoding.UTF32.WebName, utf32.WebName);
            Assert.Equal("<?php", text);
        }

        [Fact]
        public void InvalidUtf8FallsBackToTheCallersEncodingOrUtf8()
        {
            // Registering the code-pages provider makes Windows-1252 available through
            // Encoding.GetEncoding.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var latin = Encoding.GetEncoding(1252);
            var bytes = new byte[] { 0x63, 0x61, 0x66, 0xE9 }; // "café" in Windows-1252

            // The lone 0xE9 is not valid UTF-8, so the detector returns the very fallback instance
            // passed in and decodes the bytes with it.
            Assert.Same(latin, Detect(bytes, out var text, latin));
            Assert.Equal("café", text);
            Assert.Equal(Encoding.UTF8, Detect(bytes, out _));
            // An empty range still yields UTF-8 and an empty string.
            Assert.Equal(Encoding.UTF8, Detect(new byte[0], out var empty));
            Assert.Equal(string.Empty, empty);
        }
    }

    static class ByteArrayExtensions
    {
        /// <summary>
        /// Returns a new array holding a's bytes then b's, so the result can go straight to Detect
        /// as a byte[].
        /// </summary>
        public static byte[] Concat(this byte[] a, byte[] b) => System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(a, b));
    }
}
