using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.TestWindow.Extensibility;
using Renvilia.PHP.TestAdapter.PHPUnit;

namespace PHP.VisualStudio.TestAdapter.TestExplorer
{
    /// <summary>
    /// The tests of one PHPUnit configuration file, listed in the Test Explorer under a fake
    /// <see cref="Source"/> that holds the configuration's path.
    /// </summary>
    sealed class PhpTestContainer : ITestContainer
    {
        DateTime _timeStamp;

        public PhpTestContainer(ITestContainerDiscoverer discoverer, string source, string phpUnitPath, DateTime timeStamp)
        {
            Discoverer = discoverer ?? throw new ArgumentNullException(nameof(discoverer));
            Source = source;
            PhpUnitPath = phpUnitPath;
            TestSuites = PhpUnitParser.GetTestSuites(phpUnitPath, out _);
            _timeStamp = timeStamp;
        }

        PhpTestContainer(PhpTestContainer copy)
        {
            Discoverer = copy.Discoverer;
            Source = copy.Source;
            PhpUnitPath = copy.PhpUnitPath;
            TestSuites = copy.TestSuites;
            _timeStamp = copy._timeStamp;
        }

        public ITestContainerDiscoverer Discoverer { get; }

        public string Source { get; set; }

        /// <summary>
        /// Path of the PHPUnit configuration file.
        /// </summary>
        public string PhpUnitPath { get; }

        /// <summary>
        /// The test suites of the configuration, read when the container was made.
        /// </summary>
        public IReadOnlyList<PhpUnitTestSuite> TestSuites { get; }

        /// <summary>
        /// Marks the container as changed, so that the Test Explorer discovers its tests again: a
        /// file of its suites has changed.
        /// </summary>
        public void Touch()
        {
            _timeStamp = DateTime.UtcNow;
        }

        /// <summary>
        /// 0 for the same source with the same time stamp; any other result makes the Test Explorer
        /// discover the tests again.
        /// </summary>
        public int CompareTo(ITestContainer other)
        {
            if (!(other is PhpTestContainer container))
            {
                return -1;
            }

            var result = string.Compare(Source, container.Source, StringComparison.OrdinalIgnoreCase);
            return result != 0 ? result : _timeStamp.CompareTo(container._timeStamp);
        }

        public ITestContainer Snapshot() => new PhpTestContainer(this);
    }
}
