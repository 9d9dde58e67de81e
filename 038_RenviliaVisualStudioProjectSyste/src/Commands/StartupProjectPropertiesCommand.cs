/*
 * Implements command 21, which opens a fixed project property page for the project's hierarchy.
 * Execution switches to the main thread before touching the host object. Status queries always
 * report the command as unhandled.
 */
using System;
using System.Threading.Tasks;

using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

namespace Renvilia.VisualStudio.ProjectSystem.Commands
{
	/// <summary>
	/// Project properties command implementation.
	/// </summary>
	internal class StartupProjectPropertiesCommand : ProjectCommand
	{
		private IUnconfiguredProjectServices UnconfiguredProjectServices { get; }

		public StartupProjectPropertiesCommand(IUnconfiguredProjectServices UnconfiguredProjectServices)
			: base(21)
		{
			this.UnconfiguredProjectServices = UnconfiguredProjectServices;
		}

		public async override Task<bool> ExecuteCommandAsync(System.Collections.Immutable.IImmutableSet<IProjectTree> nodes, long commandId, bool focused, long commandExecuteOptions, nint variantArgIn, nint variantArgOut)
		{
			// The hierarchy and the property page are shell objects, so the thread switch must
			// come before HostObject is read.
			await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

			// When the services or host object are null, or the host is not an IVsHierarchy,
			// nothing opens, but the method still returns true.
			if (this.UnconfiguredProjectServices?.HostObject is IVsHierarchy hierarchy)
			{
				VisualStudio.Shell.ShellUtils.OpenProjectPropertyPage(hierarchy, new Guid("4F60C6A0-F5A8-4442-8C95-3A0A30CFF4C2"));
			}

			return true;
		}

		public override Task<CommandStatusResult> GetCommandStatusAsync(System.Collections.Immutable.IImmutableSet<IProjectTree> nodes, long commandId, bool focused, string commandText, CommandStatus progressiveStatus)
		{
			return GetCommandStatusResult.Unhandled;
		}
	}
}
