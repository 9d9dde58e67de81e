using System;
using System.IO;

namespace PHP.VisualStudio.TestAdapter
{
    static class PHPUnitHelper
    {
        /// <summary>
        /// Extension of the fake test sources that stand for a PHPUnit configuration in the Test Explorer.
        /// </summary>
        public const string FakeSourceExtension = ".phpunit";

        /// <summary>
        /// Gets the PHPUnit configuration file a test source stands for: a fake <c>.phpunit</c> source
        /// holds the path of its configuration file as its text. Gives <c>null</c> for any other source,
        /// or when the file cannot be read or the configuration does not exist.
        /// </summary>
        public static string TryGetPhpUnitXmlPathFromSource(string source)
        {
            if (source != null && source.EndsWith(FakeSourceExtension, StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var path = File.ReadAllText(source).Trim();
                    if (File.Exists(path))
                    {
                        return path;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }

            return null;
        }
    }
}
