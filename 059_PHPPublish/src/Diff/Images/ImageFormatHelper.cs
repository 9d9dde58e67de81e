using System.Drawing.Imaging;
using System.Linq;

namespace PHP.Publish.Diff.Images
{
    /// <summary>
    /// Tells the image file format from the first bytes of the file.
    /// </summary>
    internal static class ImageFormatHelper
    {
        static readonly (byte[] Signature, ImageFormat Format)[] s_signatures =
        {
            (new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, ImageFormat.Png),
            (new byte[] { 0xFF, 0xD8, 0xFF }, ImageFormat.Jpeg),
            (new byte[] { 0x47, 0x49, 0x46, 0x38 }, ImageFormat.Gif),
            (new byte[] { 0x42, 0x4D }, ImageFormat.Bmp),
            (new byte[] { 0x49, 0x49, 0x2A, 0x00 }, ImageFormat.Tiff),
            (new byte[] { 0x4D, 0x4D, 0x00, 0x2A }, ImageFormat.Tiff),
            (new byte[] { 0x00, 0x00, 0x01, 0x00 }, ImageFormat.Icon),
        };

        /// <summary>
        /// The number of leading bytes that <see cref="GetImageFormat"/> reads.
        /// </summary>
        public static int MaxBytesUsed { get; } = s_signatures.Max(s => s.Signature.Length);

        /// <summary>
        /// The format whose signature the bytes start with, or null when none matches.
        /// </summary>
        public static ImageFormat GetImageFormat(byte[] bytes)
        {
            foreach (var (signature, format) in s_signatures)
            {
                if (bytes.Length >= signature.Length && signature.SequenceEqual(bytes.Take(signature.Length)))
                    return format;
            }

            return null;
        }
    }
}
