/*
 * Runs a publish of the selected hierarchy items on a background thread and reports the outcome
 * through the base class's started, finished and failed events. It raises the started event first.
 * It then resolves the project from the first item's hierarchy and attaches a logger to the Output
 * window's debug pane when one is available. Next it reads the selected profile name, builds a
 * folder tree from the expanded selection and hands that tree to a publisher. Only a true result
 * from the publisher counts as success; an empty selection, a missing profile or any exception
 * raises the failed event with null arguments.
 */
using Renvilia.VisualStudio.Shell;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Core;
using System;
using System.Collections.Generic;

using Task = System.Threading.Tasks.Task;

namespace PHP.Publish
{
    /// <summary>
    ///  Task class for publishing the selected items in a remote thread
    /// </summary>
    internal class PublishTask : RemoteTask
    {
        #region Private Member Fields
        /// <summary>
        /// The list passed to the constructor is stored as is, and its first item decides which
        /// project gets published.
        /// </summary>
        private List<VsHierarchyItem> _selectedItems;
        #endregion

        #region Constructor
        public PublishTask(List<VsHierarchyItem> selectedItems)
        {
            _selectedItems = selectedItems;
        }
        #endregion

        #region Thread Task execution directive
        /// <summary>
        /// The remote thread entry point. This method is started with ProcessWorkItem
        /// which queues the task and signals the event to start the remote thread.
        /// </summary>
        public void PublishSelection()
        {
            this.RaiseEventWorkStarted();

            // Stays false unless the publisher returns true, so every other path through the
            // method ends in the failed event.
            bool success = false;

            if (_selectedItems.Count > 0)
            {
                try
                {
                    // Only the first item's hierarchy is used, so all selected items go to this
                    // one project's publisher and profile.
                    var publishableProject = PhpPublishPackage.Instance.PublishService.GetPublishableProject(_selectedItems[0].Hierarchy);

                    var outputWindow = Package.GetGlobalService(typeof(SVsOutputWindow)) as IVsOutputWindow;

                    IVsOutputWindowPane outputWindowPane;

                    PublishLogger logger = null;
                    // If the output window service or its debug pane cannot be obtained, the
                    // logger stays null and the publish still runs, just without any log output.
                    if (outputWindow != null &&
                        Microsoft.VisualStudio.ErrorHandler.Succeeded(
                            outputWindow.GetPane(
                                Microsoft.VisualStudio.VSConstants.GUID_OutWindowDebugPane,
                                out outputWindowPane)))
                    {
                        logger = new PublishLogger(outputWindowPane);
                    }

                    string profileName;

                    if (!FileSetPublisher.TryGetSelectedProfileName(publishableProject, out profileName))
                    {
                        // With a null logger the message is skipped and the result is a plain
                        // failure.
                        logger?.LogMessage("Publish can't start. No publish profile selected.");
                    }
                    else
                    {
                        PublishFolder selectedItems =
                            FileSetPublisher.BuildPublishItemsTree(FileSetPublisher.ExpandSelection(_selectedItems));

                        Publisher publisher =
                            new Publisher(publishableProject, profileName, logger);

                        SolutionConfiguration2 activeConfiguration = Utils.GetActiveConfiguration();

                        // For a configuration named Debug on platform Any CPU this yields ",
                        // Configuration: Debug Any CPU ------"; with no active configuration it is
                        // just " ------".
                        var activeConfigurationString =
                            activeConfiguration != null
                            ? string.Format(", Configuration: {0} {1} ------",
                                activeConfiguration.Name, activeConfiguration.PlatformName)
                            : " ------";

                        logger?.LogMessageWithNoPrefix(string.Format("------ Publish started: Project: {0} {1}", publishableProject.Caption, activeConfigurationString));

                        if (publisher.PublishSelection(selectedItems))
                        {
                            success = true;
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            // The events are raised synchronously on this background thread, so subscribed
            // handlers also run there, not on the UI thread.
            if (success)
            {
                this.RaiseEventWorkFinished();
            }
            else
            {
                this.RaiseEventWorkFailed(null);
            }
        }
        #endregion
    }
}
