using System.IO;

namespace PHP.TestAdapter {
    /// <summary>
    /// Evaluates PHP source files for traits that make them different types of tests, like PHPT tests, for example.
    /// </summary>
    internal sealed class PhpTestParser {
        /// <summary>
        /// Designates different types of PHP test files.
        /// </summary>
        /// <remarks>
        /// Different test runners are used depending on a particular test type.
        /// </remarks>
        public enum TestType {
            /// <summary>
            /// The source file do not contain test code.
            /// </summary>
            None,

            /// <summary>
            /// Unit tests based on the PhpUnit library.
            /// </summary>
            PhpUnit,

            /// <summary>
            /// Standalone test file testing some inline code.
            /// </summary>
            PHPT
        }

        /// <summary>
        /// Decides by extension alone, ignoring case, and never opens the file. ".phpt" is a PHPT
        /// candidate, ".php" and ".test" are PhpUnit candidates; every other extension gives None.
        /// </summary>
        public static TestType IsTestFile(string filename) {
            var ext = Path.GetExtension(filename);
            if (string.Equals(ext, ".phpt", System.StringComparison.OrdinalIgnoreCase))
                return TestType.PHPT;
            else if (string.Equals(ext, ".php", System.StringComparison.OrdinalIgnoreCase) || 
                     string.Equals(ext, ".test", System.StringComparison.OrdinalIgnoreCase))
                return TestType.PhpUnit;
            else
                return TestType.None;
        }

        /// <summary>
        /// Checks if given file is a PHP file that contains test case code, and if it does, what kind of test it is.
        /// </summary>
        /// <param name="filename">Path to the source file to check.</param>
        /// <returns>Type of the test, if any.</returns>
        public static TestType GetTestType(string filename) {
            // The extension picks which content check runs. None skips both checks and is returned
            // unchanged.
            var type = IsTestFile(filename);
            switch (type) {
                case TestType.PHPT:
                    try {
                        // A PHPT file must start with the exact line "--TEST--". An unreadable
                        // file counts as no test.
                        using (var reader = new StreamReader(filename)) {
                            // Get the first line: should say `--TEST--`.
                            var line = reader.ReadLine();
                            if (line != "--TEST--")
                                type = TestType.None;
                        }
                    }
                    catch { type = TestType.None; }
                    break;

                case TestType.PhpUnit:
                    try {
                        // A loose filter that reads the whole file. Any occurrence of "test", in
                        // any case and anywhere, keeps it as PhpUnit. Read errors give None.
                        var data = File.ReadAllText(filename);
                        if (data == null || data.IndexOf("test", System.StringComparison.OrdinalIgnoreCase) == -1)
                            type = TestType.None;
                    }
                    catch { type = TestType.None; }
                    break;
            }
            return type;
        }

        /// <summary>
        /// True for PhpUnit or PHPT, after both the extension and the content checks.
        /// </summary>
        public static bool ContainsTests(string filename) {
            return GetTestType(filename) != TestType.None;
        }
    }
}
