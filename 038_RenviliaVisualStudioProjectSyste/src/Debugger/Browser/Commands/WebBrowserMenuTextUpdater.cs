/*
 * Labels the web browser menu item from the browser provider's current snapshot. Each status query
 * first hides and disables the item. It shows the item only when a startup project is a web
 * project and a snapshot exists. The label has one of three forms: plain text when no browser is
 * selected, the multiple-browsers text when the selection splits into more than one part, and
 * otherwise the selected item itself inserted into a format string. Executing the command does
 * nothing.
 */
using System;
using Renvilia.VisualStudio.ProjectSystem.Wrappers;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Web.Application;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger.Browser.Commands
{
    /// <summary>
    /// Keeps track of the currently selected IBrowserInformation and displays this
    /// information on the main menu.
    /// </summary>
    internal class WebBrowserMenuTextUpdater : OleMenuCommand
    {
        public WebBrowserMenuTextUpdater() :
            base(ExecHandler, (_, __) => { }, QueryStatusHandler, new System.ComponentModel.Design.CommandID(PackageGuids.guidPHPWebProjectSystemCommandSet, PackageIds.DebugTargetMenuWebBrowsersMenu))
        {
        }

        [System.ComponentModel.Composition.Import]
        private IWebBrowserProvider WebBrowserProvider { get; set; }
        
        [System.ComponentModel.Composition.Import]
        private IVsWrappersFactory VsWrappers { get; set; }
        
        public static void ExecHandler(object sender, EventArgs e)
        {
        }

        public static void QueryStatusHandler(object sender, EventArgs e)
        {
            (sender as WebBrowserMenuTextUpdater)?.QueryStatus();
        }

        private void QueryStatus()
        {
            Visible = false;
            Enabled = false;

            // Only enable/update the web browser menu command in case of a web project.
            if (WebBrowsersMenuCommand.StartupProjectsContainWebProject(VsWrappers))
            {
                // With WebBrowserProvider, reading CurrentSnapshot sets up the provider lazily.
                // The value can be null until the browser service has reported information.
                IBrowserInformation browserInfo = WebBrowserProvider.CurrentSnapshot;
                // With no snapshot, the item stays hidden and disabled.
                if (browserInfo != null)
                {
                    if (!string.IsNullOrEmpty(browserInfo.SelectedItem))
                    {
                        // Only the number of parts is used here; more than one part means several
                        // browsers are selected.
                        var selectedBrowsers = browserInfo.SelectedItem.SplitSelection();
                        if (selectedBrowsers.Length > 1)
                        {
                            Text = string.Format(Resources.WebBrowserMenuText, Resources.MultipleBrowsersText);
                        }
                        else
                        {
                            // A single selection shows the whole SelectedItem string unchanged.
                            Text = string.Format(Resources.WebBrowserMenuText, browserInfo.SelectedItem);
                        }
                    }
                    else
                    {
                        Text = Resources.PlainWebBrowserMenuText;
                    }

                    Visible = true;
                    Enabled = true;
                }
            }
        }
    }
}
