/*
 * Decides which files count as PHPUnit tests and finds the shell's selected file.
 * LookupPHPUnitConfigFile scans directories in order for the first file that IsConfigFile accepts.
 * SelectTestFiles reads that config's test suites through LoadTestSuites and keeps files that
 * FindTestSuite matches. It falls back to the "test.php" suffix when the config is missing,
 * unreadable or yields no file or directory conditions. IO and COM failures are swallowed and
 * turned into null, false or DateTime.MinValue.
 */
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Serialization;

namespace PHP.VisualStudio.TestAdapter
{
    static class PHPUnitHelper
    {
        /// <summary>
        /// Used both as the fallback filter and as the suffix for a directory entry with no suffix
        /// attribute; "FooTest.php" matches because comparison ignores case.
        /// </summary>
        public const string DefaultFileSuffix = "test.php";

        public static bool IsPhpFile(string filename)
        {
            return filename != null && filename.EndsWith(Constants.TestFileExtension, StringComparison.OrdinalIgnoreCase);
        }

        public static DateTime LastModifiedTime(string fname)
        {
            // Returned for a null or empty name or when reading the file info throws.
            DateTime time = DateTime.MinValue;

            if (!string.IsNullOrEmpty(fname))
            {
                try
                {
                    var info = new System.IO.FileInfo(fname);
                    var lastwriteutc = info.LastWriteTimeUtc;
                    var creationutc = info.CreationTimeUtc;

                    // Takes the later of the two times, so a copied file whose creation time is
                    // newer than its kept write time still counts as changed.
                    time = lastwriteutc > creationutc ? lastwriteutc : creationutc;
                }
                catch (Exception) { }
            }

            return time;
        }

        public static bool IsConfigFile(string path)
        {
            // The cheap checks run first. "phpunit" may appear anywhere in the path, directories
            // included, and the name must end in .xml or .xml.dist, so "C:\p\phpunit.xml.dist"
            // passes here and then needs the content check.
            if (path != null &&
                path.IndexOf("phpunit", StringComparison.OrdinalIgnoreCase) != -1 &&
                path.EndsWithAny(new[] { ".xml", ".xml.dist" }, StringComparison.OrdinalIgnoreCase) &&
                System.IO.File.Exists(path))
            {
                // phpunit.xml
                if (string.Equals(System.IO.Path.GetFileName(path), "phpunit.xml", StringComparison.OrdinalIgnoreCase))
                    return true;

                // <phpunit>
                try
                {
                    // Only the first 512 characters are read, so the "<phpunit" root tag must
                    // begin inside that window.
                    char[] buff = new char[512];
                    int cnt = 0;
                    using (var reader = System.IO.File.OpenText(path))
                    {
                        cnt = reader.ReadBlock(buff, 0, buff.Length);
                    }

                    if (cnt > 0 && new string(buff, 0, cnt).IndexOf("<phpunit", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
                catch
                {
                    // ignore
                }
            }

            return false;
        }

        private static string GetItemFileName(IVsHierarchy hier, uint itemid)
        {
            // The nil and root item IDs never map to a file.
            if (itemid == VSConstants.VSITEMID_NIL) return null;
            if (itemid == VSConstants.VSITEMID_ROOT) return null;

            // physical file?

            try
            {
                Guid typeguid;
                // Only items whose type is a physical file yield a path; folders and other node
                // types return null.
                if (ErrorHandler.Succeeded(hier.GetGuidProperty(itemid, (int)__VSHPROPID.VSHPROPID_TypeGuid, out typeguid)) &&
                    typeguid == VSConstants.ItemTypeGuid.PhysicalFile_guid)
                {
                    // project or item within a project
                    string filename;
                    if (ErrorHandler.Succeeded(hier.GetCanonicalName(itemid, out filename)))
                    {
                        return filename;
                    }
                }
            }
            catch (COMException) { }    // unknown property exception ?

            return null;
        }

        /// <summary>
        /// Gets currently selected non-virtual file's fullpath.
        /// Used in PhpUnit TestExplorer to properly select the project if nothing is currently selected.
        /// </summary>
        public static string SelectedFileHierarchyNode()
        {
            uint itemid = VSConstants.VSITEMID_NIL;
            IVsHierarchy hier;
            IVsMultiItemSelect mis;

            // VSITEMID_SELECTION means several items are selected, and that case returns null just
            // like an empty selection.
            if (ErrorHandler.Succeeded(Renvilia.VisualStudio.Shell.SelectionUtils.GetCurrentSelectionInfo(out hier, out itemid, out mis)) &&
                itemid != VSConstants.VSITEMID_NIL &&
                itemid != VSConstants.VSITEMID_SELECTION)
            {
                return GetItemFileName(hier, itemid);
            }

            return null;
        }

        #region PhpUnitConfig

        public static IEnumerable<string> SelectTestFiles(IEnumerable<string> allFiles, string phpUnitConfigFilePath)
        {
            var testSuites = LoadTestSuites(phpUnitConfigFilePath);
            Func<string, bool> isTestFile;
            // A config whose suites list no file or directory falls back to the suffix rule, the
            // same as a missing config.
            if (testSuites != null && testSuites.Any(t => t.HasAnyCondition))
            {
                isTestFile = str => FindTestSuite(str, testSuites) != null;
            }
            else
            {
                isTestFile = (str) => str != null && str.EndsWith(PHPUnitHelper.DefaultFileSuffix, StringComparison.OrdinalIgnoreCase);
            }

            // LoadTestSuites has already run once, but the predicate is applied lazily each time
            // the result is enumerated.
            return allFiles.Where(isTestFile);
        }

        internal class TestSuiteHelper
        {
            public string Name;
            public HashSet<string> Files = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            /// <summary>
            /// Maps each absolute directory path, with no trailing separator, to the file suffix
            /// required inside it.
            /// </summary>
            public Dictionary<string /*dirpath*/, string /*suffix*/> Directories = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);

            /// <summary>
            /// LoadTestSuites drops any suite for which this is false.
            /// </summary>
            public bool HasAnyCondition { get { return Files.Count != 0 || Directories.Count != 0; } }
        }

        internal static List<TestSuiteHelper> LoadTestSuites(string phpUnitConfigFilePath)
        {
            if (System.IO.File.Exists(phpUnitConfigFilePath))
            {
                var testSuites = new List<TestSuiteHelper>();

                var configDir = System.IO.Path.GetDirectoryName(phpUnitConfigFilePath);

                try
                {
                    var doc = new XmlDocument();
                    // With no resolver, external DTDs and entities are not fetched while loading.
                    doc.XmlResolver = null;
                    doc.Load(phpUnitConfigFilePath);

                    // Unprefixed XPath names match only elements without a namespace, so a
                    // namespaced config yields no suites.
                    foreach (XmlNode n in doc.DocumentElement.SelectNodes("//phpunit/testsuites/testsuite"))
                    {
                        var h = new TestSuiteHelper();

                        var name = n.Attributes["name"];
                        if (name != null)
                            h.Name = name.Value.Trim();

                        var elements = n.ChildNodes.OfType<XmlNode>().ToArray();

                        // File entries containing '*' are dropped. The rest are joined to the
                        // config directory and made absolute.
                        var files = elements
                            .Where(c => c.Name == "file" && c.InnerText.IndexOf('*') < 0)
                            .Select(c => System.IO.Path.GetFullPath(System.IO.Path.Combine(configDir, c.InnerText.Trim()))).ToArray();

                        var directories = elements
                            .Where(c => c.Name == "directory");

                        h.Files.UnionWith(files);
                        foreach (XmlNode dir in directories)
                        {
                            var path = dir.InnerText.Trim();
                            var starIndex = path.IndexOf('*');
                            if (starIndex >= 0) path = path.Remove(starIndex);
                            // Trailing separators are trimmed because FindTestSuite appends one
                            // before comparing prefixes.
                            path = System.IO.Path.GetFullPath(System.IO.Path.Combine(configDir, path)).TrimEnd('\\', '/');
                            var suffix = DefaultFileSuffix; var suffixAttr = dir.Attributes["suffix"];
                            if (suffixAttr != null) suffix = suffixAttr.Value.Trim();
                            // A later directory entry with the same path overwrites the earlier
                            // suffix.
                            h.Directories[path] = suffix;
                        }

                        if (h.HasAnyCondition)
                            testSuites.Add(h);
                    }

                    // May be empty, and SelectTestFiles then uses the default suffix; malformed
                    // XML reaches the catch and returns null instead.
                    return testSuites;
                }
                catch (Exception)
                {
                    // ignore
                }
            }

            return null;
        }

        internal static PHPUnitHelper.TestSuiteHelper FindTestSuite(string fname, IEnumerable<PHPUnitHelper.TestSuiteHelper> testSuites)
        {
            if (testSuites != null)
            {
                foreach (var suite in testSuites)
                {
                    // File entries match only an exact path, compared ignoring case, so fname must
                    // be absolute like the stored GetFullPath results.
                    if (suite.Files.Contains(fname)) return suite;

                    foreach (var dir in suite.Directories)
                    {
                        // With directory "C:\p\tests" and suffix "Test.php",
                        // "C:\p\tests\a\FooTest.php" matches. "C:\p\testsuite\FooTest.php" does
                        // not, because of the appended separator. The first matching suite in list
                        // order wins.
                        if (fname.StartsWith(dir.Key + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && fname.EndsWith(dir.Value, StringComparison.OrdinalIgnoreCase))
                            return suite;
                    }
                }
            }

            return null;
        }

        public static string LookupPHPUnitConfigFile(IEnumerable<string> lookupDirs)
        {
            if (lookupDirs == null)
                throw new ArgumentNullException(nameof(lookupDirs));

            // Directories that don't exist are skipped, and lookupDirs order sets priority.
            foreach (var dir in lookupDirs.Where(System.IO.Directory.Exists))
            {
                try
                {
                    // Only the top level is searched. The winner is the first file in GetFiles
                    // order that passes, and that order is not guaranteed, so two candidates in
                    // one directory can resolve either way. An access error moves on to the next
                    // directory.
                    var config = System.IO.Directory.GetFiles(dir, "*.*", System.IO.SearchOption.TopDirectoryOnly).FirstOrDefault(IsConfigFile);
                    if (config != null)
                        return config;
                }
                catch (Exception)
                {
                    // ignore
                }
            }

            return null;
        }

        #endregion
    }
}
