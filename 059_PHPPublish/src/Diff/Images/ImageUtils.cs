/*
 * Supplies 16-pixel file icons and builds a pixel difference map between two bitmaps.
 * GetImageSourceForFile asks the shell image service for an icon; when there is none, it crops a
 * cell from an embedded sprite strip that is decoded per background color, with its magenta pixels
 * recolored. GetImageSourceInfos unpacks two bitmaps into byte arrays, sizes, depth figures and
 * palettes. Those outputs match the parameters of GetDifferenceImage, which reads each pixel
 * through GetByteArrayValue and GetIndexToByteArray and marks pixels whose average channel
 * difference reaches a threshold. GetImageInfo reads one file's metadata into an ImageInfo.
 */
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Project;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Renvilia;
using Renvilia.VisualStudio.Shell;

namespace PHP.Publish.Diff.Images
{
    internal static class ImageUtils
    {
        /// <summary>
        /// Recolored sprite strips keyed by the background value, so a repeated background reuses
        /// its strip instead of decoding it again.
        /// </summary>
        private static readonly ConcurrentDictionary<uint, BitmapSource> s_lazyImageList = new ConcurrentDictionary<uint, BitmapSource>();
        /// <summary>
        /// Maps an extension, ignoring case, to a 16-pixel cell index in the sprite strip; for
        /// example .PNG matches .png and gets cell 35, which starts at x = 560.
        /// </summary>
        private static readonly Dictionary<string, int> s_extToIdx = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            // file type icons
            { ".jpg", 35 }, { ".png", 35 }, { ".ico", 35 }, { ".jpeg", 35 }, { ".bmp", 35 }, { ".svg", 35 }, { ".zip", 39 }, { ".rar", 39 }, { ".7z", 39 },
            { ".jar", 39 }, { ".js", 28 }, { ".ts", 28 }, { ".css", 27 }, { ".scss", 27 }, { ".json", 23 }, { ".config", 23 }, { ".xml", 18 }, { ".htm", 18 },
            { ".html", 18 }
        };

        /// <summary>
        /// Resolved from the component model on every access, not cached.
        /// </summary>
        public static IGlyphService Glyphs => Services.ComponentModel.GetService<IGlyphService>();

        /// <summary>
        /// Loads the PHP.VS assembly and opens its embedded image strip; each access opens a new
        /// stream.
        /// </summary>
        private static Stream ProjectIconsImageStripStream =>
            Assembly.Load(new AssemblyName("PHP.VS"))?.GetManifestResourceStream("Microsoft.VisualStudioTools.Project.Resources.imagelis.bmp");

        /// <summary>
        /// Gets information about the image file.
        /// </summary>
        public static ImageInfo GetImageInfo(string path)
        {
            // Frame properties are read inside the using block while the file stream is still
            // open, because the frame is created without caching its pixels.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                var bytes = new byte[ImageFormatHelper.MaxBytesUsed];
                fs.Read(bytes, 0, ImageFormatHelper.MaxBytesUsed);

                // Reading the header advances the stream, so it is rewound to zero before
                // BitmapFrame decodes from the start.
                fs.Seek(0, SeekOrigin.Begin);

                var frame = BitmapFrame.Create(fs, BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.None);

                // Size is the file length in bytes, not a pixel count.
                var info = new ImageInfo
                {
                    Width = frame.PixelWidth,
                    Height = frame.PixelHeight,
                    DpiX = frame.DpiX,
                    DpiY = frame.DpiY,
                    BitsPerPixel = frame.Format.BitsPerPixel,
                    ColorChannelsPerPixel = frame.Format.Masks.First().Mask.Count,
                    ImageFormat = ImageFormatHelper.GetImageFormat(bytes),
                    Size = fs.Length,
                    Path = fs.Name,
                    Format = frame.Format.ToString(),
                    Filename = Path.GetFileName(fs.Name)
                };

                return info;
            }
        }

        /// <summary>
        /// The background is passed to whichever branch runs; in the legacy branch its low three
        /// bytes replace magenta sprite pixels.
        /// </summary>
        public static ImageSource GetImageSourceForFile(string filename, uint background = 0x00000000)
        {
            var imageSvc = Services.ImageService;
            
            // With the shell image service the icon comes from its moniker for the whole file name
            // at 16 by 16; otherwise only the extension decides the icon.
            if (imageSvc != null)
            {
                return Renvilia.VisualStudio.Shell.ImageUtils.ToImageSource(imageSvc.GetImageMonikerForFile(filename), 16, 16, background);
            }
            else
            {
                // Path.GetExtension keeps the dot, e.g. "a.PNG" gives ".PNG", and returns an empty
                // string when there is no extension, which the legacy lookup turns into null.
                var ext = Path.GetExtension(filename);

                return LegacyImageSourceForExtension(ext, background);
            }
        }

        /// <summary>
        /// Decodes the first frame, copies it as four bytes per pixel read in blue, green, red,
        /// alpha order, recolors opaque magenta and writes the result into a new premultiplied BGRA
        /// bitmap with the source's size and DPI. A null stream throws ArgumentNullException.
        /// </summary>
        static BitmapSource CreateImageList(Stream imageStream, uint backgroundRgba)
        {
            if (imageStream == null)
            {
                throw new ArgumentNullException("imageStream");
            }

            BitmapDecoder decoder = BitmapDecoder.Create(imageStream, BitmapCreateOptions.None, BitmapCacheOption.Default);
            BitmapFrame bitmapFrame = decoder.Frames[0];

            var pixels = new byte[bitmapFrame.PixelWidth * bitmapFrame.PixelHeight * 4];
            // The stride is width times four, so the loop below can walk the buffer as one flat
            // run of pixels.
            bitmapFrame.CopyPixels(pixels, bitmapFrame.PixelWidth * 4, 0);

            // replace magenta with the current editor background color:
            for (int i = 0; i < pixels.Length / 4; i++)
            {
                byte b = pixels[i * 4];
                byte g = pixels[i * 4 + 1];
                byte r = pixels[i * 4 + 2];
                byte a = pixels[i * 4 + 3];

                // Only fully opaque pure magenta is replaced. Background 0x00336699 puts 0x99 in
                // blue, 0x66 in green and 0x33 in red; alpha is forced to 0xff whatever the top
                // byte is, so the default 0 yields opaque black.
                if (r == 0xff && g == 0x00 && b == 0xff && a == 0xff)
                {
                    pixels[i * 4] = (byte)(backgroundRgba & 0xff);
                    pixels[i * 4 + 1] = (byte)((backgroundRgba >> 8) & 0xff);
                    pixels[i * 4 + 2] = (byte)((backgroundRgba >> 16) & 0xff);
                    pixels[i * 4 + 3] = 0xff;
                }
            }

            var newBitmap = new WriteableBitmap(
                bitmapFrame.PixelWidth,
                bitmapFrame.PixelHeight,
                bitmapFrame.DpiX, bitmapFrame.DpiY,
                PixelFormats.Pbgra32,
                null);

            newBitmap.WritePixels(
                new Int32Rect(0, 0, newBitmap.PixelWidth, newBitmap.PixelHeight),
                pixels,
                newBitmap.PixelWidth * 4,
                0);

            return newBitmap;
        }

        /// <summary>
        /// Returns a <see cref="BitmapSource"/> with an icon representing given item's file extension.
        /// </summary>
        /// <param name="ext">File extension (including dot).</param>
        /// <param name="background">Background ABGR. This will replace magenta color of the sprite.</param>
        static BitmapSource LegacyImageSourceForExtension(string ext, uint background)
        {
            // A file name without an extension yields no image.
            if (string.IsNullOrEmpty(ext))
            {
                return null;
            }

            // The strip is built on first use of each background value; under contention
            // ConcurrentDictionary may run the factory more than once but keeps one result.
            var sprite = s_lazyImageList.GetOrAdd(background, (rgba) =>
            {
                return CreateImageList(ProjectIconsImageStripStream, rgba);
            });

            int idx;

            if (ext == null || !s_extToIdx.TryGetValue(ext, out idx))
            {
                // returns a document page image
                idx = 29;
            }

            // Cells are 16 by 16 in a single row, so the fallback cell 29 is cropped from x = 464.
            return new CroppedBitmap(sprite, new Int32Rect(idx * 16, 0, 16, 16));
        }

        /// <summary>
        /// Unpacks each bitmap separately into outputs for GetDifferenceImage. Bytes per pixel
        /// stays fractional, e.g. 1 bit gives 0.125, and each row's stride is rounded up to whole
        /// bytes with no extra padding, matching the stride GetIndexToByteArray recomputes; a width
        /// of 10 at 1 bit gives 2 bytes per row.
        /// </summary>
        static public void GetImageSourceInfos(
            BitmapSource source1,
            BitmapSource source2,

            // output:
            out int width1, out int width2, out int height1, out int height2,
            out byte[] pixels1, out byte[] pixels2,
            ref ColorStruct[] palette1, ref ColorStruct[] palette2,
            out int bitsPerPixels1, out int bitsPerPixels2,
            out double bytesPerPixel1, out double bytesPerPixel2,
            out int colorMasksPerPixel, out int colorMasksPerPixel2,
            out int bitsPerColorMask, out int bitsPerColorMask2)
        {
            width1 = source1.PixelWidth;
            width2 = source2.PixelWidth;

            height1 = source1.PixelHeight;
            height2 = source2.PixelHeight;

            bitsPerPixels1 = source1.Format.BitsPerPixel;
            bitsPerPixels2 = source2.Format.BitsPerPixel;

            // bitsPerColorMask divides the depth by the first mask's byte count, e.g. 32 bits over
            // a count of 4 gives 8; it is the step between channels when reading pixels.
            colorMasksPerPixel = source1.Format.Masks.First().Mask.Count;
            colorMasksPerPixel2 = source2.Format.Masks.First().Mask.Count;

            bitsPerColorMask = bitsPerPixels1 / colorMasksPerPixel;
            bitsPerColorMask2 = bitsPerPixels2 / colorMasksPerPixel2;

            bytesPerPixel1 = source1.Format.BitsPerPixel / 8.0;
            bytesPerPixel2 = source2.Format.BitsPerPixel / 8.0;

            var strideBytesPerRow = (int)Math.Ceiling(source1.PixelWidth * bytesPerPixel1);
            var totalBytesOfPixels = source1.PixelHeight * strideBytesPerRow;
            pixels1 = new byte[totalBytesOfPixels];
            source1.CopyPixels(pixels1, strideBytesPerRow, 0);

            strideBytesPerRow = (int)Math.Ceiling(source2.PixelWidth * bytesPerPixel2);
            totalBytesOfPixels = source2.PixelHeight * strideBytesPerRow;
            pixels2 = new byte[totalBytesOfPixels];
            source2.CopyPixels(pixels2, strideBytesPerRow, 0);

            // palettes
            LoadPalette(ref palette1, source1.Palette);
            // Like the first call, a bitmap without a palette leaves its argument untouched, so a
            // null stays null and GetDifferenceImage reads channel bytes directly.
            LoadPalette(ref palette2, source2.Palette);
        }

        /// <summary>
        /// When colors is null it is allocated to the palette's size; otherwise the existing array
        /// is filled in place without resizing. An absent or empty palette returns without touching
        /// colors.
        /// </summary>
        private static void LoadPalette(ref ColorStruct[] colors, BitmapPalette palette)
        {
            if (palette == null || palette.Colors == null || palette.Colors.Count == 0)
            {
                return;
            }

            var colorCount = palette.Colors.Count;

            if (colors == null)
            {
                colors = new ColorStruct[colorCount];
            }

            for (int i = 0; i < colorCount; i++)
            {
                colors[i].A = palette.Colors[i].A;
                colors[i].R = palette.Colors[i].R;
                colors[i].G = palette.Colors[i].G;
                colors[i].B = palette.Colors[i].B;
            }
        }

        /// <summary>
        /// Both byte arrays are addressed with the one shared width and height. A null bitmap is
        /// created at 96 DPI in BGRA; an existing one is reused and must cover width by height for
        /// WritePixels to succeed. Marked pixels are opaque, all others fully transparent.
        /// </summary>
        static public WriteableBitmap GetDifferenceImage(ref WriteableBitmap bitmap,
            int width, int height,
            byte[] pixels1, byte[] pixels2,
            ColorStruct[] palette1, ColorStruct[] palette2,
            double mult,
            int bitsPerPixel1, int bitsPerPixel2,
            double bytesPerPixel1, double bytesPerPixel2,
            int colorMasksPerPixel, int colorMasksPerPixel2,
            int bitsPerColorMask, int bitsPerColorMask2)
        {
            if (bitmap == null)
            {
                bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
            }

            var pixels = new uint[width * height];

            // Rows run in parallel; each iteration writes only its own row's slots and only reads
            // the inputs, so no locking is needed.
            Parallel.For(0, height, (y) =>
            {
                for (int x = 0; x < width; x++)
                {
                    byte a, r, g, b;
                    a = 255;

                    int p11, p12, p13;
                    int p21, p22, p23;

                    // 1
                    if (bitsPerPixel1 == 1)
                    {
                        // The 1-bit test comes before the palette test, so a 1-bit image is read
                        // as black or white even if it has a palette; the value 0 or 255 fills all
                        // three channels.
                        int value = GetByteArrayValue(
                            ref pixels1,
                            x: x, y: y, width: width,
                            bitsPerPixel: bitsPerPixel1, bytesPerPixel: bytesPerPixel1, bitsPerColorMask: bitsPerColorMask);

                        p11 = value;
                        p12 = value;
                        p13 = value;
                    }
                    else if (palette1 != null)
                    {
                        // For indexed formats the pixel value is a palette index, e.g. bits 1011
                        // at 4 bits per pixel pick entry 11.
                        int index = GetByteArrayValue(
                            ref pixels1,
                            x: x, y: y, width: width,
                            bitsPerPixel: bitsPerPixel1, bytesPerPixel: bytesPerPixel1, bitsPerColorMask: bitsPerColorMask);

                        var colorStruct = palette1[index];

                        p11 = colorStruct.R;
                        p12 = colorStruct.G;
                        p13 = colorStruct.B;
                    }
                    else
                    {
                        // Channels at mask offsets 0, 1 and 2 are stored into the third, second
                        // and first slot, so the first byte of a pixel pairs with p13 and p23.
                        p13 = GetByteArrayValue(
                            ref pixels1,
                            x: x, y: y, width: width,
                            bitsPerPixel: bitsPerPixel1, bytesPerPixel: bytesPerPixel1, bitsPerColorMask: bitsPerColorMask);
                        p12 = GetByteArrayValue(
                            ref pixels1,
                            x: x, y: y, width: width,
                            bitsPerPixel: bitsPerPixel1, bytesPerPixel: bytesPerPixel1, bitsPerColorMask: bitsPerColorMask, shift: 1);
                        p11 = GetByteArrayValue(
                            ref pixels1,
                            x: x, y: y, width: width,
                            bitsPerPixel: bitsPerPixel1, bytesPerPixel: bytesPerPixel1, bitsPerColorMask: bitsPerColorMask, shift: 2);

                        if (colorMasksPerPixel == 4)
                        {
                            GetByteArrayValue(
                            ref pixels1,
                            x: x, y: y, width: width,
                            bitsPerPixel: bitsPerPixel1, bytesPerPixel: bytesPerPixel1, bitsPerColorMask: bitsPerColorMask, shift: 3);
                        }
                    }

                    // 2
                    if (bitsPerPixel2 == 1)
                    {
                        int value = GetByteArrayValue(
                            ref pixels2,
                            x: x, y: y, width: width,
                            bitsPerPixel: bitsPerPixel2, bytesPerPixel: bytesPerPixel2, bitsPerColorMask: bitsPerColorMask2);

                        p21 = value;
                        p22 = value;
                        p23 = value;
                    }
                    else if (palette2 != null)
                    {
                        int index = GetByteArrayValue(
                            ref pixels2,
                            x: x, y: y, width: width,
                            bitsPerPixel: bitsPerPixel2, bytesPerPixel: bytesPerPixel2, bitsPerColorMask: bitsPerColorMask2);

                        var colorStruct = palette2[index];

                        p21 = colorStruct.R;
                        p22 = colorStruct.G;
                        p23 = colorStruct.B;
                    }
                    else
                    {
                        p23 = GetByteArrayValue(
                            ref pixels2,
                            x: x, y: y, width: width,
                            bitsPerPixel: bitsPerPixel2, bytesPerPixel: bytesPerPixel2, bitsPerColorMask: bitsPerColorMask2);
                        p22 = GetByteArrayValue(
                            ref pixels2,
                            x: x, y: y, width: width,
                            bitsPerPixel: bitsPerPixel2, bytesPerPixel: bytesPerPixel2, bitsPerColorMask: bitsPerColorMask2, shift: 1);
                        p21 = GetByteArrayValue(
                            ref pixels2,
                            x: x, y: y, width: width,
                            bitsPerPixel: bitsPerPixel2, bytesPerPixel: bytesPerPixel2, bitsPerColorMask: bitsPerColorMask2, shift: 2);

                        if (colorMasksPerPixel2 == 4)
                        {
                            GetByteArrayValue(
                            ref pixels2,
                            x: x, y: y, width: width,
                            bitsPerPixel: bitsPerPixel2, bytesPerPixel: bytesPerPixel2, bitsPerColorMask: bitsPerColorMask2, shift: 3);
                        }
                    }

                    // Truncated mean of the absolute channel differences: differences of 100, 0
                    // and 30 give 130 / 3 = 43.
                    int result =
                        (
                            (Math.Abs(p11 - p21) + Math.Abs(p12 - p22) + Math.Abs(p13 - p23)) / 3
                        );

                    // mult is the threshold: 0 marks every pixel, since the mean is never
                    // negative, and anything above 255 marks none.
                    if (result >= mult)
                    {
                        // red 
                        b = 255;
                        g = 0;
                        r = 128;
                        a = 255;
                    }
                    else
                    {
                        // black
                        b = 0;
                        g = 0;
                        r = 0;
                        a = 0;
                    }

                    pixels[GetIndexToIntArray(x, y, width)] =
                        ((uint)a << 24) +
                        ((uint)b << 16) +
                        ((uint)g << 8) +
                        (r);
                }

            });

            // The source stride is width * 4 bytes because each packed value is one 4-byte uint.
            bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
            return bitmap;
        }

        static int GetIndexToByteArray(int x, int y, int width, int bitsPerPixel, double bytesPerPixel, int bitsPerColorMask,
            out int rest, int shift = 0)
        {
            // Bit offset of the pixel plus the channel: each row is padded to whole bytes.
            // Example: x=3, y=2, width=10, 24 bits per pixel, shift 1 with 8 bits per mask gives
            // (23*24)+8 = 560, byte 70, rest 0.
            var strideBytesPerRow = (int)Math.Ceiling(width * bytesPerPixel);
            var bitIndex = (y * strideBytesPerRow * 8) + x * bitsPerPixel + shift * bitsPerColorMask;
            // rest is the bit position within the selected byte counted from its most significant
            // bit, which is how GetByteArrayValue reads it.
            rest = bitIndex % 8;
            return (int)Math.Floor((bitIndex / 8.0));
        }

        /// <summary>
        /// Row-major index, e.g. x=3, y=2, width=10 gives 23.
        /// </summary>
        static int GetIndexToIntArray(int x, int y, int width)
        {
            return (y * width) + x;
        }

        /// <summary>
        /// Returns one channel value or palette index for pixel (x, y); the array is only read
        /// here.
        /// </summary>
        static int GetByteArrayValue(ref byte[] pixels,
            int x, int y, int width,
            int bitsPerPixel, double bytesPerPixel,
            int bitsPerColorMask, int shift = 0)
        {
            int rest;
            var index = GetIndexToByteArray(x, y, width, bitsPerPixel, bytesPerPixel, bitsPerColorMask, out rest, shift: shift);
            if (bitsPerPixel == 1) // bw
            {
                // Bits are packed most significant first: rest 2 tests mask 0x20.
                if ((pixels[index] & (1 << (7 - rest))) != 0)
                {
                    return 255;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                // Depths below eight bits take only this pixel's bits from the byte; otherwise a
                // single byte is read per channel, assumed to occupy exactly one whole byte.
                if (bitsPerPixel < 8)
                {
                    // At 4 bits, rest 0 shifts right by 4 and keeps the high nibble, while rest 4
                    // shifts by 0 and keeps the low nibble through mask 0x0F.
                    return (pixels[index] >> (8 - bitsPerPixel - rest)) & ((1 << bitsPerPixel) - 1);
                }
                return pixels[index];
            }
        }
    }

    #region utils

    /// <summary>
    /// Metadata for one image file, filled by GetImageInfo, with string forms for display.
    /// </summary>
    internal class ImageInfo
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public double DpiX { get; set; }
        /// <summary>
        /// Rounded up, e.g. 95.9 gives "96".
        /// </summary>
        public string DpiXStr => Math.Ceiling(DpiX).ToString();
        public double DpiY { get; set; }
        public string DpiYStr => Math.Ceiling(DpiY).ToString();
        public int BitsPerPixel { get; set; }
        public int ColorChannelsPerPixel { get; set; }
        public System.Drawing.Imaging.ImageFormat ImageFormat { get; set; }
        /// <summary>
        /// Throws NullReferenceException if ImageFormat was never set.
        /// </summary>
        public string ImageFormatStr => ImageFormat.ToString();
        public double Size { get; set; }
        public string SizeStr => FileUtils.ToFileSize(Size);
        public string Filename { get; set; }
        public string Format { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// e.g. 24 bits per pixel gives "24-bit".
        /// </summary>
        public string Depth => BitsPerPixel + "-bit";
    }


    #endregion


}
