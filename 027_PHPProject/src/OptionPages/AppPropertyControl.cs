/*
 * Backs the application property page of a PHP project: it shows the root namespace, web root, a
 * read-only project type and a runtime version picker, and writes edits straight into the page's
 * Settings. UpdateContent gathers every executable from the registered providers and then fills
 * the controls from the resolved environment id. Picking a runtime updates the settings, asks the
 * project to retarget and then rebuilds the extra runtime panels from the registered control
 * providers, or restores the previous choice if the retarget is cancelled. Apply resolves the
 * environment again and hands it to the project container.
 */
namespace PHP.Project.OptionPages {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Resources;
    using System.Windows.Forms;
    using Renvilia.PHP.Nodes.Environments;
    using Renvilia.PHP.Nodes.Project;
    using Renvilia.PHP.Nodes.Providers;
    using System.Threading.Tasks;
    using Shell = Renvilia.VisualStudio.Shell;

    internal class AppPropertyControl : BasePropertyControl {
        /// <summary>
        /// Filled by UpdateContent, which must run before InitLanguageVersions reads it.
        /// </summary>
        IReadOnlyList<PhpExecutable> _PhpExecutables;
        IPhpEnvironmentResolverService _resolver;
        PhpEnvironmentId _id;
        /// <summary>
        /// Null until the first selection has been accepted; it holds the runtime that the project
        /// is currently targeting.
        /// </summary>
        RuntimeItem _selectedRuntime;

        IContainer components;
        TextBox textRootNamespace;
        Label lblRootNamespace;
        Label lblOutputType;
        Label lblRuntime;
        ComboBox comboRuntime;
        Label hr1;
        FlowLayoutPanel flowPanel;
        Label lblWebRoot;
        TextBox textWebRoot;
        TextBox textOutputType;

        #region Constructor and Initialization

        /// <summary>
        /// Gives the display text for the project type; any value without a case shows its enum
        /// name.
        /// </summary>
        static string TypeToString(EnvironmentType type) {
            switch (type) {
                case EnvironmentType.Console:
                    return "Console Application";
                case EnvironmentType.Web:
                    return "Web Application";
                case EnvironmentType.WebService:
                    return "Web Service";
                case EnvironmentType.Library:
                    return "Class Library";
                case EnvironmentType.Windows:
                    return "Windows Application";
                default:
                    return type.ToString();
            }
        }

        public AppPropertyControl(Microsoft.VisualStudioTools.Project.CommonPropertyPage page) : base(page) {
            _resolver = Shell.Services.ComponentModel.GetService<IPhpEnvironmentResolverService>();
            InitializeComponent();

            // Offers every subdirectory of the project as a relative web root suggestion, for
            // example "C:\p\www\css" under "C:\p" becomes "www\css"; a listing that throws leaves
            // the suggestions gathered so far.
            ProjectChanged += (_sender, _args) => {
                var autoComplete = new AutoCompleteStringCollection();
                if (Project != null) {
                    var dir = Project.ProjectDir;
                    try {
                        foreach (var d in Directory.GetDirectories(dir, "*.*", SearchOption.AllDirectories)) {
                            autoComplete.Add(d.Substring(dir.Length + 1));
                        }
                    }
                    catch { }
                }
                textWebRoot.AutoCompleteCustomSource = autoComplete;

                if (Project != null) {
                    // Detached again in OnDispose.
                    Project.EnvironmentChanged += Project_EnvironmentChanged;
                }
            };
        }

        private void Project_EnvironmentChanged(object sender, EnvironmentChangedEventArgs e) {
            // Only a change of major.minor reloads the page: a switch from 8.1 to 8.2 reloads it,
            // but 8.1.3 to 8.1.9 does not.
            if (_selectedRuntime != null)
                if (_selectedRuntime.Version.ToString(2) != e.NewEnvironment.Id.RuntimeVersion.ToString(2))
                    LoadSettings(); // reinit controls
        }

        protected override void UpdateContent() {
            _PhpExecutables = Shell.Services.ComponentModel.GetExtensions<IPhpExecutableProvider>()
                .SelectMany(provider => provider.GetExecutables())
                .ToList();
            InitControls();
        }

        protected override void OnDispose() {
            if (Project != null) {
                Project.EnvironmentChanged -= Project_EnvironmentChanged;
            }
            base.OnDispose();
        }

        public override void Apply() {
            if (Project == null || IsDisposed)
                return;

            IPhpEnvironment env = null;
            if (_selectedRuntime != null) {

                // Blocks until the environment for the current folder settings is resolved, so the
                // stored runtime path follows the newly chosen version.
                env = _resolver.ResolveEnvironmentAsync(FolderInfo).GetAwaiter().GetResult();

                _id = env.Id;

                Settings.SetProperty(ProjectProperties.RuntimePath, _id.Path, true);
            }

            base.Apply();
            // The resolved environment is given to the project only after the base class has saved
            // the settings.
            if (env != null && Project is PHP.VisualStudio.Language.Nodes.Project.Containers.ProjectContainer container) {
                container.Environment = env;
            }
        }

        void InitControls() {
            this._id = _resolver.ResolveId(Project);

            this.textRootNamespace.Text = Settings.GetProperty<string>(ProjectProperties.RootNamespace) ?? "";
            this.textWebRoot.Text = Settings.GetProperty<string>(ProjectProperties.WebRoot) ?? "";
            this.textWebRoot.Enabled = this.lblWebRoot.Enabled = _id.Type == EnvironmentType.Web;

            this.textOutputType.Text = TypeToString(_id.Type);
            this.InitLanguageVersions();
        }

        /// <summary>
        /// Clears the list before it is filled again, so LoadSettings can rebuild it without
        /// duplicates.
        /// </summary>
        void InitLanguageVersions() {
            comboRuntime.Items.Clear();
            if (_id.IsPhp) {
                // (Major, Minor),isInstalled
                var _runtimeVersions = new Dictionary<Version, bool>();
                // Collapses executables to one entry per major.minor, where an installed one wins:
                // 8.1.2 (missing) then 8.1.20 (present) gives 8.1 = true, while a missing build
                // found after an installed one does not reset it.
                foreach (var php in _PhpExecutables) {
                    var ver = new Version(php.Version.Major, php.Version.Minor);
                    if (!_runtimeVersions.TryGetValue(ver, out var existing) || (!existing && php.Exists)) {
                        _runtimeVersions[ver] = php.Exists;
                    }
                }
                foreach (var ver in _runtimeVersions.OrderBy(e => e.Key)) {
                    var item = new RuntimeItem(ver.Key, ver.Value);
                    comboRuntime.Items.Add(item);

                    // Setting SelectedItem raises SelectedIndexChanged; with no runtime selected
                    // yet, that first call accepts the item without retargeting.
                    if (_id.RuntimeVersion != null && _id.RuntimeVersion.Major == item.Version.Major && _id.RuntimeVersion.Minor == item.Version.Minor) {
                        comboRuntime.SelectedItem = item;
                    }
                }
            }
            else {
                // dotnet string version
                comboRuntime.Items.Add(new RuntimeItem(_id.RuntimeVersion, true, _id.RuntimeName));
            }
        }

        /// <summary>
        /// A combo entry; it does not override Equals, so IndexOf finds only the same instance.
        /// ToString gives, for example, "PHP 8.1".
        /// </summary>
        sealed class RuntimeItem {
            public string RuntimeName { get; }
            public Version Version { get; }
            public bool IsInstalled { get; }
            public RuntimeItem(Version version, bool exists, string name = "PHP") {
                Version = version ?? throw new ArgumentNullException(nameof(version));
                IsInstalled = exists;
                RuntimeName = name;
            }

            public override string ToString() => $"{RuntimeName} {Version}";
        }

        async void comboRuntime_SelectedIndexChanged(object sender, EventArgs e) {
            if (comboRuntime.SelectedItem is RuntimeItem runtime) {
                // Re-selecting an equal version does nothing, so the rollback below that sets the
                // old index again does not start another retarget.
                if (_selectedRuntime == null || runtime.Version != _selectedRuntime.Version) {

                    // Runtime name "PHP" is the default and is stored by removing the property.
                    if (string.IsNullOrEmpty(runtime.RuntimeName) || runtime.RuntimeName == "PHP") {
                        Settings.RemoveProperty(ProjectProperties.RuntimeName);
                    }
                    else {
                        Settings.SetProperty(ProjectProperties.RuntimeName, runtime.RuntimeName);
                    }

                    Settings.SetProperty(ProjectProperties.RuntimeVersion, runtime.Version);

                    // delay, so the ComboBox can make it's update before we do stuff which might end in MessageBox
                    await Task.Yield();


                    if (OnRuntimeChanging(runtime)) {

                        // The await lets the control be disposed in the meantime, so no panels are
                        // built for a closed page.
                        if (!this.IsDisposed) {
                            OnRuntimeChanged(_id.Type, runtime);
                        }
                    }
                    else {
                        // Cancelled: writes the previous runtime's name and version back and moves
                        // the selection to it.
                        if (_selectedRuntime != null) {
                            if (string.IsNullOrEmpty(_selectedRuntime.RuntimeName) || _selectedRuntime.RuntimeName == "PHP") {
                                Settings.RemoveProperty(ProjectProperties.RuntimeName);
                            }
                            else {
                                Settings.SetProperty(ProjectProperties.RuntimeName, _selectedRuntime.RuntimeName);
                            }
                            Settings.SetProperty(ProjectProperties.RuntimeVersion, _selectedRuntime.Version);
                        }
                        comboRuntime.SelectedIndex = comboRuntime.Items.IndexOf(_selectedRuntime);
                    }
                }
            }
        }

        bool OnRuntimeChanging(RuntimeItem newruntime) {
            // Before any runtime is selected, or for a project that is not an IPhpProject, the
            // change is accepted without retargeting.
            if (_page.Project is IPhpProject project && _selectedRuntime != null) {
                var oldId = _resolver.ResolveId(Project);
                var newId = _resolver.ResolveId(FolderInfo);
                newId.RuntimeName = newruntime.RuntimeName;
                newId.RuntimeVersion = newruntime.Version;
                try {
                    project.UpdateTargetRuntimeWithUI(oldId, newId);
                }
                catch (OperationCanceledException) {
                    return false;
                }
                catch (Exception e) {
                    Shell.GuardedOperations.Singleton.HandleException(project, e);
                }
            }

            return true;
        }

        private void textRootNamespace_TextChanged(object sender, EventArgs e) {
            // Turns dots and dashes into backslashes and trims them at both ends: ".My.App-Core"
            // becomes "My\App\Core".
            var value = textRootNamespace.Text.Replace('.', '\\').Replace('-', '\\').Trim('\\');
            Settings.SetProperty(ProjectProperties.RootNamespace, value);
        }

        void OnRuntimeChanged(EnvironmentType type, RuntimeItem runtime) {
            _selectedRuntime = runtime;

            //show build features
            var providers = Shell.Services.ComponentModel.GetExtensions<Immutable.IPhpRuntimeControlProvider>();
            if (providers != null && Settings != null) {
                // Each provider may contribute one control for the chosen type and runtime; a
                // provider that fails or returns null adds nothing.
                flowPanel.Controls.Clear();

                foreach (var provider in providers) {
                    var control = Shell.GuardedOperations.Call(
                        this,
                        () => provider.CreateControl(type, runtime.RuntimeName, runtime.Version, Settings),
                        null
                    );
                    if (control != null) flowPanel.Controls.Add(control);
                }
            }
        }

        private void AppPropertyControl_Load(object sender, EventArgs e) { }

        private void textWebRoot_TextChanged(object sender, EventArgs e) {
            Settings.SetProperty(ProjectProperties.WebRoot, textWebRoot.Text);
        }

        private void comboRuntime_MeasureItem(object sender, MeasureItemEventArgs e) { }

        private void comboRuntime_DrawItem(object sender, DrawItemEventArgs e) {
            e.DrawBackground();

            // Index is negative when there is no item to draw, which leaves only the background.
            if (e.Index < 0) {
                return;
            }

            var item = (RuntimeItem)((ComboBox)sender).Items[e.Index];
            var g = e.Graphics;

            var text = item.ToString();
            g.DrawString(text, e.Font, new SolidBrush(e.ForeColor), e.Bounds);

            var measured = g.MeasureString(text, e.Font);
            // The note is drawn in the item's fore color in the edit box or when highlighted,
            // otherwise in dim gray.
            var brush = ((e.State & (DrawItemState.ComboBoxEdit | DrawItemState.Selected)) != 0) ? new SolidBrush(e.ForeColor) : Brushes.DimGray;

            if (!item.IsInstalled) {
                // Placed 8 pixels after the measured width of the item text on the same line.
                g.DrawString("(will be installed)", e.Font, brush, e.Bounds.X + measured.Width + 8, e.Bounds.Y);
            }

            e.DrawFocusRectangle();
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// OwnerDrawFixed below makes comboRuntime_DrawItem paint every entry, including the "(will
        /// be installed)" note.
        /// </summary>
        void InitializeComponent() {
            var resources = new ComponentResourceManager(typeof(AppPropertyControl));
            this.textRootNamespace = new TextBox();
            this.lblRootNamespace = new Label();
            this.lblOutputType = new Label();
            this.lblRuntime = new Label();
            this.comboRuntime = new ComboBox();
            this.hr1 = new Label();
            this.flowPanel = new FlowLayoutPanel();
            this.lblWebRoot = new Label();
            this.textWebRoot = new TextBox();
            this.textOutputType = new TextBox();
            this.SuspendLayout();
            // 
            // textRootNamespace
            // 
            resources.ApplyResources(this.textRootNamespace, "textRootNamespace");
            this.textRootNamespace.Name = "textRootNamespace";
            this.textRootNamespace.TextChanged += new EventHandler(this.textRootNamespace_TextChanged);
            // 
            // lblRootNamespace
            // 
            resources.ApplyResources(this.lblRootNamespace, "lblRootNamespace");
            this.lblRootNamespace.Name = "lblRootNamespace";
            // 
            // lblOutputType
            // 
            resources.ApplyResources(this.lblOutputType, "lblOutputType");
            this.lblOutputType.Name = "lblOutputType";
            // 
            // lblRuntime
            // 
            resources.ApplyResources(this.lblRuntime, "lblRuntime");
            this.lblRuntime.Name = "lblRuntime";
            // 
            // comboRuntime
            // 
            this.comboRuntime.DrawMode = DrawMode.OwnerDrawFixed;
            this.comboRuntime.DropDownStyle = ComboBoxStyle.DropDownList;
            this.comboRuntime.FormattingEnabled = true;
            resources.ApplyResources(this.comboRuntime, "comboRuntime");
            this.comboRuntime.Name = "comboRuntime";
            this.comboRuntime.DrawItem += new DrawItemEventHandler(this.comboRuntime_DrawItem);
            this.comboRuntime.MeasureItem += new MeasureItemEventHandler(this.comboRuntime_MeasureItem);
            this.comboRuntime.SelectedIndexChanged += new EventHandler(this.comboRuntime_SelectedIndexChanged);
            // 
            // hr1
            // 
            resources.ApplyResources(this.hr1, "hr1");
            this.hr1.BackColor = SystemColors.ControlDark;
            this.hr1.Name = "hr1";
            // 
            // flowPanel
            // 
            resources.ApplyResources(this.flowPanel, "flowPanel");
            this.flowPanel.Name = "flowPanel";
            // 
            // lblWebRoot
            // 
            resources.ApplyResources(this.lblWebRoot, "lblWebRoot");
            this.lblWebRoot.Name = "lblWebRoot";
            // 
            // textWebRoot
            // 
            this.textWebRoot.AutoCompleteMode = AutoCompleteMode.Suggest;
            this.textWebRoot.AutoCompleteSource = AutoCompleteSource.CustomSource;
            resources.ApplyResources(this.textWebRoot, "textWebRoot");
            this.textWebRoot.Name = "textWebRoot";
            this.textWebRoot.TextChanged += new EventHandler(this.textWebRoot_TextChanged);
            // 
            // textOutputType
            // 
            this.textOutputType.AutoCompleteMode = AutoCompleteMode.Suggest;
            this.textOutputType.AutoCompleteSource = AutoCompleteSource.CustomSource;
            resources.ApplyResources(this.textOutputType, "textOutputType");
            this.textOutputType.Name = "textOutputType";
            this.textOutputType.ReadOnly = true;
            this.textOutputType.TextChanged += new EventHandler(this.textWebRoot_TextChanged);
            // 
            // AppPropertyControl
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.textOutputType);
            this.Controls.Add(this.textWebRoot);
            this.Controls.Add(this.flowPanel);
            this.Controls.Add(this.hr1);
            this.Controls.Add(this.comboRuntime);
            this.Controls.Add(this.textRootNamespace);
            this.Controls.Add(this.lblOutputType);
            this.Controls.Add(this.lblRuntime);
            this.Controls.Add(this.lblWebRoot);
            this.Controls.Add(this.lblRootNamespace);
            this.Name = "AppPropertyControl";
            this.Load += new EventHandler(this.AppPropertyControl_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
