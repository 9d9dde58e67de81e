using Microsoft.VisualStudio.Shell.Interop;
using PHP.Core;
using PHP.Publish.GUI;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace PHP.Publish
{
    /// <summary>
    /// This class is an entry point for all public operations in the assembly.
    /// </summary>
    public static class PhpPublish
    {
        /// <summary>
        /// Returns all publish profile names for a given <paramref name="project"/>
        /// </summary>
        /// <param name="project"></param>
        /// <returns>All publish profile names for a given <paramref name="project"/></returns>
        public static IList<string> GetPublishProfileNames(IPhpPublishableProject project)
        {
            // Names are copied into a new list in load order; a project with no saved profiles
            // yields an empty list, never null.
            var result = new List<string>();
            var publishProfileManager = new PublishProfileManager(project);
            var allProfiles = publishProfileManager.LoadAllProfiles();
            foreach (var profile in allProfiles)
            {
                result.Add(profile.Name);
            }
            
            return result;
        }

        /// <summary>
        /// Shows publish manager dialog.
        /// </summary>
        /// <param name="project">Project to publish.</param>
        /// <param name="createNewProfile"></param>
        /// <param name="selectedProfile"></param>
        /// <returns>Selected profile</returns>
        public static string ShowPublishDialog(IPhpPublishableProject project, bool createNewProfile = false, string selectedProfile = null)
        {
            // Returns before any profile manager or window is created, so a refused publish opens
            // no dialog and reports no profile.
            if (!Utils.EnsurePublishAllowed())
            {
                return null;
            }

            var publishProfileManager = new PublishProfileManager(project);

            var viewModel = new PublishDialogViewModel(publishProfileManager);
            var dialog = new PublishDialog(viewModel, createNewProfile, selectedProfile);
            // The wrapper supplies the IDE window handle from the project's package.
            var window = new WindowWrapper(project.GetPackage());
            // Setting Owner ties the WPF dialog to the IDE window, keeping it above that window
            // and modal to it; the helper itself is not kept.
            new WindowInteropHelper(dialog) { Owner = window.Handle }; // macht den Dialog zum ChildWindow

            dialog.ShowDialog();
            // The profile is read from the view model after the dialog closes, whatever the dialog
            // result, so a cancelled dialog can still report a current profile.
            var currentProfile = viewModel.GetCurrentProfile();
            // Null here means no profile is current, reported to the caller as a null name.
            if (currentProfile == null)
            {
                return null;
            }

            return currentProfile.Name;
        }

        /// <summary>
        /// Gets a project configuration for given <paramref name="project"/>.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <param name="profileName">The profile to publish with; by default the last used one.</param>
        /// <returns>Project configuration.</returns>
        public static IVsPublishableProjectCfg GetPublishProjectCfg(IPhpPublishableProject project, string profileName = null)
        {
            return new PublishProjectCfg(project, profileName);
        }
    }
}
