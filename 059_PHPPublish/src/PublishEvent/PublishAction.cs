/*
 * Defines a project-event action that publishes a project through a named publish profile, plus a
 * MEF-exported provider that hands the events infrastructure one such action per controller.
 * InvokeAsync reads the profile name and an optional file list from the binding parameters. It
 * then builds a Publisher over the project's publishable wrapper and limits publishing to the
 * listed files. The IProjectEventUI members supply a cached icon, an editor control and a one-line
 * summary for a binding.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.ProjectEvents;
using Renvilia.VisualStudio.ProjectEvents.UI;
using Renvilia.VisualStudio.Resources;
using Renvilia.VisualStudio.Shell;

namespace PHP.Publish.PublishEvent
{

    class PublishAction : IProjectAction, IProjectEventUI
    {
        /// <summary>
        /// Identifier of the action.
        /// </summary>
        public string Identifier => PublishEventConstants.PublishActionId;

        /// <summary>
        /// The <c>Publish</c> action's display name.
        /// </summary>
        public string DisplayName => EventsTexts.ActionPublish;

        /// <summary>
        /// The associated project.
        /// </summary>
        public IProject Project { get; }

        /// <summary>
        /// Resolved from the package singleton on every access, so the package instance must
        /// already exist when the action runs or its UI is built.
        /// </summary>
        private PhpPublishService PublishService => PhpPublishPackage.Instance.PublishService;

        public PublishAction(IProjectEventsController controller)
        {
            this.Project = (controller ?? throw new ArgumentNullException(nameof(controller))).Project;
        }

        public async Task<ProjectActionResult> InvokeAsync(IProjectEventsController controller, Dictionary<string, string> parameters, CancellationToken ct)
        {
            string profileName;

            // A missing, null or empty profile name skips publishing and falls through to the
            // invalid-parameters report below instead of throwing.
            if (parameters != null && parameters.TryGetValue(PublishEventConstants.ProfileParameter, out profileName) && !string.IsNullOrEmpty(profileName))
            {
                ct.ThrowIfCancellationRequested();

                string psFilesToPublish;
                // The files parameter is a semicolon-separated list compared case-insensitively,
                // e.g. "a.php;B.php" also matches "b.php". An absent or empty value leaves the set
                // null, meaning no filtering.
                var filesToPublish = parameters.TryGetValue(ProjectEventsConstants.FilesParameter, out psFilesToPublish) && !string.IsNullOrEmpty(psFilesToPublish)
                    ? new HashSet<string>(psFilesToPublish.Split(';'), StringComparer.InvariantCultureIgnoreCase)
                    : null;

                var publisher = new Publisher(
                    PublishService.GetOrCreatePublishableProject(this.Project),
                    profileName,
                    new PublishLogger(null));

                // The filter is called with each file name; with a null set it accepts every file.
                await publisher.PublishAsync(
                    (fname) => filesToPublish == null || filesToPublish.Contains(fname),
                    ct);

                return ProjectActionResult.Success;
            }

            // Tells the user where in the project properties the profile has to be chosen.
            controller.HandleOutput(this, "Publish profile name was not specified (Project '" + this.Project.ProjectName + "' -> Properties -> Events).");
            return ProjectActionResult.InvalidParameters;
        }

        #region IProjectEventUI implementation

        private ImageSource _icon;

        ImageSource IProjectEventUI.Icon
        {
            get
            {
                // Created on first request only and reused afterwards.
                if (_icon == null)
                {
                    _icon = Microsoft.VisualStudio.Imaging.KnownMonikers.PublishOnDemand.ToImageSource(16, 16);
                }
                return _icon;
            }
        }

        UserControl IProjectEventUI.CreateControl(ProjectActionBinding binding)
        {
            return new PublishActionControl(this.Project, binding);
        }

        string IProjectEventUI.GetDisplayText(ProjectActionBinding binding)
        {
            string profile;
            if (binding.TryGetParameter(PublishEventConstants.ProfileParameter, out profile) && !string.IsNullOrEmpty(profile))
            {
                return "Publish using '" + profile + "' ...";
            }

            // Null is returned when the binding holds no non-empty profile.
            return null;
        }
        #endregion

    }

    [Export(typeof(IProjectActionsProvider))]    
    class PublishActionsProvider : IProjectActionsProvider
    {
        public IEnumerable<IProjectAction> GetActions(IProjectEventsController controller)
        {
            // Yields exactly one action per controller, bound to that controller's project.
            yield return new PublishAction(controller);
        }
    }
}
