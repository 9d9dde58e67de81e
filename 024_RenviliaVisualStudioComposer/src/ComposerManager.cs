/*
 * Supplies one static, read-only cache path under the current user's local application data
 * folder.
 */
using System;
using System.IO;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.Composer
{
    public class ComposerManager
    {
        /// <summary>
        /// Rebuilt on every read, giving LocalAppData\Composer\repo on Windows.
        /// </summary>
        public static string ComposerCachePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Composer", "repo");
    }
}
