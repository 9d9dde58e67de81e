/*
 * A menu command that turns JavaScript debugging on launch on or off; the command ID given to the
 * constructor decides the direction. Both its execute path and its status path do nothing unless
 * WebBrowsersMenuCommand.StartupProjectsContainWebProject finds a web project among the startup
 * projects. The status path also checks whichever of the enable/disable pair matches the
 * debugger's current setting, so the two commands behave like radio items.
 */
using System;
using Renvilia.VisualStudio.ProjectSystem.Wrappers;
using Microsoft.VisualStudio.Shell;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger.Browser.Commands
{
    internal class ScriptDebuggingCommand : OleMenuCommand
    {
        public ScriptDebuggingCommand(int cmdId) :
            base(ExecHandler, (_,__) => { }, QueryStatusHandler, new System.ComponentModel.Design.CommandID(PackageGuids.guidPHPWebProjectSystemCommandSet, cmdId))
        {
        }

        [System.ComponentModel.Composition.Import]
        protected IVsWrappersFactory VsWrappers { get; set; }
        
        public static void ExecHandler(object sender, EventArgs e)
        {
            (sender as ScriptDebuggingCommand)?.Exec();
        }

        private void Exec()
        {
            // Only enable/disable the script debugging engine in case of a web solution.
            if (WebBrowsersMenuCommand.StartupProjectsContainWebProject(VsWrappers))
            {
                // Any ID other than the enable ID, such as the disable ID, passes false and so
                // turns script debugging off.
                VsWrappers.GetVsDebuggerWrapper().SetEnableJavaScriptDebuggingOnLaunch(CommandID.ID == PackageIds.cmdidEnableScriptDebugging);
            }
        }

        public static void QueryStatusHandler(object sender, EventArgs e)
        {
            (sender as ScriptDebuggingCommand)?.QueryStatus();
        }

        private void QueryStatus()
        {
            // These reset on every status query, so the command is hidden again as soon as no
            // startup project is a web project.
            Visible = false;
            Enabled = false;
            
            if (WebBrowsersMenuCommand.StartupProjectsContainWebProject(VsWrappers))
            {
                Visible = true;
                Enabled = true;

                var isEnabled = VsWrappers.GetVsDebuggerWrapper().IsJavaScriptDebuggingOnLaunchEnabled();

                // Exactly one of the pair is checked. For example, with debugging enabled, the
                // enable command gets true and the disable command gets false.
                this.Checked = (isEnabled && this.CommandID.ID == PackageIds.cmdidEnableScriptDebugging)
                    || (!isEnabled && this.CommandID.ID == PackageIds.cmdidDisableScriptDebugging);
            }
        }
    }
}
