/*
 * Routes project-tree command queries and executions to derived handlers by command ID. Each
 * handler class carries a ProjectCommandAttribute that does two things. It exports the class to
 * MEF as an IAsyncCommandGroupHandler, with its group GUID and IDs as metadata. Read back by
 * reflection on first use, it also supplies the IDs that the public interface methods compare
 * against. A matching ID is forwarded to the abstract overloads without the ID, and any other ID
 * yields Unhandled or false. The single-node variant passes on only selections of exactly one tree
 * node.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using Microsoft;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Threading;
using static Renvilia.VisualStudio.ProjectSystem.Commands.GetCommandStatusResult;

namespace Renvilia.VisualStudio.ProjectSystem.Input
{
    internal abstract class AbstractProjectCommand : IAsyncCommandGroupHandler
    {
        private readonly Lazy<long[]> _commandIds;

        protected AbstractProjectCommand()
        {
            // The attribute lookup is deferred until the first status query or execution and then
            // cached. GetType() returns the most derived class, so the attribute found is the one
            // on the concrete handler.
            _commandIds = new Lazy<long[]>(() =>
            {
                return GetCommandIds(this);
            });
        }

        private static long[] GetCommandIds(AbstractProjectCommand command) 
        {
            var attribute = Attribute.GetCustomAttribute(command.GetType(), typeof(ProjectCommandAttribute)) as ProjectCommandAttribute;
            // A handler class without the attribute fails here on first use, not when it is
            // constructed.
            Assumes.NotNull(attribute);

            return attribute.CommandIds;
        }

        public Task<CommandStatusResult> GetCommandStatusAsync(IImmutableSet<IProjectTree> nodes, long commandId, bool focused, string commandText, CommandStatus progressiveStatus)
        {
            Requires.NotNull(nodes, nameof(nodes));

            // This scans the declared IDs in order. With IDs {256, 289, 290}, a commandId of 289
            // is forwarded and 300 returns Unhandled.
            foreach (var id in _commandIds.Value)
            {
                if (id == commandId)
                {
                    return GetCommandStatusAsync(nodes, focused, commandText, progressiveStatus);
                }
            }

            return Unhandled;
        }

        public Task<bool> TryHandleCommandAsync(IImmutableSet<IProjectTree> nodes, long commandId, bool focused, long commandExecuteOptions, IntPtr variantArgIn, IntPtr variantArgOut)
        {
            Requires.NotNull(nodes, nameof(nodes));

            foreach (var id in _commandIds.Value)
            {
                if (id == commandId) 
                {
                    return TryHandleCommandAsync(nodes, focused, commandExecuteOptions, variantArgIn, variantArgOut);
                }
            }

            // False tells the caller that this handler did not execute the command.
            return TplExtensions.FalseTask;
        }

        protected abstract Task<CommandStatusResult> GetCommandStatusAsync(IImmutableSet<IProjectTree> nodes, bool focused, string commandText, CommandStatus progressiveStatus);

        protected abstract Task<bool> TryHandleCommandAsync(IImmutableSet<IProjectTree> nodes, bool focused, long commandExecuteOptions, IntPtr variantArgIn, IntPtr variantArgOut);
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface, AllowMultiple = false)]
    [MetadataAttribute]
    class ProjectCommandAttribute : ExportAttribute
    {
        public long[] CommandIds { get; }

        public Guid Group { get; }

        public ProjectCommandAttribute(string group, long commandId) : this(group, new long[] { commandId }) { }

        public ProjectCommandAttribute(string group, params long[] commandIds) : base(typeof(IAsyncCommandGroupHandler))
        {
            // A malformed GUID string throws FormatException when the attribute is instantiated.
            Group = new Guid(group);
            CommandIds = commandIds;
        }
    }

    internal abstract class AbstractSingleNodeProjectCommand : AbstractProjectCommand
    {
        protected abstract Task<CommandStatusResult> GetCommandStatusAsync(IProjectTree node, bool focused, string commandText, CommandStatus progressiveStatus);

        protected abstract Task<bool> TryHandleCommandAsync(IProjectTree node, bool focused, long commandExecuteOptions, IntPtr variantArgIn, IntPtr variantArgOut);

        protected sealed override Task<CommandStatusResult> GetCommandStatusAsync(IImmutableSet<IProjectTree> nodes, bool focused, string commandText, CommandStatus progressiveStatus)
        {
            // Zero or several selected nodes report Unhandled, and execution below likewise
            // returns false unless exactly one node is selected.
            if (nodes.Count == 1)
            {
                return GetCommandStatusAsync(nodes.First(), focused, commandText, progressiveStatus);
            }

            return Unhandled;
        }

        protected sealed override Task<bool> TryHandleCommandAsync(IImmutableSet<IProjectTree> nodes, bool focused, long commandExecuteOptions, IntPtr variantArgIn, IntPtr variantArgOut)
        {
            if (nodes.Count == 1)
            {
                return TryHandleCommandAsync(nodes.First(), focused, commandExecuteOptions, variantArgIn, variantArgOut);
            }

            return TplExtensions.FalseTask;
        }
    }
}
