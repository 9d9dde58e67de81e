/*
 * Holds the Blade content type name and its two-part file extension.
 */
namespace Renvilia.PHP.Editor.Laravel
{
    internal static class BladeConstants
    {
        public const string ContentType = "Blade";
        public const string FileExtension = ".blade.php";
    }
}
