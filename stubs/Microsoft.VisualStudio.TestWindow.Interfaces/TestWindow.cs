// Stand-in: the IDE's test window interfaces (test containers, their discoverers), which no registry serves.
using System;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.TestWindow.Extensibility
{
    /// <summary>
    /// Finds the containers (sources) of tests for the executor at <see cref="ExecutorUri"/>.
    /// </summary>
    public interface ITestContainerDiscoverer
    {
        Uri ExecutorUri { get; }

        IEnumerable<ITestContainer> TestContainers { get; }

        /// <summary>Raised when <see cref="TestContainers"/> has changed.</summary>
        event EventHandler TestContainersUpdated;
    }

    /// <summary>
    /// A source of tests. The Test Explorer discovers the tests of a container again when a new
    /// snapshot of it compares as different to the old one.
    /// </summary>
    public interface ITestContainer
    {
        ITestContainerDiscoverer Discoverer { get; }

        string Source { get; }

        int CompareTo(ITestContainer other);

        ITestContainer Snapshot();
    }

    /// <summary>
    /// The state of the Test Explorer's operations.
    /// </summary>
    public interface IOperationState
    {
        event EventHandler<OperationStateChangedEventArgs> StateChanged;
    }

    public class OperationStateChangedEventArgs : EventArgs
    {
        public OperationStateChangedEventArgs(TestOperationStates state)
        {
            State = state;
        }

        public TestOperationStates State { get; }
    }

    [Flags]
    public enum TestOperationStates
    {
        None = 0,
        ChangeDetectionStarting = 1,
        ChangeDetectionFinished = 2,
    }
}
