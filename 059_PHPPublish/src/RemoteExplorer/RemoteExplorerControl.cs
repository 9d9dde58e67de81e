/*
 * Hosts a tool window where the user picks a publish profile of a PHP project and then sees that
 * profile's pending local changes, its excluded changes and its remote file tree. The profile
 * combo box holds, for each publishable PHP project, one entry per publish profile plus a trailing
 * manage-profiles entry, and project open and close events keep that list current. Selecting an
 * entry sets the remote panel's data context, whose change handler builds the tree models;
 * OnPropertyChanged disposes each replaced model and subscribes to the status events of the new
 * one. All status and warning messages go through OnStatus, which throttles UI updates. Uploads,
 * downloads, compares and deletes run on thread-pool tasks and report back through that same
 * status path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PHP.Project.Immutable;
using PHP.Publish.Diff;
using PHP.Publish.PublishEvent;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.PHP.ProjectEvents;
using Renvilia.VisualStudio.ProjectEvents.UI;
using Renvilia.VisualStudio.Shell;
using DifferenceOptions = Microsoft.VisualStudio.Shell.Interop.__VSDIFFSERVICEOPTIONS;

namespace PHP.Publish.RemoteExplorer
{
    public partial class RemoteExplorerControl : UserControl, IDisposable
    {
        /// <summary>
        /// Registering the models as dependency properties routes every replacement through
        /// OnPropertyChanged, which disposes the old model and hooks the new one's status event.
        /// </summary>
        public static readonly DependencyProperty PendingChangesProperty = DependencyProperty.Register(nameof(PendingChanges), typeof(PendingChangesModel), typeof(RemoteExplorerControl));
        public static readonly DependencyProperty ExcludedChangesProperty = DependencyProperty.Register(nameof(ExcludedChanges), typeof(TreeModel), typeof(RemoteExplorerControl));
        public static readonly DependencyProperty RemoteFilesProperty = DependencyProperty.Register(nameof(RemoteFiles), typeof(RemoteFilesModel), typeof(RemoteExplorerControl));

        /// <summary>
        /// The setter assigns the model to the tree's DataContext and stores that same value in the
        /// property, so the bound tree and the property always change together; setting null clears
        /// both.
        /// </summary>
        internal PendingChangesModel PendingChanges
        {
            get { return (PendingChangesModel)GetValue(PendingChangesProperty); }
            private set { SetValue(PendingChangesProperty, PendingChangesTree.DataContext = value); }
        }

        /// <summary>
        /// Created once by ExistingRemotePanel_DataContextChanged and then shared with every
        /// PendingChangesModel it builds, so it outlives profile and project switches.
        /// </summary>
        internal TreeModel ExcludedChanges
        {
            get { return (TreeModel)GetValue(ExcludedChangesProperty); }
            private set { SetValue(ExcludedChangesProperty, ExcludedTree.DataContext = value); }
        }

        /// <summary>
        /// Rebuilt on every profile selection, unlike the pending model, which is kept while the
        /// project stays the same.
        /// </summary>
        internal RemoteFilesModel RemoteFiles
        {
            get { return (RemoteFilesModel)GetValue(RemoteFilesProperty); }
            private set { SetValue(RemoteFilesProperty, RemoteTree.DataContext = value); }
        }

        /// <summary>
        /// Reads the selection through Dispatcher.Invoke so background tasks can call it. Returns
        /// null when nothing is selected, when the selection is not a profile model, or when it is
        /// a manage-profiles entry.
        /// </summary>
        private RemoteProfileModel CurrentProfile => Dispatcher.Invoke(() => ProfileComboBox.SelectedItem) is RemoteProfileModel profile && !profile.IsManageCommand ? profile : null;
        private IProject CurrentProject => CurrentProfile?.Project;
        private IProjectManagerService ProjectService { get; }
        /// <summary>
        /// Resolved from the component model on each access, not cached.
        /// </summary>
        private IProjectEventsControllerProvider EventsControllerProvider => Services.ComponentModel.GetService<IProjectEventsControllerProvider>();
        private PhpPublishService PublishService => PhpPublishPackage.Instance.PublishService;

        /// <summary>
        /// Sends one telemetry event tagged with the current profile name, which may be null, and
        /// the operation with a "RemoteExplorer." prefix, e.g. "Remote.Refresh" becomes
        /// "RemoteExplorer.Remote.Refresh".
        /// </summary>
        private void TrackEvent(string operation)
        {
            Services.Telemetry.TrackEvent("RemoteExplorer", new Dictionary<string, string>()
            {
                { "profile", CurrentProfile?.ProfileName },
                { "operation", $"RemoteExplorer.{operation}" }
            });
        }

        /// <summary>
        /// Captures the current model before starting the background task, so a later profile
        /// switch cannot redirect the refresh to another model. Does nothing when no remote model
        /// exists; errors are handled by GuardedOperations and nothing waits for the task.
        /// </summary>
        private void RefreshRemoteFiles()
        {
            var remotetree = RemoteFiles;
            if (remotetree != null)
            {
                Task.Run(() => GuardedOperations.CallAsync(this, () => remotetree.RefreshAsync()));
            }
        }

        /// <summary>
        /// InitializeComponent must run first because OnStatus and the selection handler touch
        /// named XAML elements. Passing null to both clears any status and puts the panel into its
        /// no-profile state. Existing projects then fill the combo box, UpdateProjectList sets the
        /// panel layout, and the project events subscribed last are removed again in Dispose.
        /// </summary>
        public RemoteExplorerControl(IProjectManagerService projects)
        {
            this.ProjectService = projects ?? throw new ArgumentNullException(nameof(projects));

            InitializeComponent();

            OnStatus(null, null); // clear status
            ProfileComboBox_SelectionChanged((RemoteProfileModel)null);

            foreach (var project in this.ProjectService.Projects)
            {
                AddOrUpdateProject(project);
            }
            UpdateProjectList();

            ProjectService.ProjectOpened += ProjectService_ProjectOpened;
            ProjectService.ProjectClosed += ProjectService_ProjectClosed;
        }

        /// <summary>
        /// Selects an entry for the given project object and returns true when that project has a
        /// manage entry in the combo box. An exact profile-name match, ignoring case, wins at once.
        /// Otherwise the current profile is kept if it belongs to this project, or else the
        /// project's first profile is chosen. If the project has no profiles and
        /// createProfileIfNoneExists is set, the manage dialog opens. Returns false when the
        /// project has no manage entry at all.
        /// </summary>
        public bool SwitchTo(object projectObj, string profileName, bool createProfileIfNoneExists)
        {
            if (projectObj == null)
            {
                throw new ArgumentNullException(nameof(projectObj));
            }

            var remoteExplorerItemCollection = this.ProfileComboBox.Items;

            // ensure given project is available in the list
            if (projectObj is IPhpPublishableProject publishableProject &&
                !remoteExplorerItemCollection.OfType<RemoteProfileModel>().Any(p => p.VsHier == publishableProject.VsHier))
            {
                AddOrUpdateProject(ProjectService.TryGetProjectFromObject(publishableProject.VsHier), profileName);
            }

            // switch current item
            var currentprofile = this.CurrentProfile;

            RemoteProfileModel managecmd = null;
            RemoteProfileModel proflecmd = null;
            // Worked case: entries [A:dev, A:prod, A:manage], profileName "PROD", current
            // selection B:x. A:dev becomes the fallback because no other profile of A was chosen
            // yet. A:prod then matches "PROD" without case, is selected, and the method returns
            // true.
            for (int i = 0; i < remoteExplorerItemCollection.Count; i++)
            {
                if (remoteExplorerItemCollection[i] is RemoteProfileModel profile && profile.IsProject(projectObj))
                {
                    if (profile.IsManageCommand)
                    {
                        managecmd = profile;
                    }
                    else
                    {
                        if (// is current project
                            currentprofile != null && currentprofile.Project == profile.Project)
                        {
                            proflecmd = currentprofile;
                        }
                        else if (proflecmd == null) // switch to the first project with publish profile
                        {
                            proflecmd = profile;
                        }

                        if (string.Equals(profile.ProfileName, profileName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // perfect match
                            this.ProfileComboBox.SelectedItem = profile;

                            return true;
                        }
                    }
                }
            }

            // A manage entry proves the project is listed, so the method returns true even when it
            // selected nothing and opened no dialog.
            if (managecmd != null)
            {
                // switch to profile
                if (proflecmd != null)
                {
                    this.ProfileComboBox.SelectedItem = proflecmd;
                }
                else if (createProfileIfNoneExists)
                {
                    // show Manage dialog
                    ManageProfiles(managecmd);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets visibility from the combo box contents. With no entries it shows the no-projects
        /// hint and hides the combo and the remote panel. With only manage entries, meaning no
        /// project has a profile, both are hidden too. Otherwise the combo is shown. Separately,
        /// when no real profile is selected, the project-management list is shown and the models
        /// are cleared.
        /// </summary>
        private void UpdatePanelsLayout()
        {
            if (this.ProfileComboBox.Items.Count == 0)
            {
                OnStatus(this, ModelStatusEventArgs.Status(PHP.Publish.Resources.RemoteExplorerNoProjectsHint, null, null));

                ProfileComboBox.Visibility = ExistingRemotePanel.Visibility = Visibility.Collapsed;
            }
            else if (this.ProfileComboBox.Items.OfType<RemoteProfileModel>().All(p => p.IsManageCommand))
            {
                OnStatus(this, null);

                ProfileComboBox.Visibility = ExistingRemotePanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                OnStatus(this, null);

                ProfileComboBox.Visibility = Visibility.Visible;
            }

            if (CurrentProfile != null)
            {
                ProjectsManage.Visibility = Visibility.Collapsed;
            }
            else
            {
                ProjectsManage.Visibility = Visibility.Visible;

                // Clearing the data context also fires ExistingRemotePanel_DataContextChanged, and
                // setting the models to null disposes them through OnPropertyChanged.
                ExistingRemotePanel.DataContext = null;
                PendingChanges = null;
                RemoteFiles = null;
            }
        }

        /// <summary>
        /// Rebuilds the project-management list with one manage entry, with an empty profile name,
        /// for each open PHP project, in the project service's order. The layout is refreshed after
        /// this list changes.
        /// </summary>
        private void UpdateProjectList()
        {
            ProjectsManageItems.ItemsSource = ProjectService.Projects
                .Where(p => ProjectService.IsPhpProject(p))
                .Select(p => new RemoteProfileModel(p, string.Empty, true))
                .ToList();

            UpdatePanelsLayout();
        }

        /// <summary>
        /// Brings one project's combo entries in line with its current publish profiles and ignores
        /// non-PHP projects. The new list holds the profile entries followed by the manage entry,
        /// but only when the project is publishable; otherwise it is empty, so every entry of that
        /// project is removed below. Existing entries are left in place, new ones are inserted in
        /// CompareTo order, and stale ones are removed afterwards.
        /// </summary>
        private void AddOrUpdateProject(IProject project, string selectedProfileName = null)
        {
            if (!ProjectService.IsPhpProject(project))
            {
                return;
            }

            var managecmd = new RemoteProfileModel(project, PHP.Publish.Resources.RemoteManageProfiles, true);

            // list of new items - ordered
            var newitems = new List<RemoteProfileModel>();

            var publishableproj = managecmd.PublishableProject;
            if (publishableproj != null)
            {
                newitems.AddRange(PublishService
                    .GetPublishProfileNames(publishableproj)
                    .Select(profile => new RemoteProfileModel(project, profile, false)));

                newitems.Add(managecmd);
            }

            var remoteExplorerItemCollection = this.ProfileComboBox.Items;

            // add or update
            foreach (var profile in newitems)
            {
                // The index stays at Count, meaning append, when no existing entry compares
                // greater than the new one. It becomes the position of the first greater entry, or
                // -1 when an equal entry already exists so nothing is inserted.
                int index = remoteExplorerItemCollection.Count; // add as last
                for (int i = 0; i < remoteExplorerItemCollection.Count; i++)
                {
                    if (remoteExplorerItemCollection[i] is RemoteProfileModel projectitem)
                    {
                        int compareresult = projectitem.CompareTo(profile);
                        if (compareresult > 0)
                        {
                            // inserted at proper location
                            index = i;
                            break;
                        }
                        else if (compareresult == 0)
                        {
                            // already exists
                            index = -1;
                            break;
                        }
                    }
                }

                if (index >= 0)
                {
                    remoteExplorerItemCollection.Insert(index, profile);
                }
            }

            // remove obsoletes
            RemoveProfiles(project, profile => newitems.IndexOf(profile) < 0);

            // preselect toselect
            if (selectedProfileName != null)
            {
                ProfileComboBox.SelectedItem = remoteExplorerItemCollection
                    .OfType<RemoteProfileModel>()
                    .FirstOrDefault(p => p.Project == project && string.Equals(p.ProfileName, selectedProfileName, StringComparison.InvariantCultureIgnoreCase));
            }

            // select first one if none selected
            if (ProfileComboBox.SelectedItem == null)
            {
                string activeprofile = publishableproj?.LastUsedProfileName;
                ProfileComboBox.SelectedItem = remoteExplorerItemCollection
                    .OfType<RemoteProfileModel>()
                    .Where(p => p.IsManageCommand == false) // not Manage cmd
                    .FirstOrDefault(p => string.IsNullOrWhiteSpace(activeprofile) || StringComparer.InvariantCultureIgnoreCase.Equals(p.ProfileName, activeprofile));
            }
        }

        /// <summary>
        /// Removes every combo entry of the project, both its profiles and its manage entry.
        /// </summary>
        private void RemoveProject(IProject project)
        {
	        RemoveProfiles(project, p => true);
        }

        /// <summary>
        /// ToList takes the matches into a separate list before removal starts, so Items is not
        /// changed while it is being enumerated.
        /// </summary>
        private void RemoveProfiles(IProject project, Func<RemoteProfileModel, bool> predicate)
        {
            foreach (var profile in ProfileComboBox.Items.OfType<RemoteProfileModel>().Where(p => p.Project == project && predicate(p)).ToList())
            {
                ProfileComboBox.Items.Remove(profile);
            }
        }

        /// <summary>
        /// After the combo entries change, the project-management list and the layout are rebuilt
        /// from the project service.
        /// </summary>
        private void ProjectService_ProjectClosed(object sender, ProjectEvent e)
        {
            RemoveProject(e.Project);
            UpdateProjectList();
        }

        /// <summary>
        /// Adds the opened project's entries; if nothing is selected yet, AddOrUpdateProject's
        /// fallback selects an entry.
        /// </summary>
        private void ProjectService_ProjectOpened(object sender, ProjectEvent e)
        {
            AddOrUpdateProject(e.Project);
            UpdateProjectList();
        }

        /// <summary>
        /// A manage entry opens the profile dialog, and ManageProfiles then moves the selection off
        /// that entry. A real profile becomes the panel's data context, which builds the models,
        /// and its name is stored as the project's last used profile so AddOrUpdateProject's
        /// fallback can restore it. Null clears the panel.
        /// </summary>
        private void ProfileComboBox_SelectionChanged(RemoteProfileModel profile)
        {
            if (profile != null)
            {
                if (profile.IsManageCommand) // open project's Manage Profile dialog
                {
                    ManageProfiles(profile);
                }
                else
                {
                    ExistingRemotePanel.DataContext = profile;

                    // remember last used publish profile
                    profile.PublishableProject.LastUsedProfileName = profile.ProfileName;
                }
            }
            else
            {
                ExistingRemotePanel.DataContext = null;
            }

            this.UpdateLayout();
        }

        /// <summary>
        /// Any selected item that is not a profile model is handled as null.
        /// </summary>
        private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ProfileComboBox_SelectionChanged(ProfileComboBox.SelectedItem as RemoteProfileModel);
        }

        /// <summary>
        /// Opens the publish dialog for the entry's project, passing the shown profile's name only
        /// when that profile belongs to the same project. The dialog returns a profile name or
        /// null. The project's entries are synced again with that name preselected. When a name
        /// came back, it is selected and the remote and pending trees are refreshed; otherwise the
        /// earlier selection is restored.
        /// </summary>
        private void ManageProfiles(RemoteProfileModel profile)
        {
            // remember selection
            var selected = (this.CurrentProfile ?? ExistingRemotePanel.DataContext as RemoteProfileModel);

            // show Manage dialog
            var created = PublishService.ShowPublishDialog(profile.PublishableProject, false, false, selected != null && selected.Project == profile.Project ? selected.ProfileName : null);

            // refresh project
            AddOrUpdateProject(profile.Project, created);

            // No name came back: sync the earlier profile's project again with its name, which
            // moves the selection back off the manage entry.
            if (created == null && selected != null) // recover selected
            {
                AddOrUpdateProject(selected.Project, selected.ProfileName);
            }

            // update settings
            if (created != null)
            {
                // Finds the returned profile by project and by name, ignoring case.
                ProfileComboBox.SelectedItem = ProfileComboBox.Items.OfType<RemoteProfileModel>().FirstOrDefault(p => p.Project == profile.Project && string.Equals(p.ProfileName, created, StringComparison.InvariantCultureIgnoreCase));

                // remote items are outdated:
                RefreshRemoteFiles();
                PendingChanges?.MarkDirty();
            }

            UpdatePanelsLayout();
        }

        /// <summary>
        /// Used by the links in the project-management list, whose data context is a manage entry
        /// for a project.
        /// </summary>
        private void Manage_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true; // control handled, dont bubble up

            if (((Hyperlink)sender).DataContext is RemoteProfileModel profile)
            {
                ManageProfiles(profile);
            }
        }

        /// <summary>
        /// Builds a menu that chooses which project event triggers an automatic publish of the
        /// current profile. The checked item is the event of the first enabled publish binding
        /// whose profile parameter equals the current profile name, ignoring case. "Off" removes
        /// every binding for the profile. Choosing an event replaces them with a single binding,
        /// and the manage item appears only when the project has a designer editor.
        /// </summary>
        private void AutoUpload_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true; // control handled, dont bubble up

            // Without an events controller for the project, no menu is shown.
            var controller = EventsControllerProvider.GetOrCreate(CurrentProject);
            if (controller == null)
            {
                return;
            }

            // Captured once; the local handlers below compare against this name even if the
            // selection changes while the menu is open.
            var currentProfile = CurrentProfile?.ProfileName;

            string currentEventId = controller.GetBindings(null, PublishEventConstants.PublishActionId, false).Where(b => b.Enabled && b.TryGetParameter(PublishEventConstants.ProfileParameter, out var profile) && string.Equals(profile, currentProfile, StringComparison.InvariantCultureIgnoreCase))
               .Select(b => b.EventId)
               .FirstOrDefault();

            // Create the ContextMenu
            var automenu = new ContextMenu()
            {
                DataContext = CurrentProfile,
                PlacementTarget = e.Source as UIElement,
            };

            void Event_Manage(object _s, RoutedEventArgs _e)
            {
                // Failures opening the property page are routed through GuardedOperations instead
                // of escaping the click handler.
                GuardedOperations.Call(this, () => // guard this action in case user has corrupt VS installation:
                {
                    ShellUtils.OpenProjectPropertyPage(CurrentProject.GetService<IVsHierarchy>(), new Guid("E1EA136E-5A43-43CE-BA2B-5AFAF397B1B2"));
                });
            }

            // local method, remove any generated publish binding for current profile:
            void RemovePublishEvents()
            {
                // Matches on the profile parameter alone, regardless of Enabled or event id, so
                // disabled bindings for this profile are removed too.
                controller.RemoveBindings(null, PublishEventConstants.PublishActionId, b => b.TryGetParameter(PublishEventConstants.ProfileParameter, out var profile) && string.Equals(profile, currentProfile, StringComparison.InvariantCultureIgnoreCase));
            }

            // Removing first leaves the profile with exactly one binding, to eventId.
            void Event_Create(string eventId)
            {
                // make sure not multiple events for one profile
                RemovePublishEvents();

                // Add the profile binding
                controller.Bindings.Add(new ProjectActionBinding(eventId, PublishEventConstants.PublishActionId, new Dictionary<string, string>()
                {
                    { PublishEventConstants.ProfileParameter, currentProfile }
                }));
            }

            void Event_Toggle(object _s, RoutedEventArgs _e)
            {
                // remove any binding
                RemovePublishEvents();
            }

            // Checked when no enabled binding for the profile was found above.
            automenu.Items.Add(CreateMenuGroupItem("_Off", Event_Toggle, currentEventId == null));
            automenu.Items.Add(new Separator());

            // List of events:
            foreach (var item in controller.Events)
            {
                // Events that implement IPublishProjectEvent are left out of the menu.
                if (item is IPublishProjectEvent)
                {
                    continue; // implicit publish item
                }

                // The lambda captures the foreach variable, which C# gives a fresh copy on each
                // pass, so each menu item creates a binding for its own event identifier.
                automenu.Items.Add(CreateMenuGroupItem(item.DisplayName, (_, __) => Event_Create(item.Identifier), string.Equals(item.Identifier, currentEventId, StringComparison.InvariantCultureIgnoreCase), (item as IProjectEventUI)?.Icon));
            }

            // The manage item is added only when HasProjectDesignerEditor reports a designer for
            // the project's hierarchy.
            if (ShellUtils.HasProjectDesignerEditor(CurrentProject.GetService<IVsHierarchy>(), out _))
            {
                // Manage
                automenu.Items.Add(new Separator());
                automenu.Items.Add(CreateMenuGroupItem("_Manage Project Events", Event_Manage));
            }

            // Open the ContextMenu
            automenu.IsOpen = true;
        }

        /// <summary>
        /// Creates <see cref="MenuItem"/> toggle button in a menu bar.
        /// </summary>
        /// <param name="header">Menu item header.</param>
        /// <param name="handler">Click handler.</param>
        /// <param name="checked">Whether the item is checked.</param>
        /// <param name="icon">Optional icon.</param>
        internal static MenuItem CreateMenuGroupItem(string header, RoutedEventHandler handler, bool @checked = false, ImageSource icon = null)
        {
            var item = new MenuItem()
            {
                Header = header,
                IsChecked = @checked,
            };

            // The icon is wrapped in a new Image only when one is given; otherwise the item has no
            // icon.
            if (icon != null)
            {
                item.Icon = new Image()
                {
                    Source = icon,
                };
            }

            item.Click += handler;

            return item;
        }

        /// <summary>
        /// Detaches the project open and close handlers attached in the constructor and disposes
        /// the current pending model.
        /// </summary>
        public void Dispose()
        {
            ProjectService.ProjectOpened -= ProjectService_ProjectOpened;
            ProjectService.ProjectClosed -= ProjectService_ProjectClosed;
            PendingChanges?.Dispose();
        }

        /// <summary>
        /// With a profile, this builds the excluded model once and shares it. The pending model is
        /// kept when the project is the same, with only its Profile swapped, and is rebuilt
        /// otherwise; the remote model is always rebuilt. For example, dev to prod in one project
        /// keeps the pending model, while switching to another project rebuilds it. Without a
        /// profile, the panel is hidden and the models are cleared.
        /// </summary>
        private void ExistingRemotePanel_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (ExistingRemotePanel.DataContext is RemoteProfileModel profile)
            {
                // create excluded
                if (ExcludedChanges == null)
                {
                    ExcludedChanges = new ExcludedTreeModel(Dispatcher);
                }

                // create changes
                if (PendingChanges == null || PendingChanges.Profile.Project != profile.Project)
                {
                    PendingChanges = new PendingChangesModel(Dispatcher, profile, ExcludedChanges);
                }
                else
                {
                    PendingChanges.Profile = profile;
                }

                // create remote
                RemoteFiles = new RemoteFilesModel(Dispatcher, profile);

                ExistingRemotePanel.Visibility = Visibility.Visible;
                ProjectsManage.Visibility = Visibility.Collapsed;
            }
            else
            {
                ExistingRemotePanel.Visibility = Visibility.Collapsed;
                ProjectsManage.Visibility = Visibility.Visible;

                RemoteFiles = null;
                PendingChanges = null;
            }
        }

        /// <summary>
        /// For the pending and remote properties, the old value is disposed and the new model's
        /// OnStatus is wired to this control. A change of Background updates the image background
        /// color and redraws the icons of all three trees. Changes to the excluded property get no
        /// special handling here.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == PendingChangesProperty)
            {
                (e.OldValue as IDisposable)?.Dispose();

                if (e.NewValue is PendingChangesModel pending)
                {
                    pending.OnStatus += this.OnStatus;
                }
            }
            else if (e.Property == RemoteFilesProperty)
            {
                (e.OldValue as IDisposable)?.Dispose();

                if (e.NewValue is RemoteFilesModel remote)
                {
                    remote.OnStatus += this.OnStatus;
                }
            }
            else if (e.Property == BackgroundProperty)
            {
                ImageSources.TrySetBackgroundColor(this.Background);
                PendingChanges?.RefreshImageRecursively();
                ExcludedChanges?.RefreshImageRecursively();
                RemoteFiles?.RefreshImageRecursively();
            }

            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// Latest status and latest warning; each OnStatus call overwrites one slot, and only the
        /// newest values are ever shown.
        /// </summary>
        private ModelStatusEventArgs _pendingStatus;
        private ModelStatusEventArgs _pendingWarning;
        /// <summary>
        /// Starts out as a completed task so the first OnStatus call schedules an update.
        /// </summary>
        private Task _pendingUpdate = Task.Delay(0);

        /// <summary>
        /// Stores the event in the warning or status slot, and null clears both. If an update is
        /// already scheduled, it returns, because that update will read the newest slot values.
        /// Otherwise it schedules one UI update 250 ms later. For example, three progress events
        /// within 100 ms give a single update showing the third.
        /// </summary>
        private void OnStatus(object sender, ModelStatusEventArgs e)
        {
            // remember last status
            if (e == null)
            {
                this._pendingStatus = this._pendingWarning = null;
            }
            else if (e.IsWarning)
            {
                this._pendingWarning = e;
            }
            else
            {
                this._pendingStatus = e;
            }

            if (!_pendingUpdate.IsCompleted)
            {
                return;
            }

            // BeginInvoke only queues the UI work, so this task can finish before the UI changes;
            // a call arriving after that schedules a further update.
            _pendingUpdate = Task.Run(async () =>
            {
                // update the UI a bit later (and last status only)
                await Task.Delay(250);

                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var status = _pendingStatus;
                    if (status != null)
                    {
                        StatusText.Text = status.Message;
                        StatusProgress.Visibility = status.IsProgress ? Visibility.Visible : Visibility.Collapsed;
                        // Without a percentage the bar is indeterminate and its value 0. Otherwise
                        // the 0 to 100 percentage is scaled to Maximum; for example, 40 with
                        // Maximum 1 gives 0.4.
                        StatusProgress.IsIndeterminate = status.ProgressPercentage.HasValue == false;
                        StatusProgress.Value = status.ProgressPercentage.GetValueOrDefault() / 100.0 * StatusProgress.Maximum;
                        // The cancel button shows only when the status carries a cancellation
                        // source, and it is enabled again because Status_Cancel disables it.
                        StatusCancelButton.Visibility = status.Cancellation != null ? Visibility.Visible : Visibility.Collapsed;
                        StatusCancelButton.IsEnabled = true;
                        StatusPanel.Visibility = status.Visibility;
                    }
                    else
                    {
                        StatusPanel.Visibility = Visibility.Collapsed;
                    }

                    var warning = _pendingWarning;
                    if (warning != null)
                    {
                        WarningText.Text = warning.Message;
                        WarningPanel.Visibility = warning.Visibility;
                    }
                    else
                    {
                        WarningPanel.Visibility = Visibility.Collapsed;
                    }
                }));
            });
        }

        /// <summary>
        /// Cancels the source of the latest status and shows the cancelling text. Any exception is
        /// ignored, such as ObjectDisposedException when the operation's finally block has already
        /// disposed the source.
        /// </summary>
        private void Status_Cancel(object sender, RoutedEventArgs e)
        {
            try
            {
                _pendingStatus?.Cancellation?.Cancel();
                StatusText.Text = PHP.Publish.Resources.StatusCancelling;
                StatusCancelButton.IsEnabled = false;
            }
            catch { }
        }

        /// <summary>
        /// Clearing the slot keeps a later scheduled update from showing the closed warning again.
        /// </summary>
        private void Warning_Close(object sender, RoutedEventArgs e)
        {
            _pendingWarning = null;
            WarningPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Resets the warning and shows a cancellable progress status, then runs the refresh on the
        /// thread pool. An error becomes a warning unless the user cancelled. The finally block
        /// clears the status and disposes the source in every case, and telemetry is sent
        /// afterwards.
        /// </summary>
        private async void Remote_Refresh(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true; // control handled, dont bubble up

            var tree = RemoteFiles;
            var cancellation = new CancellationTokenSource();

            try
            {
                OnStatus(tree, ModelStatusEventArgs.Warning(null)); // reset status
                OnStatus(tree, ModelStatusEventArgs.Status(PHP.Publish.Resources.RemoteExplorerGettingFiles, null, cancellation));
                await Task.Run(() => tree.RefreshAsync(cancellation.Token));
            }
            catch (Exception ex)
            {
                if (!cancellation.IsCancellationRequested)
                {
                    OnStatus(tree, ModelStatusEventArgs.Warning(ex.Message));
                }
            }
            finally
            {
                OnStatus(tree, ModelStatusEventArgs.Status(null));
                cancellation.Dispose();
            }

            TrackEvent("Remote.Refresh");
        }

        /// <summary>
        /// After ConfigureAwait(false), TrackEvent may run off the UI thread; it still works
        /// because CurrentProfile reads the selection through Dispatcher.Invoke.
        /// </summary>
        private async void Pending_Refresh(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true; // control handled, dont bubble up

            var tree = this.PendingChanges;
            await Task.Run(() => tree.RefreshAsync()).ConfigureAwait(false);

            TrackEvent("Pending.Refresh");
        }

        private async void Excluded_IncludeAll(object sender, RequestNavigateEventArgs e)
        {
            // Restores every excluded node through the pending model.
            await this.PendingChanges.RestoreExcludesAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Handles the wheel itself and scrolls by the negative delta; for example, one notch down
        /// with delta -120 moves the offset 120 down.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            var offset = (ScrollViewer)sender;
            offset.ScrollToVerticalOffset(offset.VerticalOffset - e.Delta);
        }

        /// <summary>
        /// Deleted files are not opened. The method has no await, so it runs to completion
        /// synchronously, and open failures go through GuardedOperations.
        /// </summary>
        private async Task Pending_Open(PendingFileChangeModel pendingfile)
        {
            if (!pendingfile.IsDeleted)
            {
                GuardedOperations.Call(this, () => DocumentUtils.OpenDocument(Services.GlobalProvider, pendingfile.FullFilePath));
            }
        }

        /// <summary>
        /// Downloads a remote file to the temp folder under RemoteBrowserDirectoryName, then the
        /// profile name or "remote", then the file's relative directory and name. If the download
        /// ends within 1.5 s, no status is shown. Otherwise a cancellable "getting file" status
        /// appears, and the method waits for the download or for cancellation. It returns the path
        /// on success and null when cancelled or failed; failures are reported through OnStatus.
        /// </summary>
        private async Task<string> Remote_GetToTemp(RemoteFileNodeModel remotefile)
        {
            var tree = RemoteFiles;

            var cancellation = new CancellationTokenSource();
            var profilename = CurrentProfile?.ProfileName;

            var tmppath = Path.Combine(Path.GetTempPath(), SpecialNames.RemoteBrowserDirectoryName, profilename ?? "remote", remotefile.RelativeDir, remotefile.Name);

            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(tmppath));

                var getFileTask = Task.Run(async () => await tree.GetFile(remotefile, tmppath, cancellation.Token));

                // For example, a 300 ms download returns without any status message, while a 5 s
                // download shows the status after 1500 ms.
                if (await Task.WhenAny(getFileTask, Task.Delay(1500)) != getFileTask)
                {
                    OnStatus(tree, ModelStatusEventArgs.Status(string.Format(PHP.Publish.Resources.GettingFile, remotefile.Name), null, cancellation));

                    TaskCompletionSource<bool> cancelTask = new TaskCompletionSource<bool>();
                    // The registration turns cancellation into a task that WhenAny can race
                    // against the download. The using block removes the callback once the wait
                    // ends, and on cancellation the method returns null without waiting for the
                    // download.
                    using (cancellation.Token.Register(() => (cancelTask as TaskCompletionSource<bool>).TrySetResult(false)))
                    {
                        if (await Task.WhenAny(getFileTask, cancelTask.Task) != getFileTask)
                        {
                            // cancelled:
                            return null;
                        }
                    }
                }

                // The Exception check rethrows the first inner exception instead of the
                // AggregateException wrapper, so the message reported below is the original error.
                if (getFileTask.IsCompleted)
                {
                    if (getFileTask.Exception != null)
                    {
                        throw getFileTask.Exception.InnerException ?? getFileTask.Exception;
                    }

                    return tmppath;
                }
            }
            catch (Exception ex)
            {
                // Errors that arrive after the user cancelled are not reported.
                if (!cancellation.IsCancellationRequested)
                {
                    OnStatus(this, ModelStatusEventArgs.FromException(ex));
                }
            }
            finally
            {
                // Runs on every path, including the early return on cancellation and fast
                // downloads that never showed a status.
                OnStatus(tree, ModelStatusEventArgs.Status(null));
                cancellation.Dispose();
            }

            return null;
        }

        /// <summary>
        /// Downloads the file and opens it in an editor under the pending model's project. The save
        /// callback asks whether to upload the edited temp file back to the same remote path
        /// through PublishAsync. The close callback deletes the temp file, and errors are tracked
        /// and shown as status.
        /// </summary>
        private async Task Remote_Open(RemoteFileNodeModel remotefile)
        {
            try
            {
                var tree = PendingChanges;
                var profile = tree.Profile;

                var tmppath = await Remote_GetToTemp(remotefile);
                if (tmppath != null)
                {
                    DocumentUtils.OpenDocument(tmppath, profile.Project, -1, async (doc) =>
                    {
                        // the file was saved, ask for the upload
                        var pendingtemp = new PendingTempFileChangeModel(remotefile.Name, remotefile.RelativeDir + '/' + remotefile.Name, tmppath);
                        if (MessageBoxResult.Yes == MessageBox.Show(string.Format(PHP.Publish.Resources.MsgConfirmSaveChangesRemotely, pendingtemp.RelativeUri, profile.ProfileName),
                            string.Format(PHP.Publish.Resources.FileOnRemoteCaption, pendingtemp.RelativeUri, profile.ProfileName),
                            MessageBoxButton.YesNo, MessageBoxImage.Question))
                        {
                            await PublishAsync(tree, new List<TreeNodeModel>() { pendingtemp });
                        }
                    }, (doc) =>
                    {
                        // the file was closed, cleanup temp files
                        PathUtils.TryDeleteFile(tmppath);
                    });
                }
            }
            catch (Exception ex)
            {
                ex.TrackException();
                OnStatus(this, ModelStatusEventArgs.FromException(ex));
            }

            TrackEvent("Remote.Open");
        }

        /// <summary>
        /// Shared by double-click and Enter: a pending file opens locally, a remote file is
        /// downloaded and then opened, and a folder is expanded.
        /// </summary>
        private async Task TreeViewItem_OpenAction(TreeViewItem item)
        {
            // Item may be null, when treeview is empty
            if (item == null)
                return;

            if (item.DataContext is FileNodeModel fileitem)
            {
                if (fileitem is PendingFileChangeModel pending)
                {
                    // open file changes
                    await Pending_Open(pending).ConfigureAwait(false);
                }
                else if (fileitem is RemoteFileNodeModel remote)
                {
                    await Remote_Open(remote).ConfigureAwait(false);
                }
            }
            else if (item.DataContext is FolderNodeModel folder)
            {
                item.IsExpanded = true;
            }
        }

        /// <summary>
        /// Double-click is taken over only for file nodes, which also stops the item toggling its
        /// expansion; folders keep the default behaviour.
        /// </summary>
        private async void TreeViewItem_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // only for files
            if (sender is TreeViewItem item && item.DataContext is FileNodeModel)
            {
                e.Handled = true; // dont expan on double-click here

                await TreeViewItem_OpenAction(item).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Selects the node under the right button before its menu opens, so the menu acts on that
        /// node, and refreshes a pending file's state first.
        /// </summary>
        private void TreeViewItem_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem item)
            {
                // select the treeviewitem under right-mouse, if another item is selected:
                if (item.DataContext is IPendingNodeModel || item.DataContext is IRemoteNodeModel)
                {
                    e.Handled = true;

                    item.IsSelected = true;
                    (item.DataContext as PendingFileChangeModel)?.Refresh();
                }
            }
        }

        /// <summary>
        /// Opens the XAML menu resource for the node type, either PendingChangesContextMenu or
        /// RemoteContextMenu. Setting the menu's DataContext passes the node down to every
        /// MenuItem, and the menu handlers read it back from item.DataContext.
        /// </summary>
        private void TreeViewItem_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (sender is TreeViewItem item)
            {
                // select the treeviewitem under right-mouse, if another item is selected:
                if (item.DataContext is IPendingNodeModel)
                {
                    e.Handled = true;

                    // Create the ContextMenu
                    var menu = (ContextMenu)FindResource("PendingChangesContextMenu");
                    menu.DataContext = item.DataContext;
                    menu.PlacementTarget = e.Source as UIElement;

                    // Open the ContextMenu
                    menu.IsOpen = true;
                }
                else if (item.DataContext is IRemoteNodeModel)
                {
                    e.Handled = true;

                    // Create the ContextMenu
                    var menu = (ContextMenu)FindResource("RemoteContextMenu");
                    menu.DataContext = item.DataContext;
                    menu.PlacementTarget = e.Source as UIElement;

                    // Open the ContextMenu
                    menu.IsOpen = true;
                }
            }
        }

        #region PendingChangesView + ContextMenu

        private async void Pending_Open(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is PendingFileChangeModel pendingitem)
            {
                await Pending_Open(pendingitem);
            }
        }

        /// <summary>
        /// After confirmation, fetches the remote counterpart of a pending file or folder into the
        /// project directory. A file uses AsRemoteFileNode, while a folder gets a
        /// RemoteFolderNodeModel built from its relative URI. The node is then removed from the
        /// pending tree, and the tree is refreshed so its state comes from disk again.
        /// </summary>
        private async void Pending_Undo(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is IPendingNodeModel pending)
            {
                var remote = this.RemoteFiles;
                if (MessageBoxResult.Yes != MessageBox.Show(string.Format(PHP.Publish.Resources.MsgConfirmUndo, pending.Name, remote.Profile.ProfileName), remote.Profile.ProfileName, MessageBoxButton.YesNo, MessageBoxImage.Question))
                {
                    return;
                }

                IRemoteNodeModel remotenode = pending is PendingFileChangeModel file ?
                    (IRemoteNodeModel)file.AsRemoteFileNode(PendingChanges) :
                    new RemoteFolderNodeModel(remote, pending.GetRelativeUri(PendingChanges), pending.Name);

                await Task.Run(() => remote.GetAsync(new[] { remotenode }, remote.ProjectDir));

                PendingChanges.TryRemoveTreeNode((TreeNodeModel)pending);

                await PendingChanges.RefreshAsync().ConfigureAwait(false);
            }

            TrackEvent("Pending.Undo");
        }

        private async void Pending_Exclude(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                // If the menu's data context is not a pending node, null is passed to
                // ExcludeAsync.
                await this.PendingChanges.ExcludeAsync(item.DataContext as IPendingNodeModel).ConfigureAwait(false);
            }
        }

        private async void Pending_Include(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item)
            {
                await this.PendingChanges.IncludeAsync(item.DataContext as IPendingNodeModel).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Uploads one node after confirmation. The node is wrapped in an observable list, and
        /// whenever the publish call removes an item from that list, the same node is also removed
        /// from the pending tree.
        /// </summary>
        private async void Pending_Upload(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is IPendingNodeModel node)
            {
                if (MessageBoxResult.Yes == MessageBox.Show(string.Format(PHP.Publish.Resources.MsgConfirmUploadItem, node.Name), CurrentProfile?.ProfileName, MessageBoxButton.YesNo, MessageBoxImage.Question))
                {
                    var items = new ObservableCollection<TreeNodeModel> { (TreeNodeModel)node };
                    items.CollectionChanged += (s, changes) =>
                    {
                        if (changes.Action == NotifyCollectionChangedAction.Remove && changes.OldItems != null)
                        {
                            foreach (TreeNodeModel removed in changes.OldItems)
                            {
                                PendingChanges.TryRemoveTreeNode(removed); // remove from tree
                            }
                        }
                    };

                    await PublishAsync(this.PendingChanges, items);
                }
            }
        }

        /// <summary>
        /// Downloads the remote version of a pending file to temp and opens a diff with the remote
        /// copy on the left and the local file on the right. The left file is marked temporary, and
        /// errors are shown as status.
        /// </summary>
        private async void Pending_Compare(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is PendingFileChangeModel pendingfile)
            {
                try
                {
                    // remote file
                    var remotefile = pendingfile.AsRemoteFileNode(this.PendingChanges);

                    // download remote file to temp location
                    var tmppath = await Remote_GetToTemp(remotefile);

                    if (tmppath != null)
                    {
                        // diff
                        string remotefilename = remotefile.RelativeDir + '/' + remotefile.Name;
                        string difftitle = string.Format(PHP.Publish.Resources.DiffViewerCaption, pendingfile.Name);
                        string difftooltip = string.Format(PHP.Publish.Resources.DiffViewerTooltip, remotefilename, CurrentProfile?.ProfileName);
                        DifferenceViewer.DoDifference(tmppath, pendingfile.FullFilePath, difftitle, difftooltip,
                            remotelabel: string.Format(PHP.Publish.Resources.DiffViewerRemoteLabel, remotefilename),
                            locallabel: string.Format(PHP.Publish.Resources.DiffViewerLocalLabel, pendingfile.FullFilePath),
                            tempfiles: DifferenceOptions.VSDIFFOPT_LeftFileIsTemporary);
                    }
                }
                catch (Exception ex)
                {
                    OnStatus(this, ModelStatusEventArgs.FromException(ex));
                }
            }

            TrackEvent("Pending.Compare");
        }

        /// <summary>
        /// For a file, Explorer gets "/select," plus the quoted full path, so its folder opens with
        /// the file selected; for a folder, it gets the quoted folder path. For any other node, arg
        /// stays null and Explorer starts without an argument, and start failures are shown as
        /// status.
        /// </summary>
        private void Pending_OpenFileExplorer(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is IPendingNodeModel pending)
            {
                string arg = null;
                if (pending is PendingFileChangeModel file)
                {
                    // file's folder selected
                    arg = "/select,\"" + Path.GetFullPath(file.FullFilePath) + "\"";
                }
                else if (pending is PendingFolderNodeModel folder)
                {
                    // folder itself selected
                    arg = "\"" + Path.GetFullPath(folder.GetFullPath(PendingChanges)) + "\"";
                }

                try
                {
                    Process.Start("explorer.exe", arg);
                }
                catch (Exception ex)
                {
                    OnStatus(this, ModelStatusEventArgs.FromException(ex));
                }
            }
        }

        /// <summary>
        /// A missing pending model is only tracked as an exception. With zero changes, an
        /// information box is shown. Otherwise the user confirms using the singular or plural
        /// message, and all items are published under GuardedOperations.
        /// </summary>
        private async void Pending_Upload(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true; // control handled, dont bubble up

            var tree = PendingChanges;
            if (tree == null)
            {
                new InvalidOperationException("PendingChanges is null").TrackException();
                return;
            }

            if (tree.Count == 0)
            {
                MessageBox.Show(PHP.Publish.Resources.MsgNoPendingChanges, CurrentProfile?.ProfileName, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (MessageBoxResult.Yes != MessageBox.Show(
                tree.Count == 1 ? PHP.Publish.Resources.MsgConfirmUploadSingular : string.Format(PHP.Publish.Resources.MsgConfirmUploadPlural, tree.Count),
                CurrentProfile?.ProfileName, MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                return;
            }

            await GuardedOperations.CallAsync(this, async () =>
            {
                await PublishAsync(tree, tree.Items).ConfigureAwait(false);
            });
        }

        #endregion



        /// <summary>
        /// Walks up the logical parent chain from the clicked element. The click passes through
        /// when that chain reaches an element bound to a file or folder node, a Path glyph or a
        /// Border around one, or an enabled Button. An enabled hyperlink, either clicked directly
        /// or through its Run, also passes through. Every other click is marked handled, so
        /// clicking elsewhere in the row does not select the item.
        /// </summary>
        private void TreeViewItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            for (var original = e.OriginalSource as FrameworkElement; original != null; original = original.Parent as FrameworkElement)
            {
                if (original.DataContext is FileNodeModel || original.DataContext is FolderNodeModel)
                {
                    return;
                }
                else if (original is System.Windows.Shapes.Path) // clicked the path - do not select (must be selected to open menu)
                {
                    return;
                }
                else if (original is Border border && border.Child is System.Windows.Shapes.Path) // clicked the path - do not select (must be selected to open menu)
                {
                    return;
                }
                else if (original is Button btn && btn.IsEnabled) // clicked the button - do not select
                {
                    return;
                }
            }

            if (e.OriginalSource is Run run)
            {
                // link clicked creates run
                if (run.Parent is Hyperlink link && link.IsEnabled)
                {
                    return;
                }
            }

            // link clicked directly
            if (e.OriginalSource is Hyperlink link2 && link2.IsEnabled)
            {
                return;
            }

            // cancel
            e.Handled = true;
        }

        private async void Pending_ExcludeAll(object sender, RequestNavigateEventArgs e)
        {
            // Moves every pending node to the excluded list through the pending model.
            await this.PendingChanges.ExcludeAllAsync();
        }


        #region RemoteView

        private async void Remote_Open(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is RemoteFileNodeModel remotefile)
            {
                await Remote_Open(remotefile).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Fetches the node into the project directory and then refreshes the pending tree so the
        /// fetched files' state is updated.
        /// </summary>
        private async void Remote_PullIntoProject(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is IRemoteNodeModel remotenode)
            {
                var tree = this.RemoteFiles;
                await Task.Run(() => tree.GetAsync(new[] { remotenode }, tree.ProjectDir));
                await this.PendingChanges.RefreshAsync();

                TrackEvent("Remote.PullInto");
            }
        }

        /// <summary>
        /// Shows a folder dialog that starts at the project directory and, on OK, starts the
        /// download on the thread pool without waiting for it; the pending tree is not refreshed
        /// here. Telemetry is sent even when the dialog is cancelled.
        /// </summary>
        private void Remote_PullInto(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is IRemoteNodeModel remotenode)
            {
                var tree = this.RemoteFiles;
                using (var dlg = new System.Windows.Forms.FolderBrowserDialog()
                {
                    ShowNewFolderButton = true,
                    SelectedPath = tree.ProjectDir,
                })
                {
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        Task.Run(() => tree.GetAsync(new[] { remotenode }, dlg.SelectedPath));
                    }
                }

                TrackEvent("Remote.PullInto");
            }
        }

        /// <summary>
        /// After confirmation, fetches from the remote root, a folder node with an empty relative
        /// path named ".", into the project directory and then refreshes the pending tree.
        /// </summary>
        private async void Remote_PullAll(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true; // control handled, dont bubble up

            var tree = RemoteFiles;
            if (tree == null)
            {
                return;
            }

            if (MessageBoxResult.Yes != MessageBox.Show(string.Format(PHP.Publish.Resources.MsgConfirmUndoAll, tree.Profile.ProfileName), tree.Profile.ProfileName, MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                return;
            }

            await Task.Run(() => tree.GetAsync(new[] { new RemoteFolderNodeModel(tree, "", ".") }, tree.ProjectDir));
            await PendingChanges.RefreshAsync();

            TrackEvent("Remote.PullAll");
        }

        /// <summary>
        /// After confirmation, runs DeleteAsync for the node on the thread pool; a missing remote
        /// model ends the handler silently.
        /// </summary>
        private async void Remote_Delete(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem item && item.DataContext is IRemoteNodeModel remotenode)
            {
                var tree = this.RemoteFiles;
                if (tree == null)
                {
                    return;
                }

                if (MessageBoxResult.Yes != MessageBox.Show(string.Format(PHP.Publish.Resources.MsgConfirmDelete, remotenode.Name, tree.Profile.ProfileName), tree.Profile.ProfileName, MessageBoxButton.YesNo, MessageBoxImage.Question))
                {
                    return;
                }

                await Task.Run(() => tree.DeleteAsync(remotenode));

                TrackEvent("Remote.Delete");
            }
        }

        #endregion

        /// <summary>
        /// Expanded and Collapsed bubble up from nested items, so OriginalSource is used to update
        /// the model of the item that actually changed, not of an ancestor.
        /// </summary>
        private void TreeViewItem_Collapsed(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is TreeViewItem tvi && tvi.DataContext is TreeNodeModel item)
                item.IsExpanded = false;
        }

        private void TreeViewItem_Expanded(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is TreeViewItem tvi && tvi.DataContext is TreeNodeModel item)
                item.IsExpanded = true;
        }

        /// <summary>
        /// Enter opens a node only when the event started at this item, so one key press does not
        /// also open every ancestor that the event bubbles through.
        /// </summary>
        private async void TreeViewItem_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    if (sender == e.OriginalSource) // Item may be null, when treeview is empty
                        await TreeViewItem_OpenAction(sender as TreeViewItem).ConfigureAwait(false);
                    break;
            }
        }

        /// <summary>
        /// Publishes files and folders dropped onto a remote folder node. A queue walks the dropped
        /// paths breadth-first: each file becomes a temp change node whose remote path joins the
        /// folder's path, the relative directory and the file name, and each directory enqueues its
        /// entries with its own name added to the relative directory. After a confirmation naming
        /// the target folder, all nodes are published together.
        /// </summary>
        private async void TreeViewItem_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;

            if (sender is TreeViewItem item)
            {
                // Removes the highlight set in DragEnter.
                item.Background = null;

                if (item.DataContext is RemoteFolderNodeModel folder)
                {
                    if (e.Data.GetData(DataFormats.FileDrop) is string[] filepaths)
                    {
                        // enumerate all files and folders (recursively)
                        var tree = this.PendingChanges;
                        var profile = tree.Profile;
                        var nodes = new List<TreeNodeModel>(filepaths.Length);

                        // (relDir, fullPath), relDir is a relative directory within the top-most dragged folder
                        Queue<Tuple<string, string>> toadd = new Queue<Tuple<string, string>>();   // trees to enumerate
                        void add(string relDir, string fullPath)
                        {
                            toadd.Enqueue(new Tuple<string, string>(PathUtils.NormalizeUriSlashes(relDir), fullPath));
                        }

                        // add dropped items
                        foreach (string fullPath in filepaths)
                        {
                            add("", fullPath);
                        }

                        // enumerate
                        while (toadd.Count != 0)
                        {
                            var tuple = toadd.Dequeue();

                            if (File.Exists(tuple.Item2))
                            {
                                // single file, directly below RemoteFolderNodeModel
                                var name = Path.GetFileName(tuple.Item2);
                                var reluri = folder.RelativePath + '/' + tuple.Item1 + '/' + name;
                                nodes.Add(new PendingTempFileChangeModel(name, reluri, tuple.Item2));
                            }
                            else if (Directory.Exists(tuple.Item2))
                            {
                                foreach (string fullPath in Directory.GetFileSystemEntries(tuple.Item2))
                                {
                                    add(tuple.Item1 + '/' + Path.GetFileName(tuple.Item2), fullPath);
                                }
                            }
                        }

                        // Nothing was found to upload, for example only empty folders were
                        // dropped, so no prompt is shown.
                        if (nodes.Count == 0)
                        {
                            return;
                        }

                        if (MessageBoxResult.Yes == MessageBox.Show(
                            nodes.Count > 1 ? string.Format(PHP.Publish.Resources.MsgConfirmUploadPlural, nodes.Count) : string.Format(PHP.Publish.Resources.MsgConfirmUploadItem, nodes[0].Name),
                            string.Format(PHP.Publish.Resources.FileOnRemoteCaption, folder.RelativePath, profile.ProfileName),
                            MessageBoxButton.YesNo, MessageBoxImage.Question))
                        {
                            await PublishAsync(tree, nodes);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Highlights the item only when the drag is over an element with the same data context,
        /// meaning the item itself and not a child, and the data is a file drop. It then allows
        /// Copy and uses the selected-item brush, with red as a fallback. Every other case sets the
        /// effect to None.
        /// </summary>
        private void TreeViewItem_DragEnter(object sender, DragEventArgs e)
        {
            if (sender is TreeViewItem item)
            {
                // only the item itself is under the cursor, not it's children
                if (e.OriginalSource is FrameworkElement dragOver && dragOver.DataContext == item.DataContext)
                {
                    if (e.Data.GetDataPresent(DataFormats.FileDrop))
                    {
                        // highlight the item as a drop target
                        e.Effects = DragDropEffects.Copy;
                        item.Background = (Brush)TryFindResource(Microsoft.VisualStudioTools.Wpf.Controls.TreeViewItemSelectedBackgroundKey) ?? Brushes.Red;
                        return;
                    }
                }
            }

            e.Effects = DragDropEffects.None;
        }

        /// <summary>
        /// Clears the drop highlight whenever the drag leaves the item.
        /// </summary>
        private void TreeViewItem_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is TreeViewItem item)
            {
                // reset the background
                item.Background = null;
            }
        }

        #region PhpPublisher

        /// <summary>
        /// Resets the warning and shows a cancellable "publish started" status, then runs the
        /// model's publish on the thread pool. An error becomes a warning unless the user
        /// cancelled, and the status is always cleared and the source disposed. Only on success is
        /// the remote tree refreshed in the background. Telemetry is sent on every call, including
        /// uploads started by a save or a drop.
        /// </summary>
        private async Task PublishAsync(PendingChangesModel tree, IList<TreeNodeModel> items)
        {
            bool success = false;
            var cancellation = new CancellationTokenSource();

            try
            {
                OnStatus(tree, ModelStatusEventArgs.Warning(null)); // reset status
                OnStatus(tree, ModelStatusEventArgs.Status(PHP.Publish.Resources.PublishStarted, null, cancellation));
                await Task.Run(() => tree.PublishAsync(items, cancellation));
                success = true;
            }
            catch (Exception ex)
            {
                if (!cancellation.IsCancellationRequested)
                {
                    OnStatus(tree, ModelStatusEventArgs.Warning(ex.Message));
                }
            }
            finally
            {
                OnStatus(tree, ModelStatusEventArgs.Status(null));
                cancellation.Dispose();
            }


            if (success)
            {
                RefreshRemoteFiles();
            }

            TrackEvent("Pending.Upload");
        }

        #endregion 

    }
}
