/*
 * Menu command that opens the profiler tool window. The status handler labels the item from the
 * profiler resources and sets Enabled, Supported and Visible from the Enabled property, which is
 * constant true, so the item is always shown. Invoking the command asks the shell helper to show a
 * ProfilerToolWindowPane, and the out value is discarded.
 */
using Renvilia.VisualStudio.Profiler.ToolWindow;
using Renvilia.VisualStudio.Resources;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools;
using System;
using System.ComponentModel.Design;

namespace PHP.Project.Commands
{
    /// <summary>
    /// Profiler command
    /// </summary>
    internal sealed class ProfilerCommand : Command
    {
        private readonly Microsoft.VisualStudio.Shell.Package _package;

        /// <summary>
        /// The command id is fixed in code rather than passed to the constructor; CommandId reports
        /// it as an int.
        /// </summary>
        private uint _commandId => 261u;
        private bool Enabled => true;

        public ProfilerCommand(Microsoft.VisualStudio.Shell.Package package)
        {
            _package = package ?? throw new ArgumentNullException(nameof(package));
        }

        public override EventHandler BeforeQueryStatus => QueryStatusMethod;

        private void QueryStatusMethod(object sender, EventArgs args)
        {
            (sender as OleMenuCommand).Text = Profiler.OpenProfilerCommand;
            (sender as OleMenuCommand).Enabled = (sender as OleMenuCommand).Supported = (sender as OleMenuCommand).Visible = Enabled;
        }

        public override void DoCommand(object sender, EventArgs args)
        {
            ShellUtils.ShowToolWindow<ProfilerToolWindowPane>(out _);
        }

        public override int CommandId => (int)_commandId;
    }
}
