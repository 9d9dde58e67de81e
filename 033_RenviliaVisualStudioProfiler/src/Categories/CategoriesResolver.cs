/*
 * Sorts profiled functions into display categories and gives each category a localized title and a
 * color for both WPF and System.Drawing rendering. GetCategory decides by name: names with the
 * "php::" prefix are PHP built-ins, checked first against an exact-name table and then by name
 * prefix, while all other functions are split into vendor or user code by their file path.
 * EnumerateCategories supplies the categories a caller can loop over, and the title and brush
 * methods turn each one into display values. Apart from the static lookup table, the class holds
 * no state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media;
using Renvilia.PHP.Profiler.Cachegrind.Model;
using Renvilia.VisualStudio.Resources;
using Brushes = System.Drawing.Brushes;
using MediaBrushes = System.Windows.Media.Brushes;

namespace Renvilia.VisualStudio.Profiler.Categories
{
    /// <summary>
    /// Represents a category of functions.
    /// </summary>
    public enum CategoriesEnum
    {
        Unknown = 0,
        Database = 1,
        FileIO = 2,
        NetworkIO = 3,
        Memcache = 4,
        OtherInternal = 5,
        VendorCode = 6,
        UserCode = 7,
        /// <summary>
        /// Count is not a category but the loop bound in EnumerateCategories, so a new category
        /// must be given a value below Count, with Count raised, or the loop will never yield it.
        /// </summary>
        Count = 8,
    }

    internal static class CategoriesResolver
    {
        /// <summary>
        /// Exact, case-sensitive names are checked before the prefix rules in GetCategory, so an
        /// entry here wins over them; "php::header", for instance, matches no prefix and would
        /// otherwise fall to OtherInternal.
        /// </summary>
        static readonly Dictionary<string, CategoriesEnum> s_categories_by_fn = new Dictionary<string, CategoriesEnum>(StringComparer.Ordinal)
        {
            { "php::dns_get_mx", CategoriesEnum.NetworkIO },
            { "php::checkdnsrr", CategoriesEnum.NetworkIO },
            { "php::dns_get_record", CategoriesEnum.NetworkIO },
            { "php::fsockopen", CategoriesEnum.NetworkIO },
            { "php::gethostbyaddr", CategoriesEnum.NetworkIO },
            { "php::gethostbyname", CategoriesEnum.NetworkIO },
            { "php::gethostbynamel", CategoriesEnum.NetworkIO },
            { "php::gethostname", CategoriesEnum.NetworkIO },
            { "php::header", CategoriesEnum.NetworkIO },
            { "php::headers_list", CategoriesEnum.NetworkIO },
            { "php::file", CategoriesEnum.FileIO },
            { "php::fopen", CategoriesEnum.FileIO },
            { "php::fread", CategoriesEnum.FileIO },
            { "php::fwrite", CategoriesEnum.FileIO },
            { "php::fclose", CategoriesEnum.FileIO },
            { "php::fflush", CategoriesEnum.FileIO },
            { "php::fgetc", CategoriesEnum.FileIO },
            { "php::fstat", CategoriesEnum.FileIO },
            { "php::glob", CategoriesEnum.FileIO },
            { "php::file_exists", CategoriesEnum.FileIO },
        };

        public static CategoriesEnum GetCategory(Fn fn)
        {
            // The prefix test is ordinal and case-sensitive, so a name such as "PHP::fopen" takes
            // the user/vendor branch instead.
            if (fn.Name.StartsWith("php::", StringComparison.Ordinal))
            {
                // internals
                if (s_categories_by_fn.TryGetValue(fn.Name, out var cat))
                {
                    return cat;
                }

                // Slicing a span strips the "php::" prefix without allocating a new string, e.g.
                // "php::mysqli_query" gives "mysqli_query", which starts with "mysql" and returns
                // Database.
                var fname = fn.Name.AsSpan("php::".Length);
                if (fname.StartsWith("PDO".AsSpan(), StringComparison.Ordinal) ||
                    fname.StartsWith("mysql".AsSpan(), StringComparison.Ordinal))
                {
                    return CategoriesEnum.Database;
                }

                // Prefix matching catches whole function families, e.g. "php::curl_exec" and
                // "php::socket_read" both become NetworkIO.
                if (fname.StartsWith("curl".AsSpan(), StringComparison.Ordinal) ||
                    fname.StartsWith("socket".AsSpan(), StringComparison.Ordinal))
                {
                    return CategoriesEnum.NetworkIO;
                }

                // The prefix is case-sensitive, so "Memcached" matches, but a lowercase name such
                // as "php::memcache_get" falls through to OtherInternal.
                if (fname.StartsWith("Memcached".AsSpan(), StringComparison.Ordinal))
                {
                    return CategoriesEnum.Memcache;
                }

                // other internals:
                return CategoriesEnum.OtherInternal;
            }
            else
            {
                // user code & vendor code

                // if file is located in \vendor\:
                if (fn.Path != null && fn.Path.IndexOf(@"\vendor\", StringComparison.Ordinal) >= 0)
                {
                    // The search uses backslash separators only, so a null Path, or one written
                    // with forward slashes such as "/app/vendor/lib.php", ends up as UserCode.
                    return CategoriesEnum.VendorCode;
                }

                return CategoriesEnum.UserCode;
            }
        }

        /// <summary>
        /// Enumerates all categories except <c>Unknown</c>.
        /// </summary>
        public static IEnumerable<CategoriesEnum> EnumerateCategories()
        {
            // Walks the numeric values 0 through Count - 1 and skips Unknown, yielding the seven
            // categories Database through UserCode in enum order.
            for (int i = 0; i < (int)CategoriesEnum.Count; i++)
            {
                if (i != (int)CategoriesEnum.Unknown)
                {
                    yield return (CategoriesEnum)i;
                }
            }
        }

        /// <summary>
        /// Every real category maps to a resource string; Unknown, Count, or any cast integer gets
        /// the literal "unknown", which is not localized.
        /// </summary>
        public static string CategoryTitle(CategoriesEnum cat)
        {
            switch (cat)
            {
                case CategoriesEnum.Database:
                    return Resources.Profiler.Cat_Database;
                case CategoriesEnum.FileIO:
                    return Resources.Profiler.Cat_FileIO;
                case CategoriesEnum.NetworkIO:
                    return Resources.Profiler.Cat_Network;
                case CategoriesEnum.Memcache:
                    return Resources.Profiler.Cat_Memcache;
                case CategoriesEnum.OtherInternal:
                    return Resources.Profiler.Cat_PhpInternal;
                case CategoriesEnum.VendorCode:
                    return Resources.Profiler.Cat_VendorCode;
                case CategoriesEnum.UserCode:
                    return Resources.Profiler.Cat_UserCode;
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Color of the category.
        /// </summary>
        public static System.Windows.Media.Brush CategoryMediaBrush(CategoriesEnum cat)
        {
            // VendorCode and UserCode share YellowGreen, and the default case returns Red, the
            // same brush as Database.
            switch (cat)
            {
                case CategoriesEnum.Database:
                    return MediaBrushes.Red;
                case CategoriesEnum.FileIO:
                    return MediaBrushes.Lime;
                case CategoriesEnum.NetworkIO:
                    return MediaBrushes.LightBlue;
                case CategoriesEnum.Memcache:
                    return MediaBrushes.Orange;
                case CategoriesEnum.OtherInternal:
                    return MediaBrushes.CadetBlue;
                case CategoriesEnum.VendorCode:
                    return MediaBrushes.YellowGreen;
                case CategoriesEnum.UserCode:
                    return MediaBrushes.YellowGreen;
                default:
                    return MediaBrushes.Red;
            }
        }

        /// <summary>
        /// Color of the category.
        /// </summary>
        public static System.Drawing.Brush CategoryDrawingBrush(CategoriesEnum cat)
        {
            // This mirrors CategoryMediaBrush case by case with System.Drawing brushes, so a color
            // changed in one switch must be changed in the other for both renderings to agree.
            switch (cat)
            {
                case CategoriesEnum.Database:
                    return Brushes.Red;
                case CategoriesEnum.FileIO:
                    return Brushes.Lime;
                case CategoriesEnum.NetworkIO:
                    return Brushes.LightBlue;
                case CategoriesEnum.Memcache:
                    return Brushes.Orange;
                case CategoriesEnum.OtherInternal:
                    return Brushes.CadetBlue;
                case CategoriesEnum.VendorCode:
                    return Brushes.YellowGreen;
                case CategoriesEnum.UserCode:
                    return Brushes.YellowGreen;
                default:
                    return Brushes.Red;
            }
        }
    }
}
