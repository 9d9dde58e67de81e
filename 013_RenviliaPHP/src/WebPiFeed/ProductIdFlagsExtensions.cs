using System;

namespace Renvilia.PHP.WebPiFeed
{
    public static class ProductIdFlagsExtensions
    {
        #region Extension Methods

        public static bool Is64Bit(this ProductIdFlags flags) => (flags & ProductIdFlags.x64) != ProductIdFlags.None;

        public static bool IsCustom(this ProductIdFlags flags) => (flags & ProductIdFlags.Custom) != ProductIdFlags.None;

        /// <summary>
        /// A development build is a custom one, not a released feed package.
        /// </summary>
        public static bool IsDevelopment(this ProductIdFlags flags) => flags.IsCustom();

        /// <summary>
        /// Gets one of the <see cref="ProductIdFlags.Products_Mask"/> values.
        /// </summary>
        public static ProductIdFlags GetProduct(this ProductIdFlags flags) => (flags & ProductIdFlags.Products_Mask);

        public static bool IsForIISExpress(this ProductIdFlags flags) => (flags & ProductIdFlags.IISExpress) != ProductIdFlags.None;

        public static int GetPhpMajorVersion(this ProductIdFlags flags)
        {
            // The masked value must equal exactly one major flag. No major bit, or more than one,
            // falls to the default branch and throws.
            switch (flags & ProductIdFlags.PHPMajorVersions_Mask)
            {
                case ProductIdFlags.PHP5: return 5;
                case ProductIdFlags.PHP7: return 7;
                case ProductIdFlags.PHP8: return 8;
                default: throw new ArgumentException($"Unrecognized major version flag '{flags}'");
            }
        }

        public static int GetPhpMinorVersion(this ProductIdFlags flags)
        {
            // NOTE/HACK: assuming the order of flags is in both 5.5, 5.6, ...
            for (int i = 0; i < 10; i++)
            {
                // Addition binds tighter than the shift, so minor i maps to bit 10 + i; for
                // example, minor 4 is 1 << 14. Bits 10 to 19 are scanned from the lowest, so the
                // lowest set minor bit wins.
                var f = (ProductIdFlags)(1 << 10 + i);
                if ((flags & f) != 0)
                {
                    return i;
                }
            }

            throw new ArgumentException($"Unrecognized minor version flag '{flags}'");
        }

        public static Version GetPhpVersion(this ProductIdFlags flags) => new Version(flags.GetPhpMajorVersion(), flags.GetPhpMinorVersion());

        /// <summary>
        /// Gets the <see cref="ProductIdFlags"/> for the specified PHP version.
        /// </summary>
        public static ProductIdFlags GetFlagsFromPhpVersion(Version phpVersion)
        {
            ProductIdFlags flags = 0;

            switch (phpVersion.Major)
            {
                case 5: flags |= ProductIdFlags.PHP5; break;
                case 7: flags |= ProductIdFlags.PHP7; break;
                case 8: flags |= ProductIdFlags.PHP8; break;
                default: throw new ArgumentException($"Unrecognized PHP major version '{phpVersion}'");
            }

            // NOTE/HACK: assuming the order of flags is in both 5.5, 5.6, ... and 7.0, 7.1, ...
            if (phpVersion.Minor < 10)
            {
                // This uses the same mapping as GetPhpMinorVersion: minor m sets bit 10 + m. For
                // example, 8.1 sets PHP8 and 1 << 11. The check above limits m to 0 through 9.
                flags |= (ProductIdFlags)(1 << 10 + phpVersion.Minor);
            }
            else
            {
                throw new ArgumentException($"Unrecognized PHP minor version '{phpVersion}'");
            }

            return flags;
        }

        /// <summary>
        /// Constructs <see cref="ProductIdFlags"/> by specifying its properties.
        /// </summary>
        public static ProductIdFlags GetFlags(Version phpVersion, bool custom, bool x64, bool iisExpress)
        {
            // Every value built here starts from Valid. The version, Custom, x64 and IISExpress
            // bits are then OR-ed on top.
            var flags = ProductIdFlags.Valid;

            flags |= GetFlagsFromPhpVersion(phpVersion);

            if (custom) flags |= ProductIdFlags.Custom;
            if (x64) flags |= ProductIdFlags.x64;
            if (iisExpress) flags |= ProductIdFlags.IISExpress;

            return flags;
        }

        /// <summary>
        /// Creates a new product id flag with given product applied.
        /// </summary>
        /// <param name="product">One of <see cref="ProductIdFlags.Products_Mask"/>.</param>
        public static ProductIdFlags WithProduct(this ProductIdFlags flags, ProductIdFlags product)
        {
            // Only the Products_Mask part of product counts. A value with no product bits is
            // rejected rather than silently clearing the product.
            if ((product & ProductIdFlags.Products_Mask) == 0) throw new ArgumentException($"No product specified in '{product}'.", nameof(product));

            // The old product bits are cleared first so two products never end up combined. Bits
            // of product outside the mask are dropped.
            return (flags & ~ProductIdFlags.Products_Mask) | (product & ProductIdFlags.Products_Mask);
        }

        #endregion
    }
}
