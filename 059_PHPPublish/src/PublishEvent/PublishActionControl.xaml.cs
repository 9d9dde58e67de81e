/*
 * Editor control for a publish-action binding that lets the user pick an existing publish profile
 * or create one, and stores the choice in the binding's parameters. The constructor fills the
 * combo box from the project's profile manager and then restores any profile already saved in the
 * binding. ProfileName is the single point of change. Combo selection, new-profile creation and
 * the initial load all set it, and OnPropertyChanged pushes the value into both the binding and
 * the combo's selected index.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.ProjectEvents;
using Renvilia.VisualStudio;

namespace PHP.Publish.PublishEvent
{
    /// <summary>
    /// Interaction logic for PublishActionControl.xaml
    /// </summary>
    public partial class PublishActionControl : UserControl
    {
        /// <summary>
        /// Registered privately and observed in OnPropertyChanged rather than through a metadata
        /// callback.
        /// </summary>
        private static readonly DependencyProperty ProfileNamePropertyKey =
            DependencyProperty.Register(nameof(ProfileName), typeof(string), typeof(PublishActionControl), new PropertyMetadata());

        ProjectActionBinding Binding { get; }

        IProject Project { get; }

        private PhpPublishService PublishService => PhpPublishPackage.Instance.PublishService;

        /// <summary>
        /// Currently selected profile name.
        /// </summary>
        private string ProfileName
        {
            get => (string)this.GetValue(ProfileNamePropertyKey);
            set => this.SetValue(ProfileNamePropertyKey, value);
        }

        public PublishActionControl(IProject project, ProjectActionBinding binding)
        {
            this.Binding = binding ?? throw new ArgumentNullException(nameof(binding));
            this.Project = project ?? throw new ArgumentNullException(nameof(project));

            // Must run before ProfileCombo is touched below.
            this.InitializeComponent();

            // List of profiles
            var publishableProject = this.PublishService.GetOrCreatePublishableProject(project);
            // With no publishable project the combo stays empty, but a stored profile is still
            // restored.
            if (publishableProject != null)
            {
                var profileManager = this.PublishService.GetOrCreatePublishProfileManager(publishableProject);
                foreach (var name in profileManager.GetAllProfileNames())
                {
                    this.ProfileCombo.Items.Add(name);
                }
            }

            string profileName;
            // The list is filled first so the selection step in OnPropertyChanged can find the
            // stored name. A name not in the list yields index -1, so nothing is selected.
            if (binding.TryGetParameter(ProjectEventsConstants.ProfileParameter, out profileName))
            {
                this.ProfileName = profileName;
            }
        }

        /// <summary>
        /// Finds index of profile with name.
        /// </summary>
        /// <param name="profileName">Profile name.</param>
        /// <returns>Zero based index of the profile, -1 if not found.</returns>
        private int GetProfileIndex(string profileName)
        {
            // Linear scan with case-insensitive comparison. Non-string items are skipped but still
            // counted, e.g. items "Dev","Prod" and lookup "prod" give 1.
            int index = 0;
            foreach (var item in this.ProfileCombo.Items)
            {
                if (item is string itemname && string.Equals(itemname, profileName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return index;
                }

                ++index;
            }

            return -1;
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            // Null values are ignored, so a cleared selection leaves the binding untouched.
            // Setting SelectedIndex raises SelectionChanged, which sets ProfileName again. E.g. a
            // stored "dev" selects "Dev", so ProfileName becomes "Dev" and the binding is
            // rewritten with that casing. The index does not change, so the loop stops.
            if (e.Property == ProfileNamePropertyKey && e.NewValue is string profilename)
            {
                // update binding
                Binding.Parameters[ProjectEventsConstants.ProfileParameter] = profilename;

                // update combo box
                this.ProfileCombo.SelectedIndex = this.GetProfileIndex(profilename);
            }

            // default
            base.OnPropertyChanged(e);
        }

        private void NewProfile_Click(object sender, RoutedEventArgs e)
        {
            // the result of this is going to change the project setting
            e.Handled = true;

            var publishableProject = this.PublishService.GetOrCreatePublishableProject(this.Project);
            if (publishableProject != null)
            {
                // show publish manager dialog so user can create a new profile
                string profileName = this.PublishService.ShowPublishDialog(publishableProject, true, false, null);
                // Null means the dialog closed without producing a profile.
                if (profileName != null)
                {
                    // add/update UI and select the profile
                    if (this.GetProfileIndex(profileName) < 0)
                        this.ProfileCombo.Items.Add(profileName);

                    this.ProfileName = profileName;
                }
            }
        }

        private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedValue is null when nothing is selected, which OnPropertyChanged then
            // ignores.
            this.ProfileName = this.ProfileCombo.SelectedValue as string;
        }
    }
}
