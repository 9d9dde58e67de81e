using Renvilia.PHP.Syntax;
using Renvilia.PHP.Syntax.Ast;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Renvilia.PHP.TestAdapter.PHPUnit
{
    /// <summary>
    /// Composes test suites from phpunit.xml configuration file.
    /// </summary>
    public static class PhpUnitParser
    {
        public const string DefaultFileSuffix = "test.php";

        /// <summary>
        /// Loads phpunit.xml file and composes test suites conditions.
        /// </summary>
        /// <param name="phpUnitConfigFilePath">XML document to be parsed.</param>
        /// <param name="bootstrap">Bootstrap file defined in the configuration file. File path is absolute according to configuration file.</param>
        /// <returns>List of test suites.</returns>
        public static IReadOnlyList<PhpUnitTestSuite> GetTestSuites(string phpUnitConfigFilePath, out string bootstrap)
        {
            // Bootstrap stays null when the file is missing, has no bootstrap attribute, or fails
            // to load.
            bootstrap = null;

            var list = new List<PhpUnitTestSuite>();

            // A missing configuration file yields an empty list rather than an error.
            if (File.Exists(phpUnitConfigFilePath))
            {
                string configDir = Path.GetDirectoryName(phpUnitConfigFilePath);

                try
                {
                    // PHPUnit 8.5 https://phpunit.readthedocs.io/en/8.5/configuration.html

                    XmlDocument xml = new XmlDocument();
                    // With no resolver, external DTDs and entities in the configuration are not
                    // fetched.
                    xml.XmlResolver = null;
                    xml.Load(phpUnitConfigFilePath);

                    var bootstrapAttr = xml.DocumentElement.Attributes["bootstrap"];
                    if (bootstrapAttr != null)
                    {
                        // absolute file path
                        bootstrap = Path.GetFullPath(Path.Combine(configDir, bootstrapAttr.Value));
                    }

                    // The absolute path only matches when the document root element is named
                    // phpunit.
                    XmlNodeList testsuites = xml.DocumentElement.SelectNodes("//phpunit/testsuites/testsuite");
                    foreach (XmlNode testsuite in testsuites)
                    {
                        PhpUnitTestSuite suite = new PhpUnitTestSuite();

                        // suite name attribute
                        var name = testsuite.Attributes["name"];
                        if (name != null)
                        {
                            suite.Name = name.Value.Trim();
                        }

                        var conditions = testsuite.ChildNodes.OfType<XmlNode>().ToArray();

                        // files
                        string[] files = conditions
                            .Where(n => n.Name == "file" && n.InnerText.IndexOf('*') < 0) // specific paths only, not directory
                            .Select(n => Path.GetFullPath(Path.Combine(configDir, n.InnerText.Trim())))
                            .ToArray();

                        // directories
                        var directories = conditions.Where(n => n.Name == "directory");

                        suite.Files.UnionWith(files);

                        // Directories, search with wildcard

                        foreach (var dirnode in directories)
                        {
                            // The suffix defaults to "test.php" when the attribute is absent, so
                            // only files ending that way match a directory.
                            var prefix = dirnode.Attributes["prefix"]?.Value?.Trim() ?? string.Empty;
                            var suffix = dirnode.Attributes["suffix"]?.Value?.Trim() ?? DefaultFileSuffix;
                            // Trimming slashes keeps Path.Combine from treating a leading "/" as a
                            // rooted path.
                            var path = dirnode.InnerText.AsSpan().Trim(" \t/".AsSpan()).ToString();

                            if (path.IndexOf('*') >= 0)
                            {
                                try
                                {
                                    // A wildcard path is used as a search pattern for folders
                                    // anywhere below the configuration folder, and each match
                                    // becomes its own directory condition.
                                    var path_dirs = Directory.GetDirectories(configDir, path, SearchOption.AllDirectories);
                                    foreach (var dir in path_dirs)
                                    {
                                        suite.Directories.Add(new PhpUnitTestSuite.TestSuiteDirectory(dir, prefix, suffix));
                                    }
                                }
                                catch
                                {
                                    // maybe some of the searched directories are not accessible
                                }
                            }
                            else
                            {
                                // Trailing separators are removed so the matcher can append
                                // exactly one separator when testing whether a file lies below.
                                path = Path.GetFullPath(Path.Combine(configDir, path)).TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar);
                                suite.Directories.Add(new PhpUnitTestSuite.TestSuiteDirectory(path, prefix, suffix));
                            }
                        }

                        // A suite with no usable file or directory condition is left out.
                        if (suite.HasAnyCondition)
                        {
                            list.Add(suite);
                        }
                    }
                }
                catch
                {
                    // xml malformed
                }
            }

            return list;
        }

        /// <summary>
        /// Finds test suites containing file according to <see cref="IReadOnlyList{PhpUnitTestSuite}"/> content and prefix and suffix of test cases file name.
        /// </summary>
        /// <param name="fname">Full path to file to be resolved.</param>
        /// <param name="testSuites">List of suites to be used or null if configuration file is missing.</param>
        public static IEnumerable<PhpUnitTestSuite> FindTestSuites(string fname, IReadOnlyList<PhpUnitTestSuite> testSuites)
        {
            // A null list yields no suites rather than throwing.
            if (testSuites != null)
            {
                foreach (var suite in testSuites)
                {
                    if (suite.Files.Contains(fname)) // file is listed in test case
                    {
                        yield return suite;
                    }
                    else
                    {
                        foreach (var dir in suite.Directories)
                        {
                            // Matching ignores case and requires the file to lie below the folder
                            // and end with the suffix; the prefix is not checked.
                            if (fname.StartsWith(dir.FullPath + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase) && fname.EndsWith(dir.Suffix, StringComparison.InvariantCultureIgnoreCase))
                            {
                                yield return suite;
                                // A suite is yielded at most once even when several of its
                                // directories match.
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}
