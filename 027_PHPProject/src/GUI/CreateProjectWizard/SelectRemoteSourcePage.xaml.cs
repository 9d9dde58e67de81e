/*
 * Wizard page where the user picks a publish profile as the remote source and sets a public URL,
 * remote running and publish on save. Profiles are listed for a temporary publishable project
 * under the system temp folder. Choosing the trailing new-profile item, or clicking the manage
 * button, opens the publish dialog and then re-lists the profiles, selecting the one it returns.
 * Validate recomputes IsValid from the URL and the selection after each relevant change.
 * FromRemoteWizard reads the outcome through IRemoteSourceModel.
 */
using Microsoft.VisualStudio.Shell;
using PHP.Project.GUI.Resources;
using PHP.Publish;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace PHP.Project.GUI.CreateProjectWizard
{
    /// <summary>
    /// Interaction logic for SelectRemoteSourcePage.xaml
    /// </summary>
    partial class SelectRemoteSourcePage : Page, IRemoteSourceModel, IWizardPageInternal
    {
        IPhpPublishableProject _lazyPublishProject;

        /// <summary>
        /// Created on first access, which happens in the constructor, at
        /// %TEMP%\~ImportProjectWizard\FromRemoteProject. That folder is deleted recursively at
        /// this point so files from an earlier run are neither listed nor copied. A failed delete,
        /// such as for a folder that is not there, is ignored.
        /// </summary>
        public IPhpPublishableProject PublishProject
        {
            get
            {
                if (_lazyPublishProject == null)
                {
                    _lazyPublishProject = new TempPublishableProject(Path.Combine(Path.GetTempPath(), "~ImportProjectWizard", "FromRemoteProject"));
                    try // clear previous cache
                    {
                        Directory.Delete(_lazyPublishProject.ProjectFolder, true);
                    }
                    catch
                    {
                        // nevermind
                    }
                }

                return _lazyPublishProject;
            }
        }

        /// <summary>
        /// A combo box item whose ToString supplies the displayed text. IsNewCommand marks the
        /// extra last item, which opens the publish dialog instead of naming a profile.
        /// </summary>
        private class RemoteProfileModel
        {
            IPublishService PublishService { get; }

            public string Name { get; }

            public bool IsNewCommand { get; set; }

            public RemoteProfileModel(IPublishService publish, string name)
            {
                this.PublishService = publish;
                this.Name = name;
            }

            public override string ToString() => Name;
        }

        public bool CanRunRemotely
        {
            get { return (bool)GetValue(CanRunRemotelyProperty); }
            set { SetValue(CanRunRemotelyProperty, value); }
        }
        /// <summary>
        /// <c>true</c> when project should be run remotely.
        /// </summary>
        public bool RunRemotely
        {
            // A checked box counts only while CanRunRemotely holds, so with an empty or invalid
            // public URL this returns false whatever the check box shows.
            get { return (bool)GetValue(RunRemotelyProperty) && CanRunRemotely; }
            set { SetValue(RunRemotelyProperty, value); }
        }
        /// <summary>
        /// <c>true</c> if project should be uploaded on every file save event.
        /// </summary>
        public bool PublishOnSave
        {
            get { return (bool)GetValue(PublishOnSaveProperty); }
            set { SetValue(PublishOnSaveProperty, value); }
        }
        /// <summary>
        /// Public URL of the published project.
        /// </summary>
        public string PublicUrl
        {
            get { return (string)GetValue(PublicUrlProperty); }
            set { SetValue(PublicUrlProperty, value); }
        }
        /// <summary>
        /// Determines whether the page is completed.
        /// </summary>
        public bool IsValid { get; private set; }

        /// <summary>
        /// Currently selected remote source profile.
        /// </summary>
        public string ProfileName
        {
            get
            {
                var selected = RemoteProfileComboBox.SelectedItem as RemoteProfileModel;
                // Null when nothing is selected or when the new-profile item is selected.
                return (selected != null && !selected.IsNewCommand) ? selected.Name : null;
            }
        }

        private NewProjectModel Model { get; }

        private IPublishService PublishService { get; }

        /// <summary>
        /// Registered under the same names as the wrapper properties above so XAML bindings reach
        /// them. The booleans default to false and the URL to null.
        /// </summary>
        private static readonly DependencyProperty CanRunRemotelyProperty = DependencyProperty.Register("CanRunRemotely", typeof(bool), typeof(SelectRemoteSourcePage), new PropertyMetadata(false));
        private static readonly DependencyProperty RunRemotelyProperty = DependencyProperty.Register("RunRemotely", typeof(bool), typeof(SelectRemoteSourcePage), new PropertyMetadata(false));
        private static readonly DependencyProperty PublishOnSaveProperty = DependencyProperty.Register(nameof(PublishOnSave), typeof(bool), typeof(SelectRemoteSourcePage), new PropertyMetadata(false));
        private static readonly DependencyProperty PublicUrlProperty = DependencyProperty.Register(nameof(PublicUrl), typeof(string), typeof(SelectRemoteSourcePage), new PropertyMetadata(null));

        bool IWizardPageInternal.IsFinishPage => false;

        public SelectRemoteSourcePage(IPublishService publish, NewProjectModel model)
        {
            this.Model = model ?? throw new ArgumentNullException(nameof(model));
            this.PublishService = publish ?? throw new ArgumentNullException(nameof(publish));

            // DataContext and InitializeComponent must come first because RemoteProfileComboBox
            // only exists after InitializeComponent. Listing with no selection leaves the page
            // invalid until a profile is chosen.
            this.DataContext = this;
            this.InitializeComponent();
            this.UpdateRemoteProfiles(null);
            this.Validate();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == PublicUrlProperty)
            {
                CanRunRemotely = (e.NewValue is string uri) && !string.IsNullOrWhiteSpace(uri) && IsValidPublicUrl(uri);
                this.Validate();
            }

            base.OnPropertyChanged(e);
        }

        static bool IsValidPublicUrl(string publicUrl)
        {
            // Whitespace around the text is ignored, and any absolute URI passes.
            return publicUrl != null && Uri.TryCreate(publicUrl.Trim(), UriKind.Absolute, out var tmp); ;
        }

        /// <summary>
        /// A blank URL is allowed, but an entered one must parse as absolute. A real profile, not
        /// the new-profile item, must be selected. Both error markers use Hidden, so they keep
        /// their layout space.
        /// </summary>
        void Validate()
        {
            bool valid = true;

            if (!string.IsNullOrWhiteSpace(PublicUrl) && !IsValidPublicUrl(PublicUrl))
            {
                PublicUrlError.Visibility = Visibility.Visible;
                valid = false;
            }
            else
            {
                PublicUrlError.Visibility = Visibility.Hidden;
            }

            if (RemoteProfileComboBox.SelectedItem is RemoteProfileModel remoteprofile && !remoteprofile.IsNewCommand)
            {
                RemoteProfileError.Visibility = Visibility.Hidden;
            }
            else
            {
                RemoteProfileError.Visibility = Visibility.Visible;
                valid = false;
            }

            IsValid = valid;
        }

        void UpdateRemoteProfiles(string selectedprofile)
        {
            RemoteProfileComboBox.Items.Clear();
            // Resets any selection before the list is rebuilt.
            RemoteProfileComboBox.SelectedIndex = -1;

            // fill repositories collection with existing repositories
            foreach (var p in PublishService.GetPublishProfileNames(PublishProject))
            {
                RemoteProfileComboBox.Items.Add(new RemoteProfileModel(PublishService, p));
                // Names match ignoring case, so "Staging" selects a profile listed as "staging";
                // with a null name nothing is selected.
                if (string.Equals(selectedprofile, p, StringComparison.InvariantCultureIgnoreCase))
                {
                    RemoteProfileComboBox.SelectedIndex = RemoteProfileComboBox.Items.Count - 1;
                }
            }

            // Added after the loop so the new-profile item is always last and never preselected.
            RemoteProfileComboBox.Items.Add(new RemoteProfileModel(PublishService, WizardDialogResources.RemoteProfileNewLabel) { IsNewCommand = true });
        }

        private async void ManageProfiles_Click(object sender, RoutedEventArgs e)
        {
            // Opens the publish dialog on the last used profile, then re-lists the profiles and
            // selects whatever name the dialog returns.
            var profile = PublishService.ShowPublishDialog(PublishProject, false, false, PublishProject.LastUsedProfileName);
            UpdateRemoteProfiles(profile);
        }

        private void RemoteProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Picking the new-profile item opens the publish dialog instead of keeping that item
            // selected. The list is then rebuilt and the returned profile, if any, is selected.
            if (RemoteProfileComboBox.SelectedItem is RemoteProfileModel profile && profile.IsNewCommand)
            {
                var newprofile = PublishService.ShowPublishDialog(PublishProject, true, false, PublishProject.LastUsedProfileName);
                UpdateRemoteProfiles(newprofile);
            }

            this.Validate();
        }
    }

    /// <summary>
    /// What FromRemoteWizard reads from the page: the temporary publish project whose folder it
    /// copies, the chosen profile, and the publish and run settings.
    /// </summary>
    interface IRemoteSourceModel
    {
        IPhpPublishableProject PublishProject { get; }

        bool CanRunRemotely { get; set; }

        bool RunRemotely { get; set; }

        bool PublishOnSave { get; set; }

        string PublicUrl { get; set; }

        string ProfileName { get; }
    }
}
