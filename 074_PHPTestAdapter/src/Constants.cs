namespace PHP.TestAdapter {
    using System;

    /// <summary>
    /// Contains constant values relevant to PhpUnit test extension.
    /// </summary>
    static class Constants {
        /// <summary>
        /// The URI used to identify this Executor when recording results.
        /// </summary>
        public const string ExecutorUriString = "executor://php-tools";

        /// <summary>
        /// The URI used to identify this Executor when recording results.
        /// </summary>
        public static Uri ExecutorUri = new Uri(Constants.ExecutorUriString);

        /// <summary>
        /// Name of trait collection item that designates group name annotation.
        /// </summary>
        public const string GroupTraitName = "Group";

        /// <summary>
        /// Name of PhpUnit test suite.
        /// </summary>
        public const string PhpUnitTestSuiteName = "PhpTools_TestSuite";

        /// <summary>
        /// Name of custom PhpUnit printer class that will emit test results
        /// in XML form that can be easily parsed by the test adapter.
        /// </summary>
        public const string PhpUnitPrinterClassName = "PhpTestingPrinter";

        /// <summary>
        /// File extensions that will be considered as possible tests.
        /// </summary>
        public static readonly string[] AllPhpTestExtensions = new[] { ".php", ".phpt", ".test" };
    }
}
