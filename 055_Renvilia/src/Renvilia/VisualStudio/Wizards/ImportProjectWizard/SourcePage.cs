/*
 * Lets the user pick where an imported project's files come from (a local folder or a remote
 * download), the local path, the project name, exclude wildcards and, for downloads, a remote
 * publish profile. Every edit or selection goes through UpdateNext, which runs the validators,
 * marks each invalid control with a red bar carrying a tooltip, and then sets the wizard's Next
 * and Finish buttons. Remote profiles are read from and edited by the publish service against a
 * throwaway project in the temp folder. UpdateNext does nothing unless the page is active, so the
 * constructor can fill in defaults without touching the dialog's buttons.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VsWizards.ImportProjectFolderWizard;
using Microsoft.VSWizards;
using PHP.Project;
using PHP.Publish;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Renvilia.VisualStudio.Wizards.ImportProjectWizard
{
    public partial class SourcePage : WizardPage
    {
        #region Enums

        /// <summary>
        /// Item contained in the combo box at source page.
        /// </summary>
        private sealed class SourceItem
        {
            /// <summary>
            /// Label is what the combo box shows through ToString. OnSelected runs each time the
            /// item is selected. HasRemoteProfile shows the profile panel and routes the wizard to
            /// the download page.
            /// </summary>
            public string Label { get; }
            public string Description { get; }
            public Action OnSelected { get; }
            public bool HasRemoteProfile { get; set; }

            /// <summary>
            /// Only the label is required; a null description or callback is tolerated because the
            /// selection handler uses ?.Invoke.
            /// </summary>
            public SourceItem(string label, string description, Action onselected)
            {
                Label = label ?? throw new ArgumentNullException(nameof(label));
                Description = description;
                OnSelected = onselected;
            }

            public override string ToString() => Label;
        }

        /// <summary>
        /// Item contained in the combo box of remote profiles.
        /// </summary>
        private sealed class RemoteProfileItem
        {
            public string Name { get; }
            /// <summary>
            /// Marks the last entry of the profile list, which opens the dialog for creating a new
            /// profile instead of naming a real one; Validate_Profile treats it as no selection.
            /// </summary>
            public bool IsNewCommand { get; set; }

            public RemoteProfileItem(string name)
            {
                Name = name ?? throw new ArgumentNullException(nameof(name));
            }

            public override string ToString() => Name;
        }

        #endregion

        #region Fields & Properties

        /// <summary>
        /// Manager
        /// </summary>
        PageManager Manager { get; }

        /// <summary>
        /// The cast throws if the hosting wizard is not an ImportFolderDialog.
        /// </summary>
        public ImportFolderDialog ImportDialog => (ImportFolderDialog)this.Wizard;
        public string ProjectName => txtProjectName.Text.Trim();
        public string ProjectDir => txtPath.Text.Trim();

        /// <summary>
        /// Commas are turned into the separator before splitting, and empty entries are dropped,
        /// e.g. "*.tmp;*.log,," becomes "*.tmp;*.log;;" and yields ["*.tmp", "*.log"]. The entries
        /// are not trimmed, so "*.tmp, *.log" yields " *.log" with a leading space.
        /// </summary>
        public string[] ExcludeFilesWildcard => (txtExcludePattern.Text).Replace(',', ExcludeSeperator)
            .Split(new char[] { ExcludeSeperator }, StringSplitOptions.RemoveEmptyEntries);

        private static string DefaultProjectName => "PhpProject1";
        /// <summary>
        /// The trailing separator produces an empty entry that the split removes, so the default
        /// yields just "*.tmp".
        /// </summary>
        private static string DefaultExcludePattern => @"*.tmp" + ExcludeSeperator;

        /// <summary>
        /// Character used for seperation of exclude file wildcards.
        /// </summary>
        public static char ExcludeSeperator => ';';

        /// <summary>
        /// Gets instance of publish service.
        /// </summary>
        public IPublishService PublishService => this.Manager.PublishService;

        /// <summary>
        /// Lazily instantiated PhpPublishableProject.
        /// </summary>
        public IPhpPublishableProject PublishProject
        {
            get
            {
                // The project is created on first access and reused afterwards, so the profiles it
                // holds persist for the life of the page.
                if (_lazyPublishProject == null)
                {
                    // a project wrapper to allow Publish settings dialog public profiles into "root ~ImportProjectWizard"

                    _lazyPublishProject = new TempPublishableProject(System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(), "~ImportProjectWizard", DefaultProjectName));

                    // ensure the temp project folder doesn't exist
                    try
                    {
                        // Any leftover folder is removed only when the project is first created.
                        // Failures, such as the folder not existing, are ignored.
                        System.IO.Directory.Delete(_lazyPublishProject.ProjectFolder, true);
                    }
                    catch { }
                }

                return _lazyPublishProject;
            }
        }
        IPhpPublishableProject _lazyPublishProject;

        /// <summary>
        /// Gets value determining whether the user is downloading a remote project - with no intent to change files.
        /// </summary>
        public bool IsRemoteProjectCreation(out string profileName)
        {
            // Returns true whenever the selected source needs a remote profile, even if no profile
            // is chosen yet. profileName is then null, or the label of the new-profile entry if
            // that is selected, so callers rely on Validate_Profile to reject those cases.
            if (comboSources.SelectedItem is SourceItem item && item.HasRemoteProfile)
            {
                var profileitem = comboProfiles.SelectedItem as RemoteProfileItem;
                profileName = profileitem?.Name;
                return true;
            }

            profileName = null;
            return false;
        }

        /// <summary>
        /// Gets value indicating whether the wizard page is active.
        /// </summary>
        public bool IsActive
        {
            // Set by OnEnterPage and cleared by OnLeavePage. It gates UpdateNext.
            get;
            set;
        }

        #endregion

        #region Initialization & Environment

        /// <summary>
        /// Maps each control that currently fails validation to the red bar drawn under it. A key
        /// is present exactly while an error is shown.
        /// </summary>
        private readonly Dictionary<Control, Control> _errorpanels = new Dictionary<Control, Control>();

        public SourcePage(PageManager manager, ImportFolderDialog parentForm, string defaultProjectName = null) : base(parentForm)
        {
            // Assigned before anything else because GetDefaultProjectsFolder and the remote source
            // callback both go through Manager.
            this.Manager = manager;

            InitializeComponent();

            this.Title = Resources.SourceFilesTitle;
            this.SubTitle = Resources.SourceFilesSubtitle;

            // default path inside of Projects folder in vs
            try
            {
                // GetDefaultProjectsFolder may return null. Path.Combine then throws
                // ArgumentNullException, which the catch absorbs, leaving the path box empty.
                var projectsFolder = GetDefaultProjectsFolder();
                this.txtPath.Text = System.IO.Path.Combine(projectsFolder, DefaultProjectName);
            }
            catch
            {
                // there is no Projects directory?
            }

            // These assignments raise TextChanged, but UpdateNext returns early because the page
            // is not active yet.
            this.txtProjectName.Text = defaultProjectName ?? DefaultProjectName;
            this.txtExcludePattern.Text = DefaultExcludePattern;

            // set bold font to labels
            var fontbold = WizardPageHelpers.GetFontBold();
            this.lblSourceFrom.Font = lblPath.Font = lblProjectName.Font = lblPublish.Font = lblExclude.Font = fontbold;

            // items in the source combo box:
            this.comboSources.Items.AddRange(GetSourceItems());
            // Raises comboSources_SelectedIndexChanged, which shows the local description and
            // hides the profile panel. The local item's callback is empty.
            this.comboSources.SelectedIndex = 0;

            // The box is disabled only when there is a single source; the two items built here
            // keep it enabled.
            this.comboSources.Enabled = comboSources.Items.Count > 1;

            // tip on exclude wildcards
            tooltipInfo.SetToolTip(txtExcludePattern, Resources.tipExcludeFiles);
            tooltipInfo.SetToolTip(txtProjectName, Resources.tipProjectName);
            tooltipInfo.SetToolTip(txtPath, Resources.tipPath);
        }

        string GetDefaultProjectsFolder()
        {
            // Reads the Projects location from the Visual Studio options under Environment /
            // ProjectsAndSolution. Null is returned when either lookup fails or the value is not a
            // string.
            var props = Manager.GetService<EnvDTE.DTE>().get_Properties("Environment", "ProjectsAndSolution");
            if (props != null)
            {
                var prop = props.Item("ProjectsLocation");
                if (prop != null)
                {
                    if (prop.Value is string folder)
                    {
                        return folder;
                    }
                }
            }

            // Environment/ProjectsAndSolution
            return null; // we can't get the Projects folder from settings
        }

        private SourceItem[] GetSourceItems()
        {
            // local folder
            // remote folder - download

            return new SourceItem[]
            {
                // local folder - project created with files from existing directory
                new SourceItem(Resources.LocalFolder, Resources.LocalFolderDesc, () =>
                {
                }),

                // remote folder(s) download
                new SourceItem(Resources.RemoteFolder, Resources.RemoteFolderDesc, () =>
                {
                    // A count of at most one means the list is still empty or holds only the
                    // new-profile entry. In that case the publish dialog opens straight away to
                    // create a profile, and the list is refilled with the returned profile
                    // selected.
                    if (comboProfiles.Items.Count <= 1)
                    {
                        var profile = PublishService.ShowPublishDialog(PublishProject, createNewProfile: true, publishOnFinish: false, selectedProfile: null);
                        UpdateRemoteProfiles(profile);
                    }
                })
                {
                    HasRemoteProfile = true,
                },
            };
        }

        #endregion

        #region Events

        /// <summary>
        /// When the wizard page is being displayed.
        /// </summary>
        protected override void OnInitializePage(EventArgs e)
        {
            // The original Next caption is captured before UpdateNext changes it, so that the
            // local path and OnLeavePage can restore it.
            originalNextLabel = this.ImportDialog.NextButton.Text;

            base.OnInitializePage(e);
        }

        protected override void PrepareToEnterPage()
        {
            base.PrepareToEnterPage();
        }

        /// <summary>
        /// When coming to current page, from previous page. Current page layout should be corrected and optionally 
        /// the values form the previous page should be preserved.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnEnterPage(EventArgs e)
        {
            // IsActive must be set before UpdateNext, otherwise it returns without updating the
            // buttons.
            this.IsActive = true;
            UpdateNext();

            base.OnEnterPage(e);
        }

        /// <summary>
        /// When <see cref="WizardPage"/> becomes visible.
        /// </summary>
        protected override void OnEnteredPage(EventArgs e)
        {
            base.OnEnteredPage(e);
        }

        /// <summary>
        /// When leaving <see cref="WizardPage"/>, to previous page or for next page.
        /// </summary>
        protected override void OnLeavePage(LeavePageEventArgs e)
        {
            // The Next caption is restored and Next is re-enabled so that other pages are not left
            // with this page's Download caption or disabled button.
            this.IsActive = false;
            this.ImportDialog.NextButton.Text = originalNextLabel;
            this.ImportDialog.NextEnabled = true;

            base.OnLeavePage(e);
        }

        /// <summary>
        /// Currently selected item changed.
        /// </summary>
        private async void comboSources_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Nothing is awaited, so the handler runs synchronously.
            if (comboSources.SelectedItem is SourceItem item)
            {
                lblSourceDesc.Text = item.Description;
                // Hiding the panel also makes comboProfiles.Visible read false, which is how
                // Validate_Profile skips the profile check for local sources.
                panelPublish.Visible = item.HasRemoteProfile;

                // The callback runs after the panel is shown, so the remote source can open the
                // profile dialog with its list visible.
                item.OnSelected?.Invoke();
            }
            else
            {
                lblSourceDesc.Text = string.Empty;
                panelPublish.Visible = false;
            }

            UpdateNext();
        }

        /// <summary>
        /// Browse a folder to be included in the project.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                // The browser starts at the current path only if that folder exists.
                if (System.IO.Directory.Exists(ProjectDir))
                {
                    dlg.SelectedPath = ProjectDir;
                }

                if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                {
                    txtPath.Text = dlg.SelectedPath;
                }
            }
        }

        private void txtPath_TextChanged(object sender, EventArgs e)
        {
            UpdateNext();
        }

        private void txtProjectName_TextChanged(object sender, EventArgs e)
        {
            UpdateNext();
        }

        string originalNextLabel = null;

        /// <summary>
        /// Determine whether the form can move to next page.
        /// </summary>
        private void UpdateNext()
        {
            if (!IsActive)
            {
                return;
            }

            bool valid = ValidateForm();

            // For a remote source, Next leads to the download page and Finish stays off. For a
            // local source there is no next page, and Finish is the only way on, enabled when the
            // form is valid.
            if (IsRemoteProjectCreation(out string profileName))
            {
                // go the download page first

                this.ImportDialog.NextButton.Text = Resources.btnDownload;
                this.Next = Manager.DownloadRemotePage;
                this.ImportDialog.NextEnabled = valid;

                this.ImportDialog.FinishEnabled = false;
            }
            else
            {
                // go directly to finish

                this.ImportDialog.NextButton.Text = originalNextLabel;
                this.Next = null;
                this.ImportDialog.NextEnabled = false;

                this.ImportDialog.FinishEnabled = valid;
            }
        }

        #endregion

        #region Validation

        /// <summary>
        /// Draws a 2-pixel red bar just below the owner, inside the owner's parent, and keeps its
        /// width matched through SizeChanged. The tooltip message is set only when the bar is
        /// created; a later call with a different message keeps the first text.
        /// </summary>
        Control GetOrCreateError(Control owner, string message)
        {
            Control panel;
            if (!_errorpanels.TryGetValue(owner, out panel))
            {
                panel = new Panel()
                {
                    Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                    BackColor = Color.Red,
                    ImeMode = ImeMode.NoControl,
                    Location = new Point(owner.Left, owner.Bottom),
                    Margin = new Padding(0),
                    Size = new Size(owner.Width, 2),
                };

                owner.SizeChanged += ErrorOwner_SizeChanged;
                owner.Parent.Controls.Add(panel);
                tooltipInfo.SetToolTip(panel, message);

                _errorpanels[owner] = panel;
            }

            return panel;
        }

        private void ErrorOwner_SizeChanged(object sender, EventArgs e)
        {
            if (sender is Control owner && _errorpanels.TryGetValue(owner, out var panel))
            {
                // update width
                panel.Size = new Size(owner.Width, 2);
            }
        }

        /// <summary>
        /// Does nothing if the control has no error bar. Otherwise it detaches the bar and unhooks
        /// the resize handler.
        /// </summary>
        void RemoveError(Control owner)
        {
            Control panel;
            if (_errorpanels.TryGetValue(owner, out panel))
            {
                owner.Parent.Controls.Remove(panel);
                owner.SizeChanged -= ErrorOwner_SizeChanged;
                _errorpanels.Remove(owner);
            }
        }

        string Validate_ProjectName()
        {
            // The check uses the untrimmed text, although ProjectName trims it.
            if (!Manager.GetService<IProjectCreatorService>().IsValidProjectName(txtProjectName.Text))
            {
                return Resources.invalidProjectNameError;
            }

            return null;
        }

        /// <summary>
        /// A relative path such as "projects\foo" fails the rooted check. GetFullPath can throw for
        /// malformed paths, and every exception message is folded into the formatted error. The
        /// folder must exist only for local imports, because a download can target a new folder.
        /// </summary>
        string Validate_Path()
        {
            var path = txtPath.Text.Trim();
            try
            {
                // absolute path
                if (!System.IO.Path.IsPathRooted(path))
                {
                    throw new InvalidOperationException(Resources.pathMustBeRootedError);
                }

                path = System.IO.Path.GetFullPath(path);

                // folder exists, unless we are download
                if (!IsRemoteProjectCreation(out _) && !System.IO.Directory.Exists(path))
                {
                    throw new System.IO.DirectoryNotFoundException();
                }
            }
            catch (Exception ex)
            {
                return string.Format(Resources.invalidPathErrorFormatString, ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Passes when the profile list is hidden or a real profile is selected. It fails when
        /// nothing is selected or the new-profile entry is selected.
        /// </summary>
        string Validate_Profile()
        {
            if (comboProfiles.Visible == false)
            {
                return null;
            }

            if (comboProfiles.SelectedItem is RemoteProfileItem spec && spec.IsNewCommand == false)
            {
                return null; // valid
            }

            return Resources.setRemoteProfileError;
        }

        /// <summary>
        /// Checks valid values in the form.
        /// </summary>
        /// <returns></returns>
        private bool ValidateForm()
        {
            // valid is captured by SetError. All three validators run even after a failure, so
            // every control's error bar is refreshed on each pass.
            bool valid = true;
            void SetError(Control control, string errOrNull)
            {
                if (errOrNull != null)
                {
                    valid = false;
                    GetOrCreateError(control, errOrNull);
                }
                else
                {
                    RemoveError(control);
                }
            }

            // validate project name
            SetError(txtProjectName, Validate_ProjectName());

            // validate path
            SetError(txtPath, Validate_Path());

            // validate remote profile
            SetError(comboProfiles, Validate_Profile());

            return valid;
        }

        #endregion

        #region Publish

        /// <summary>
        /// Updates comboProfiles items from PublishProject.
        /// </summary>
        /// <param name="selectedprofile">Reselects the given profile. Can be <c>null</c>.</param>
        void UpdateRemoteProfiles(string selectedprofile)
        {
            // Changing SelectedIndex here and in the loop raises
            // comboProfiles_SelectedIndexChanged, which revalidates. The new-profile entry is
            // appended last and is never auto-selected.
            comboProfiles.Items.Clear();
            comboProfiles.SelectedIndex = -1;

            foreach (var name in PublishService.GetPublishProfileNames(PublishProject))
            {
                comboProfiles.Items.Add(new RemoteProfileItem(name));

                // The match ignores case, e.g. profiles ["ftp", "Web"] with "web" selects index 1,
                // and the new-profile entry becomes index 2. If the name is null or unmatched,
                // nothing ends up selected.
                if (string.Equals(selectedprofile, name, StringComparison.InvariantCultureIgnoreCase))
                {
                    comboProfiles.SelectedIndex = comboProfiles.Items.Count - 1;
                }
            }

            comboProfiles.Items.Add(new RemoteProfileItem(Resources.RemoteProfileNewLabel) { IsNewCommand = true });
        }

        string ShowPublishDialog(bool createNewProfile)
        {
            return PublishService.ShowPublishDialog(
                PublishProject,
                createNewProfile: createNewProfile,
                publishOnFinish: false,
                selectedProfile: PublishProject.LastUsedProfileName);
        }

        private void comboProfiles_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Selecting the new-profile entry opens the dialog. The refill then selects the
            // returned profile, or nothing if none came back. That reselection re-enters this
            // handler with an ordinary item, so the dialog does not reopen.
            if (comboProfiles.SelectedItem is RemoteProfileItem spec && spec.IsNewCommand)
            {
                var profile = ShowPublishDialog(createNewProfile: true);
                UpdateRemoteProfiles(profile);
            }

            UpdateNext();
        }

        /// <summary>
        /// Opens the dialog without forcing a new profile, preselecting the last used one, then
        /// reloads the list.
        /// </summary>
        private void btnManageProfiles_Click(object sender, EventArgs e)
        {
            // we need to show the complete list of publish profiles
            var profile = ShowPublishDialog(createNewProfile: false);
            UpdateRemoteProfiles(profile);
        }

        #endregion
    }

    /// <summary>
    /// Minimal publishable project rooted at a fixed folder. It has no hierarchy (VsHier throws),
    /// no publish event, and no explicit directories, which is enough for the publish dialogs to
    /// store profiles.
    /// </summary>
    internal class TempPublishableProject : IPhpPublishableProject
    {
        public TempPublishableProject(string folder)
        {
            // A null folder throws. Otherwise the path is normalised to an absolute one.
            ProjectFolder = System.IO.Path.GetFullPath(folder ?? throw new ArgumentNullException(nameof(folder)));
        }

        public string ProjectFolder { get; }

        public string ProjectHome => ProjectFolder;

        // Microsoft.VisualStudio.Shell.Interop.IVsHierarchy
        public Microsoft.VisualStudio.Shell.Interop.IVsHierarchy VsHier => throw new NotSupportedException();

        public string ActiveProfileName { get; set; }

        public string LastUsedProfileName { get; set; }

        public PublishEventEnum PublishEvent => PublishEventEnum.None;
        public string PublishBeforeDebug => null;
        public string Caption => "Import Project Wizard";

        public string[] GetExplicitDirectories() => new string[0];

        public System.Threading.Tasks.Task<string[]> GetExplicitDirectoriesAsync() => System.Threading.Tasks.Task.FromResult(GetExplicitDirectories());
    }

    internal static class WizardPageHelpers
    {
        /// <summary>
        /// Each call creates a new bold Font based on the Visual Studio environment font, obtained
        /// through the global service provider.
        /// </summary>
        public static Font GetFontBold() => new Font(VsShellUtilities.GetEnvironmentFont(ServiceProvider.GlobalProvider), FontStyle.Bold);
    }
}
