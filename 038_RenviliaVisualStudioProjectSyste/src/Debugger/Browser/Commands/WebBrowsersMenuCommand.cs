/*
 * A dynamic menu with one item per entry in the current snapshot's WebBrowsers list, limited to
 * MaxBrowsers items. Choosing an item selects that browser through the provider. The first status
 * query or execution that finds a web startup project links an ActionBlock to the provider's
 * broadcast block. After that, every new snapshot goes to BrowserFilesChanged, which replaces
 * CurrentBrowserInformation when something relevant changed and asks the shell on the main thread
 * to refresh command UI. Dispose removes the link. StartupProjectsContainWebProject is public and
 * static so the other browser and script commands can share the web-project check.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Web.Application;
using System.Threading.Tasks.Dataflow;
using System.ComponentModel.Composition;
using System.Threading.Tasks;
using Renvilia.VisualStudio.ProjectSystem.Wrappers;

namespace Renvilia.VisualStudio.ProjectSystem.Debugger.Browser.Commands
{
    /// <summary>
    /// Keeps track of the currently selected IBrowserInformation and displays this
    /// information on the main menu.
    /// </summary>
    internal sealed class WebBrowsersMenuCommand : DynamicMenuCommand, IDisposable
    {
        /// <summary>
        /// Passed to the provider in place of a browser name when the multiple-browsers entry is
        /// chosen.
        /// </summary>
        public const string ReselectMultipleBrowsers = "ReselectMultipleBrowsers";
        /// <summary>
        /// MaxBrowsers goes to the base class together with the command ID of the first item.
        /// </summary>
        public WebBrowsersMenuCommand(int cmdId) : base(new CommandID(PackageGuids.guidPHPWebProjectSystemCommandSet, cmdId), MaxBrowsers)
        {
        }

        const int MaxBrowsers = 25;

        [Import]
        private IWebBrowserProvider WebBrowserProvider { get; set; }
        
        [Import]
        private IVsWrappersFactory VsWrappers { get; set; }
        
        /// <summary>
        /// Set before linking, so the body of Initialize runs only once for this instance.
        /// </summary>
        private bool IsInitialized { get; set; }

        private IDisposable BrowserInformationMetadataLink { get; set; }

        /// <summary>
        /// The last snapshot accepted by BrowserFilesChanged, read by both the status and execute
        /// paths.
        /// </summary>
        private IBrowserInformation CurrentBrowserInformation { get; set; }

        public void Initialize()
        {
            if (!IsInitialized)
            {
                IsInitialized = true;

                // Each snapshot broadcast by the provider is handed to BrowserFilesChanged.
                var updatedInformationBlock = new ActionBlock<IBrowserInformation>(BrowserFilesChanged);

                BrowserInformationMetadataLink = WebBrowserProvider.BrowserSourceBlock.LinkTo(
                    updatedInformationBlock);
                // The link is made before this read, so a snapshot published in between still
                // reaches BrowserFilesChanged rather than being lost.
                CurrentBrowserInformation = WebBrowserProvider.CurrentSnapshot;
            }
        }

        public async Task BrowserFilesChanged(IBrowserInformation update)
        {
            var changes = update.GetChanges(CurrentBrowserInformation);
            // The null check accepts the first update unconditionally; later updates are taken
            // only if the selection or the browser list changed.
            if (CurrentBrowserInformation == null || changes.SelectionChanged || changes.WebBrowsersChanged)
            {
                CurrentBrowserInformation = update;
                
                // Multiple browser selection changes: Refresh IDE commands
                var vsThreading = VsWrappers.GetVsThreadingWrapper();
                // The refresh runs as a queued task, so the work after the first await happens off
                // this call.
                await vsThreading.RunAsync(async () =>
                {
                    // Ensure async to prevent VS from being confused about the package loading
                    await Task.Yield();

                    await vsThreading.SwitchToMainThreadAsync();
                    // Requests a command UI refresh so the menu items are queried again against
                    // the new snapshot.
                    VsWrappers.GetVsShellWrapper().UpdateCommandUIAsync(false);
                });
            }
        }

        public override bool ExecCommand(int cmdIndex, EventArgs e)
        {
            // Only enable the web browser menu command in case of a web project
            if (StartupProjectsContainWebProject(VsWrappers))
            { 
                // Lazy subscription, so the dataflow link exists only once a web startup project
                // has been seen.
                Initialize();

                var browserInfo = CurrentBrowserInformation;
                if (browserInfo != null)
                {
                    string browser = GetBrowserAtIndex(cmdIndex, browserInfo);
                    if (browser != null)
                    {
                        // An ordinal comparison with the resource text recognizes the special
                        // multiple-browsers entry in the list.
                        if (Resources.MultipleBrowsersText.Equals(browser, StringComparison.Ordinal))
                        {
                            // Reselect multiple browser choices in dialog
                            WebBrowserProvider.SetSelectedBrowser(ReselectMultipleBrowsers);
                        }
                        else
                        {
                            // Select new browser
                            WebBrowserProvider.SetSelectedBrowser(browser);
                        }
                        // Only an index that maps to a browser counts as handled; everything else
                        // falls through to false.
                        return true;
                    }
                }
            }
            return false;
        }

        public override bool QueryStatusCommand(int cmdIndex, EventArgs e)
        {
            // Reset first so an index past the end of the list, or a non-web startup project,
            // leaves the item hidden and unchecked.
            Visible = false;
            Enabled = false;
            Checked = false;

            // Only enable/update the web browser menu command in case of a web project
            if (StartupProjectsContainWebProject(VsWrappers))
            {  
                Initialize();

                var browserInfo = CurrentBrowserInformation;
                if (browserInfo != null)
                {
                    var browser = GetBrowserAtIndex(cmdIndex, browserInfo);
                    if (browser != null) 
                    {
                        // The multiple-browsers entry shows the names of the selected browsers
                        // instead of its own label.
                        Text = Resources.MultipleBrowsersText.Equals(browser, StringComparison.Ordinal)
                            ? GetMultipleBrowsersMenuText(browserInfo) : browser; 
                        Visible = true;
                        Enabled = true;
                        Checked = browserInfo.IsSelectedBrowser(browser);
                        MatchedCommandId = 0;
                        return true;
                    }
                }
            }
            return false;
        }

        private string GetBrowserAtIndex(int index, IBrowserInformation browserInfo)
        {
            var webBrowsers = browserInfo.WebBrowsers;
            // Indexes at or past the end give null, which both callers treat as no item. For
            // example, with three browsers, index 3 returns null.
            if (index >= webBrowsers.Count)
            {
                return null;
            }
            return webBrowsers[index];
        }

        private string GetMultipleBrowsersMenuText(IBrowserInformation browserInfo)
        {
            var selectedBrowsers = browserInfo.GetSelectedWebBrowsers();
            // Two or fewer names are joined, for example "A, B". With three or more, only the
            // first two go into the second format string.
            if (selectedBrowsers.Count <= 2)
            {
                return string.Format(Resources.MultipleBrowsersMenuText, String.Join(", ", selectedBrowsers));
            }
            else
            {
                return string.Format(Resources.MultipleBrowsersMenuText2, selectedBrowsers.First(), selectedBrowsers[1]);
            }
        }

        public void Dispose()
        {
            // Clearing the reference makes a second Dispose do nothing.
            if (BrowserInformationMetadataLink != null)
            {
                BrowserInformationMetadataLink.Dispose();
                BrowserInformationMetadataLink = null;
            }
        }

        /// <summary>
        /// True when at least one startup project reports IsWebProject.
        /// </summary>
        public static bool StartupProjectsContainWebProject(IVsWrappersFactory vsWrappers) =>
            vsWrappers.GetVsSolutionWrapper().GetStartupProjects().FirstOrDefault(p => p.IsWebProject) != null;
    }
}
