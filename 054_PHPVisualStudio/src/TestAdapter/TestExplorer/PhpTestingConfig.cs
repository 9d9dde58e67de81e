using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    /// <summary>
    /// PHP Testing Configuration.
    /// </summary>
    public sealed class PhpTestingConfig
    {
        /// <summary>
        /// Default version of PhpUnit
        /// </summary>
        public const string DefaultPhpUnitVersion = "5.7.27";
        public const string DefaultPhpUnitVersionForPHP74AndUp = "9.6.19";
        public const string DefaultPhpUnitVersionForPHP82AndUp = "11.1.3";
        
        /// <summary>
        /// Version of PhpUnit.
        /// </summary>
        public string PhpUnitVersion { get; set; } = DefaultPhpUnitVersion;
        
        public PhpTestingConfig() { }

        /// <summary>
        /// Initializes <see cref="PhpTestingConfig"/> structure with values taken from existing <paramref name="phpunit"/> xml config file.
        /// </summary>
        /// <param name="phpunit"></param>
        /// <param name="testcases"></param>
        /// <param name="source"></param>
        /// <returns></returns>
        public PhpTestingConfig WithPhpUnit(PhpUnitConfig phpunit, IEnumerable<TestCase> testcases, string source)
        {
            // The copy takes the project, command, PHP path, arguments and chosen PhpUnit version
            // from this instance, while source, config and tests come from the arguments.
            var config = new PhpTestingConfig()
            {
                Source = source,
                PhpUnitConfig = phpunit,
                ProjectDir = ProjectDir,
                PhpUnitVersion = this.PhpUnitVersion,
                PhpUnitCommand = this.PhpUnitCommand,
                PhpExePath = PhpExePath,
                PhpArgs = PhpArgs,
            };

            // A new config always holds its own test list, so tests from one source never leak
            // into another.
            config.AddTests(testcases);
            return config;
        }

        ///<summary>Source, test is generated from.</summary>
        public string Source { get; private set; }

        ///<summary>Optional. PhpUnitConfig already initialized of NULL.</summary>
        public PhpUnitConfig PhpUnitConfig { get; private set; }

        /// <summary>
        /// Project location object to get base folder of project from test source path.
        /// </summary>
        public string ProjectDir { get; set; }

        /// <summary>
        /// Command to run phpunit.
        /// </summary>
        public string PhpUnitCommand { get; set; }

        /// <summary>
        /// PHP exe path
        /// </summary>
        public string PhpExePath { get; set; }

        /// <summary>
        /// PHP Arguments
        /// </summary>
        public string PhpArgs { get; set; }

        private List<TestCase> _tests;
        private Dictionary<string/*FullyQualifiedName*/, TestCase> _testsMap;

        /// <summary>
        /// Tests to be executed in this config.
        /// </summary>
        public IEnumerable<TestCase> Tests => _tests;

        private void AddTests(IEnumerable<TestCase> tests)
        {
            // An empty sequence is accepted and leaves an empty, non-null test list.
            if (tests == null) throw new ArgumentNullException(nameof(tests));

            if (_tests == null) _tests = new List<TestCase>();
            if (_testsMap == null) _testsMap = new Dictionary<string, TestCase>(StringComparer.Ordinal);

            _tests.AddRange(tests);
            foreach (var x in tests)
            {
                // Duplicate fully qualified names keep the last test in the map, but every
                // duplicate stays in the list.
                _testsMap[x.FullyQualifiedName] = x;
            }
        }

        /// <summary>
        /// Gets test by its qualified name.
        /// </summary>
        public TestCase GetTestCaseByQualifiedName(string qualifiedName)
        {
            // Lookups are ordinal and case-sensitive; a config built without AddTests returns null
            // for every name.
            if (_testsMap != null && _testsMap.TryGetValue(qualifiedName, out var tc))
            {
                return tc;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// A null or empty path gives the oldest default, since there is no executable to read a
        /// version from.
        /// </summary>
        public static string GetDefaultPhpUnitVersion(string phpExePath)
        {
            if (String.IsNullOrEmpty(phpExePath))
            {
                return DefaultPhpUnitVersion;
            }

            // Only major and minor are compared, so PHP 8.1.30 gives "9.6.19" and 8.2.0 gives
            // "11.1.3".
            Version version = GetPHPExecutableVersion(phpExePath);
            if (version >= new Version(8, 2)) return DefaultPhpUnitVersionForPHP82AndUp;
            if (version >= new Version(7, 4)) return DefaultPhpUnitVersionForPHP74AndUp;

            return DefaultPhpUnitVersion;
        }

        /// <summary>
        /// Gets PHP executable version for version comparison.
        /// </summary>
        /// <param name="phpexePath"></param>
        /// <returns></returns>
        private static Version GetPHPExecutableVersion(string phpexePath)
        {
            var info = FileVersionInfo.GetVersionInfo(phpexePath);
            // The version comes from the file's product version resource, not from running PHP.
            return new Version(info.ProductMajorPart, info.ProductMinorPart);
        }
    }
}
