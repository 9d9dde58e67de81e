// Stand-in for the project system core (Microsoft.VisualStudio.ProjectSystem), which no registry
// serves: only the types and members that the parts call.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;

namespace Microsoft.VisualStudio.ProjectSystem
{
    /// <summary>
    /// MEF metadata: the precedence of a part among the parts of one contract; higher comes first.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class OrderAttribute : Attribute
    {
        public OrderAttribute(int orderPrecedence)
        {
            OrderPrecedence = orderPrecedence;
        }

        public int OrderPrecedence { get; }
    }

    /// <summary>
    /// Exports a command group handler for the command set of the given GUID.
    /// </summary>
    [MetadataAttribute]
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ExportCommandGroupAttribute : ExportAttribute
    {
        public ExportCommandGroupAttribute(string groupGuid)
            : base(typeof(IAsyncCommandGroupHandler))
        {
            Group = new Guid(groupGuid);
        }

        public Guid Group { get; }
    }

    [Flags]
    public enum CommandStatus
    {
        NotSupported = 0,
        Supported = 1,
        Enabled = 2,
        Latched = 4,
        Ninched = 8,
        Invisible = 16,
    }

    /// <summary>
    /// The answer of a handler to a status query: whether it handled the command, the text to show
    /// and the status.
    /// </summary>
    public struct CommandStatusResult
    {
        public static readonly CommandStatusResult Unhandled = new CommandStatusResult(false, null, CommandStatus.NotSupported);

        public CommandStatusResult(bool handled, string commandText, CommandStatus status)
        {
            Handled = handled;
            CommandText = commandText;
            Status = status;
        }

        public bool Handled { get; }

        public string CommandText { get; }

        public CommandStatus Status { get; }

        public Task<CommandStatusResult> AsTask() => Task.FromResult(this);
    }

    /// <summary>
    /// Handles the commands of one command group for the selected project tree nodes.
    /// </summary>
    public interface IAsyncCommandGroupHandler
    {
        Task<CommandStatusResult> GetCommandStatusAsync(IImmutableSet<IProjectTree> nodes, long commandId, bool focused, string commandText, CommandStatus progressiveStatus);

        Task<bool> TryHandleCommandAsync(IImmutableSet<IProjectTree> nodes, long commandId, bool focused, long commandExecuteOptions, IntPtr variantArgIn, IntPtr variantArgOut);
    }

    /// <summary>
    /// A set of flags of a project tree node.
    /// </summary>
    public struct ProjectTreeFlags
    {
        private readonly ImmutableHashSet<string> _flags;

        private ProjectTreeFlags(ImmutableHashSet<string> flags)
        {
            _flags = flags;
        }

        public static ProjectTreeFlags Create(string flag) => new ProjectTreeFlags(ImmutableHashSet.Create(StringComparer.OrdinalIgnoreCase, flag));

        /// <summary>
        /// True when every flag of <paramref name="flags"/> is in this set.
        /// </summary>
        public bool Contains(ProjectTreeFlags flags)
        {
            if (flags._flags == null)
                return true;
            return _flags != null && _flags.IsSupersetOf(flags._flags);
        }

        public ProjectTreeFlags Union(ProjectTreeFlags flags)
        {
            if (_flags == null) return flags;
            if (flags._flags == null) return this;
            return new ProjectTreeFlags(_flags.Union(flags._flags));
        }

        public static class Common
        {
            public static readonly ProjectTreeFlags ProjectRoot = Create("ProjectRoot");
            public static readonly ProjectTreeFlags Folder = Create("Folder");
            public static readonly ProjectTreeFlags FileOnDisk = Create("FileOnDisk");
        }
    }

    /// <summary>
    /// An image of an image manifest: its GUID and id.
    /// </summary>
    public sealed class ProjectImageMoniker
    {
        public ProjectImageMoniker(Guid guid, int id)
        {
            Guid = guid;
            Id = id;
        }

        public Guid Guid { get; }

        public int Id { get; }
    }

    /// <summary>
    /// A node of the project tree.
    /// </summary>
    public interface IProjectTree
    {
        string Caption { get; }

        string FilePath { get; }

        ProjectTreeFlags Flags { get; }

        IProjectTree Parent { get; }

        IReadOnlyList<IProjectTree> Children { get; }
    }

    public static class ProjectTreeExtensions
    {
        /// <summary>
        /// The root is the node without a parent.
        /// </summary>
        public static bool IsRoot(this IProjectTree tree) => tree.Parent == null;
    }

    public interface IProjectTreeCustomizablePropertyContext
    {
        string ItemName { get; }

        ProjectTreeFlags ParentNodeFlags { get; }
    }

    public interface IProjectTreeCustomizablePropertyValues
    {
        ProjectTreeFlags Flags { get; }

        ProjectImageMoniker Icon { get; set; }

        ProjectImageMoniker ExpandedIcon { get; set; }
    }

    /// <summary>
    /// Adjusts the properties (such as the icon) of project tree nodes.
    /// </summary>
    public interface IProjectTreePropertiesProvider
    {
        void CalculatePropertyValues(IProjectTreeCustomizablePropertyContext propertyContext, IProjectTreeCustomizablePropertyValues propertyValues);
    }

    /// <summary>
    /// The capabilities a project declares.
    /// </summary>
    public interface IProjectCapabilitiesScope
    {
        bool Contains(string capability);
    }

    /// <summary>
    /// A loaded project, before a configuration is chosen.
    /// </summary>
    public interface UnconfiguredProject
    {
        string FullPath { get; }

        IProjectCapabilitiesScope Capabilities { get; }

        IUnconfiguredProjectServices Services { get; }
    }

    /// <summary>
    /// A project in one configuration.
    /// </summary>
    public interface ConfiguredProject
    {
        UnconfiguredProject UnconfiguredProject { get; }

        IProjectCapabilitiesScope Capabilities { get; }
    }

    public interface IUnconfiguredProjectServices
    {
        /// <summary>
        /// The IDE object that hosts the project (its hierarchy).
        /// </summary>
        object HostObject { get; }

        IProjectThreadingService ThreadingPolicy { get; }

        ConfiguredProject ActiveConfiguredProject { get; }
    }

    /// <summary>
    /// The project system's view of the IDE's main thread.
    /// </summary>
    public interface IProjectThreadingService
    {
        JoinableTaskContextNode JoinableTaskContext { get; }

        JoinableTaskFactory JoinableTaskFactory { get; }

        bool IsOnMainThread { get; }

        void ExecuteSynchronously(Func<Task> asyncAction);

        T ExecuteSynchronously<T>(Func<Task<T>> asyncAction);

        JoinableTaskFactory.MainThreadAwaitable SwitchToUIThread();
    }

    /// <summary>
    /// Imports the part of type <typeparamref name="T"/> of the active configuration.
    /// </summary>
    public class ActiveConfiguredProject<T>
    {
        private readonly Func<T> _value;

        public ActiveConfiguredProject(Func<T> value)
        {
            _value = value;
        }

        public T Value => _value();
    }

    /// <summary>
    /// A part the project loads and unloads with it.
    /// </summary>
    public interface IProjectDynamicLoadComponent
    {
        Task LoadAsync();

        Task UnloadAsync();
    }

    /// <summary>
    /// Runs <see cref="Initialize"/> at most once (on <see cref="EnsureInitialized"/>) and
    /// <see cref="Dispose(bool)"/> at most once.
    /// </summary>
    public abstract class OnceInitializedOnceDisposed : IDisposable
    {
        private readonly object _syncObject = new object();
        private bool _isInitialized;

        protected OnceInitializedOnceDisposed()
        {
        }

        public bool IsDisposed { get; private set; }

        protected bool IsInitialized => _isInitialized;

        protected void EnsureInitialized()
        {
            lock (_syncObject)
            {
                if (IsDisposed)
                    throw new ObjectDisposedException(GetType().Name);
                if (_isInitialized)
                    return;
                _isInitialized = true;
            }
            Initialize();
        }

        protected abstract void Initialize();

        protected abstract void Dispose(bool disposing);

        public void Dispose()
        {
            lock (_syncObject)
            {
                if (IsDisposed)
                    return;
                IsDisposed = true;
            }
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Asynchronous form of <see cref="OnceInitializedOnceDisposed"/>: the initialization and
    /// disposal run at most once each, on the given task factory.
    /// </summary>
    public abstract class OnceInitializedOnceDisposedAsync : IDisposable
    {
        private readonly AsyncLazy<bool> _initialization;
        private Task _disposal;

        protected OnceInitializedOnceDisposedAsync(JoinableTaskContextNode joinableTaskContextNode)
        {
            JoinableFactory = joinableTaskContextNode.Factory;
            _initialization = new AsyncLazy<bool>(async () =>
            {
                await InitializeCoreAsync(default);
                return true;
            }, JoinableFactory);
        }

        protected JoinableTaskFactory JoinableFactory { get; }

        public bool IsDisposed => _disposal != null;

        protected Task InitializeAsync(System.Threading.CancellationToken cancellationToken = default)
        {
            if (IsDisposed)
                throw new ObjectDisposedException(GetType().Name);
            return _initialization.GetValueAsync(cancellationToken);
        }

        protected abstract Task InitializeCoreAsync(System.Threading.CancellationToken cancellationToken);

        protected abstract Task DisposeCoreAsync(bool initialized);

        public Task DisposeAsync()
        {
            lock (_initialization)
            {
                if (_disposal == null)
                    _disposal = DisposeCoreAsync(_initialization.IsValueCreated);
            }
            return _disposal;
        }

        /// <summary>
        /// Disposes synchronously, waiting for <see cref="DisposeAsync"/>.
        /// </summary>
        public void Dispose()
        {
            JoinableFactory.Run(DisposeAsync);
        }
    }
}
