using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio.TestPlatform.ObjectModel;
using Microsoft.VisualStudio.TestPlatform.ObjectModel.Adapter;

namespace Renvilia.Tests.TestAdapter
{
    /// <summary>
    /// A temp folder that a test writes its PHP project into, deleted after each test, and a sink for
    /// the tests that discovery reports.
    /// </summary>
    public abstract class TestFolder : IDisposable
    {
        protected readonly string _root;

        protected TestFolder(string prefix)
        {
            _root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"))).FullName;
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        protected string Write(string relativePath, string content)
        {
            var path = Path.Combine(_root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        protected sealed class Sink : ITestCaseDiscoverySink
        {
            public readonly List<TestCase> Tests = new List<TestCase>();
            public void SendTestCase(TestCase discoveredTest) => Tests.Add(discoveredTest);
        }
    }
}
