using System.Collections.Generic;

namespace Renvilia.PHP.TestAdapter.PHPUnit
{
    /// <summary>
    /// Determines whether php file is test case for the given suite.
    /// </summary>
    public sealed class PhpUnitTestSuite
    {
        public string Name { get; set; }
        /// <summary>
        /// A suite counts only if it has at least one file or directory condition.
        /// </summary>
        public bool HasAnyCondition => Files.Count != 0 || Directories.Count != 0;
        /// <summary>
        /// List of absolute file paths defining suite.
        /// </summary>
        public HashSet<string> Files { get; } = new HashSet<string>(System.StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// List of absolute directory paths with suffix, prefix properties.
        /// </summary>
        public List<TestSuiteDirectory> Directories { get; } = new List<TestSuiteDirectory>();

        /// <summary>
        /// A folder condition; the constructor fills missing prefix and suffix with defaults, but a
        /// default value of this struct leaves all three null.
        /// </summary>
        public struct TestSuiteDirectory
        {
            public string FullPath { get; set; }
            public string Prefix { get; set; }
            public string Suffix { get; set; }

            public TestSuiteDirectory(string path, string prefix, string suffix)
            {
                FullPath = path ?? throw new System.ArgumentNullException(nameof(path));
                Prefix = prefix ?? string.Empty;
                Suffix = suffix ?? PhpUnitParser.DefaultFileSuffix;
            }
        }
    }
}
