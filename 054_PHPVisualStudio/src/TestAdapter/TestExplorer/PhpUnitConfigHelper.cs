/*
 * Builds a PHPUnit configuration whose only test suite lists the given source files, then saves it
 * to a new path. A given config keeps its other settings; with a null config, an empty one is
 * started instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    public static class PhpUnitConfigHelper
    {
        #region Native Methods Prototypes

        /// <summary>
        /// Win32 call that writes the short 8.3 form of a path into the buffer.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetShortPathName(string longPath, StringBuilder buffer, int bufferSize);

        /// <summary>
        /// Converts long file name (e.g. on network path) into short version.
        /// For backward compatibility of PhpUnit which fails on File UNC paths.
        /// </summary>
        private static string GetShortPathName(string longPath)
        {
            var sb = new StringBuilder(256);
            GetShortPathName(longPath, sb, sb.Capacity);
            return sb.ToString();
        }
        #endregion

        public static void PrepareConfigFile(PhpUnitConfig config, string newConfigFilePath, IEnumerable<string> sources)
        {
            if (config == null)
            {
                config = new PhpUnitConfig();
            }

            // A source under this directory is written relative to it. For example, with the
            // config at C:\proj\phpunit.xml, the source C:\proj\tests/FooTest.php becomes
            // tests\FooTest.php.
            var configDir = Path.GetDirectoryName(newConfigFilePath);

            var testsuites = new List<PhpUnitConfig.TestSuite>();

            // new TestSuite.
            var testsuite = new PhpUnitConfig.TestSuite(config)
            {
                Name = "PhpTools_TestSuite",
                Files = sources.Select(x =>
                {
                    // strip configDir part if it is there
                    if (x.StartsWithOrdinalIgnoreCase(configDir))
                    {
                        // The prefix check compares text only, so separators left after the prefix
                        // are trimmed off.
                        x = x.Substring(configDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }

                    // replace all separators into normal windows
                    return x.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
                })
                .Select(x => { return new PhpUnitConfig.FileFilter(config) { Value = x }; }).ToArray()
            };

            // The name "PhpTools_TestSuite" is matched literally by TeamCityListener when it works
            // out test class names.
            testsuites.Add(testsuite);

            // Replaces every suite already in the config, so PHPUnit runs only these files.
            config.testsuites = testsuites.ToArray();

            // save
            config.Save(newConfigFilePath);
        }
    }
}
