/*
 * Exposes test cases with a version number; each test case reference gives its file, line number,
 * qualified name, display name and test groups.
 */
using System;
using System.Collections.Generic;

namespace PHP.VisualStudio.Language.Nodes.Frameworks
{
    public interface ITestCaseProviderFramework
    {
        IEnumerable<ITestCaseReference> TestCases { get; }
        int Version { get; }
    }

    public interface ITestCaseReference
    {
        string FilePath { get; }
        int LineNumber { get; }
        string FullyQualifiedName { get; }
        string DisplayName { get; }
        IEnumerable<string> TestGroups { get; }
    }
}
