/*
 * A menu item that only shows whether JavaScript debugging on launch is currently on or off;
 * executing it does nothing. On each status query it starts hidden and disabled. If a startup
 * project is a web project, it reads the setting from the debugger wrapper, sets its label from
 * one of two resource strings, and then shows itself.
 */
using System;
using Renvilia.VisualStudio.ProjectSystem.Wrappers;
using Microsoft.VisualStudio.Shell;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger.Browser.Commands
{
    /// <summary>
    /// Keeps track of the currently selected Javascript debugging engine and displays this
    /// information on the main menu.
    /// </summary>
    internal class ScriptDebuggingMenuTextUpdater : OleMenuCommand
    {
        public ScriptDebuggingMenuTextUpdater() : 
            base(ExecHandler, (_, __) => { } , QueryStatusHandler, new System.ComponentModel.Design.CommandID(PackageGuids.guidPHPWebProjectSystemCommandSet, PackageIds.ScriptDebuggingMenu))
        {
        }

        [System.ComponentModel.Composition.Import]
        private IVsWrappersFactory VsWrappers { get; set; }
        
        /// <summary>
        /// Intentionally empty; the actual toggling is done by the ScriptDebuggingCommand pair.
        /// </summary>
        public static void ExecHandler(object sender, EventArgs e)
        {
        }

        public static void QueryStatusHandler(object sender, EventArgs e)
        {
            (sender as ScriptDebuggingMenuTextUpdater)?.QueryStatus();
        }

        private void QueryStatus()
        {
            // The reset runs on every query, so the label vanishes when the startup projects
            // change to non-web ones.
            Visible = false;
            Enabled = false;

            if (WebBrowsersMenuCommand.StartupProjectsContainWebProject(VsWrappers))
            {
                var isJsDebuggingEnabled = VsWrappers.GetVsDebuggerWrapper().IsJavaScriptDebuggingOnLaunchEnabled();
                // The text is chosen before the item becomes visible, so it never appears with a
                // stale label.
                Text = isJsDebuggingEnabled
                    ? Resources.ScriptDebuggingEnabledMenuText
                    : Resources.ScriptDebuggingDisabledMenuText;

                Visible = true;
                Enabled = true;
            }
        }
    }
}
