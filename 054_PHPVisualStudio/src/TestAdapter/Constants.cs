using System;
using System.ComponentModel.Design;

namespace PHP.VisualStudio.TestAdapter {
    static class Constants {
        /// <summary>
        /// The PHP Tools Test Executor URI.
        /// </summary>
        public const string ExecutorUriString = "executor://php-tools";

        public const string GroupTraitName = "Group";
        public const string TestSuiteTraitName = "Suite";

        public const string PhpUnitTestSuiteName = "PhpTools_TestSuite";
        public const string PhpUnitPrinterClassName = "PhpTestingPrinter";

        /// <summary>
        /// Compared case-insensitively by IsPhpFile, so ".PHP" matches too.
        /// </summary>
        public const string TestFileExtension = ".php";

        /// <summary>
        /// Parsed once from ExecutorUriString on first use of the class; an invalid string would
        /// make that first use throw a TypeInitializationException.
        /// </summary>
        public static Uri ExecutorUri = new Uri(Constants.ExecutorUriString);

        /// <summary>
        /// PHP Tools test adapter package GUID.
        /// </summary>
        public const string guidTestAdapterPkg = "36E83D64-0D9D-4A14-9A17-ABE323C6F91B";

        /// <summary>
        /// PHP Tools test adapter commands GUID.
        /// </summary>
        public const string guidTestAdapterCmdGroup = "F224225A-8E65-43EF-83EB-CB8F0D6A9B2F";

        public const int cmdSetActiveConfigId = 257;
        public const int cmdidViewConfigEditor = 258;
    }
}
