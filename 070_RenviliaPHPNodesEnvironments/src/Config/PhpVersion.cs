using System;
using System.Diagnostics;
using System.IO;

namespace Renvilia.PHP.Nodes.Environments.Config
{
    /// <summary>
    /// Version and platform of a PHP executable.
    /// </summary>
    public static class PhpVersion
    {
        /// <summary>
        /// The version at the start of a product version text (<c>8.2.12</c>, <c>7.4.33-dev</c>,
        /// <c>5.3.29 RC1</c>), or <c>null</c> if it starts with no number.
        /// </summary>
        public static Version ParseVersion(string versionAsIs)
        {
            if (string.IsNullOrEmpty(versionAsIs))
            {
                return null;
            }

            var text = versionAsIs.Trim();
            int end = 0;
            while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.'))
            {
                end++;
            }

            var parts = text.Substring(0, end).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return null;
            }

            var numbers = new int[Math.Min(parts.Length, 4)];
            for (int i = 0; i < numbers.Length; i++)
            {
                if (!int.TryParse(parts[i], out numbers[i]))
                {
                    return null;
                }
            }

            switch (numbers.Length)
            {
                case 1: return new Version(numbers[0], 0);
                case 2: return new Version(numbers[0], numbers[1]);
                case 3: return new Version(numbers[0], numbers[1], numbers[2]);
                default: return new Version(numbers[0], numbers[1], numbers[2], numbers[3]);
            }
        }

        /// <summary>
        /// The product version of the executable; where its text holds none, the numeric product version.
        /// </summary>
        public static Version ProductVersion(FileVersionInfo info)
        {
            if (info == null) throw new ArgumentNullException(nameof(info));

            return ParseVersion(info.ProductVersion) ?? new Version(info.ProductMajorPart, info.ProductMinorPart, info.ProductBuildPart);
        }

        /// <summary>
        /// Whether the executable is built for a 64-bit machine (x64 or ARM64), read from its PE header.
        /// </summary>
        public static bool Is64Bit(string path)
        {
            using (var stream = File.OpenRead(path))
            using (var reader = new BinaryReader(stream))
            {
                if (stream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D) // MZ
                {
                    return false;
                }

                stream.Position = 0x3C;
                var peOffset = reader.ReadInt32();
                if (peOffset < 0 || peOffset + 6 > stream.Length)
                {
                    return false;
                }

                stream.Position = peOffset;
                if (reader.ReadUInt32() != 0x00004550) // PE\0\0
                {
                    return false;
                }

                var machine = reader.ReadUInt16();
                return machine == 0x8664 || machine == 0xAA64;
            }
        }
    }
}
