using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;

namespace PHP.TestAdapter {
    /// <summary>
    /// Holds one project's interpreter, working folder and the tests assigned to it.
    /// </summary>
    public sealed class PhpTestingConfig {
        public PhpTestingConfig() {
            // PhpUnitVersion is "3.7" unless set afterwards.
            this.PhpUnitVersion = "3.7";
        }

        #region Properties

        /// <summary>
        /// Gets or sets the phpunit.xml file name.
        /// </summary>
        /// <value>
        /// The phpunit xml file name.
        /// </value>
        public string PhpUnitConfigFile { get; set; }

        /// <summary>
        /// Gets or sets the working folder for the command.
        /// </summary>
        /// <value>
        /// The working folder that contains the file to be debugged.
        /// </value>
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Gets or sets the PHP unit version.
        /// </summary>
        /// <value>
        /// The PHP unit version.
        /// </value>
        public string PhpUnitVersion { get; set; }

        /// <summary>
        /// Gets or sets the PHP unit command.
        /// </summary>
        /// <value>
        /// The PHP unit command.
        /// </value>
        public string PhpUnitCommand { get; set; }

        /// <summary>
        /// Gets or sets the PHP interpreter executable path.
        /// </summary>
        /// <value>
        /// The PHP interpreter executable path.
        /// </value>
        public string PhpExePath { get; set; }

        /// <summary>
        /// Gets or sets the process id of the PHP debug server.
        /// </summary>
        /// <value>
        /// The php debug server process id.
        /// </value>
        public int DebugServerProcessId {get;set;}
        #endregion

        #region FindTestCase Fields

        /// <summary>
        /// Both stay null until the first AddTest. Tests is therefore null rather than empty, which
        /// GetConfigs uses to drop unused configs.
        /// </summary>
        List<TestCase> _tests;
        Dictionary<string, TestCase> _testsMap;

        #endregion

        public IEnumerable<TestCase> Tests { get { return _tests; } }

        /// <summary>
        /// The list keeps every test in call order, duplicates included. The map is keyed by
        /// FullyQualifiedName, case-sensitive, so a later test with the same name replaces the
        /// earlier one there.
        /// </summary>
        public void AddTest(TestCase test) {
            if (test == null)
                throw new ArgumentNullException("test");

            if (_tests == null)
                _tests = new List<TestCase>();

            _tests.Add(test);

            if (_testsMap == null)
                _testsMap = new Dictionary<string, TestCase>(StringComparer.Ordinal);

            _testsMap[test.FullyQualifiedName] = test;
        }

        /// <summary>
        /// Returns null when no test was added or the name is unknown. A null qualifiedName makes
        /// the dictionary throw.
        /// </summary>
        public TestCase GetTestCaseByQualifiedName(string qualifiedName) {
            TestCase tc;
            if (_testsMap != null && _testsMap.TryGetValue(qualifiedName, out tc)) {
                return tc;
            }
            return null;
        }
    }
}
