/*
 * Fixed English messages of the WebPI setup program, given as expression-bodied properties, so
 * each read returns the same literal without any resource lookup.
 */
namespace Renvilia.VisualStudio.Resources
{
    /// <summary>
    /// Texts of the WebPI setup program.
    /// </summary>
    internal static class WebPITexts
    {
        public static string AppTitle => "PHP Web Platform Installer Setup";

        public static string RequiresAdmin => "Installing PHP through the Web Platform Installer requires administrator rights.";

        public static string DownloadFailed => "The Web Platform Installer could not be downloaded. Please install it manually.";
    }
}
