/*
 * A WinForms base control for project property pages: it tracks the current project, keeps an
 * in-memory editable copy of its settings, and binds child controls to individual setting keys.
 * The owning page sets the hierarchy, which resolves the project through the component model.
 * LoadSettings then creates a fresh ConfigPropertyStorage over that project, schedules
 * UpdateContent on the UI thread, and marks the page dirty whenever a buffered setting changes.
 * Apply pushes the buffered values into the project. Derived controls override UpdateContent to
 * fill their fields, typically through BindProperty, and may react to ProjectChanged and
 * Project_PropertyChanged.
 */
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools.Project;
using PHP.VisualStudio.Language.Nodes.Project.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace PHP.Project.OptionPages
{
    partial class BasePropertyControl : UserControl
    {
        #region Properties

        /// <summary>
        /// The setter moves the settings subscription from the old project to the new one before
        /// raising ProjectChanged, so only the current project's settings notify this control;
        /// assigning the same instance again does nothing.
        /// </summary>
        public IProject Project
        {
            get => _project;
            set
            {
                if (value != _project)
                {
                    var old = _project;
                    _project = value;

                    if (old != null)
                    {
                        old.Settings.PropertyChanged -= Project_PropertyChanged;
                    }
                    if (_project != null)
                    {
                        _project.Settings.PropertyChanged += Project_PropertyChanged;
                    }

                    // Handlers receive both the old and the new project, so they can unhook from
                    // the old one; either may be null.
                    GuardedOperations.RaiseEvent(this, ProjectChanged, new ProjectChangedEventArgs(old, value));
                }
            }
        }

        /// <summary>
        /// Builds a new folder object on every read, pairing the project's name and directory with
        /// the current buffered Settings; it requires Project to be set.
        /// </summary>
        public IProjectFolder FolderInfo
            => new DummyProjectFolder(Project.ProjectName, Project.ProjectDir)
            {
                Settings = this.Settings,
            };

        /// <summary>
        /// Replaced on each LoadSettings and set to null on dispose; it stays null until settings
        /// are first loaded.
        /// </summary>
        protected ConfigPropertyStorage Settings { get; private set; }

        #endregion

        #region Fields

        protected readonly CommonPropertyPage _page;
        /// <summary>
        /// Maps each bound control to the TextChanged handler it was given, so binding the same
        /// control again removes the earlier handler first.
        /// </summary>
        private readonly Dictionary<Control, EventHandler> _bound = new Dictionary<Control, EventHandler>();

        private IProject _project;

        #endregion

        protected event EventHandler<ProjectChangedEventArgs> ProjectChanged;

        protected class ProjectChangedEventArgs : EventArgs
        {
            public IProject OldProject { get; }

            public IProject NewProject { get; }

            public ProjectChangedEventArgs(IProject old, IProject @new)
            {
                this.OldProject = old;
                this.NewProject = @new;
            }
        }

        #region Construction

        /// <summary>
        /// Shared by the public constructor; routes disposal to OnDispose so event subscriptions
        /// are dropped.
        /// </summary>
        BasePropertyControl()
        {
            Disposed += (sender, e) => OnDispose();
        }

        public BasePropertyControl(CommonPropertyPage page) : this()
        {
            _page = page;
            Font = ShellUtils.GetHostUIFont();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Sets <see cref="Project"/> by getting corresponding project instance from <paramref name="hier"/>.
        /// </summary>
        internal void SetProjectNode(IVsHierarchy hier)
        {
            // A null hierarchy, component model or project manager service leaves Project
            // unchanged.
            if (hier != null)
            {
                var compservice = Services.ComponentModel;
                if (compservice != null)
                {
                    var pm = compservice.GetService<IProjectManagerService>();
                    if (pm != null)
                    {
                        Project = pm.TryGetProjectFromObject(hier);
                    }
                }
            }
        }

        /// <summary>
        /// Loads the settings from project to the UI controls.
        /// </summary>
        public void LoadSettings()
        {
            if (Settings != null)
            {
                // Unhooks the previous storage so an abandoned buffer can no longer mark the page
                // dirty.
                Settings.PropertyChanged -= _settings_PropertyChanged;
            }

            // A fresh storage discards any edits not yet applied; Project must be non-null here,
            // because the storage constructor throws on null.
            Settings = new ConfigPropertyStorage(Project);

            // UpdateContent is dispatched to the UI thread rather than called directly.
            ShellUtils.GetUIThread().InvokeAsync(() =>
            {
                UpdateContent();
            });

            Settings.PropertyChanged += _settings_PropertyChanged;
        }

        protected virtual void Project_PropertyChanged(object sender, ProjectPropertyChangedEventArgs e)
        {
            // Once the control is disposed, the handler removes itself from the sender on the next
            // notification.
            if (IsDisposed)
            {
                ((IProjectSettingsStorage)sender).PropertyChanged -= this.Project_PropertyChanged;
            }
        }

        private void _settings_PropertyChanged(object sender, ProjectPropertyChangedEventArgs e)
        {
            // Every change to the buffered settings, including writes from bound controls, flags
            // the owning page as dirty.
            _page.IsDirty = true;
        }

        protected virtual void UpdateContent() { }

        protected virtual void OnDispose()
        {
            if (this.Settings != null)
            {
                this.Settings.PropertyChanged -= _settings_PropertyChanged;
                this.Settings = null;
            }

            // Setting Project to null also unsubscribes from the project's settings and raises
            // ProjectChanged with a null new project.
            this.Project = null;
        }

        /// <summary>
        /// Loads the settings from the UI to the project.
        /// </summary>
        public virtual void Apply()
        {
            // Does nothing before the first LoadSettings or after dispose.
            if (Settings != null)
            {
                Settings.Apply();
            }
        }

        #endregion

        /// <summary>
        /// String overload: copies the setting into Control.Text and writes Text back whenever it
        /// changes.
        /// </summary>
        protected void BindProperty<C>(C control, IProjectSettingsStorage settings, PropertyKey<string> prop) where C : Control
            => BindProperty(control, settings, prop, GetText, SetText);

        /// <summary>
        /// The current value is written into the control before the handler is attached, so the
        /// initial fill raises TextChanged without writing back into settings or dirtying the page.
        /// </summary>
        protected void BindProperty<C, T>(C control, IProjectSettingsStorage settings, PropertyKey<T> prop, Func<C, T> toValueFunc, Action<C, T> setControlFunc) where C : Control
        {
            // When settings is the buffered storage, this returns a pending unapplied value in
            // preference to the project's stored one.
            var bvalue = settings.GetProperty(prop);

            // if already bound
            if (_bound.TryGetValue(control, out var handler))
            {
                _bound.Remove(control);
                control.TextChanged -= handler;
            }

            // update settings when control changes its content
            handler = ((ctrl, args) => settings.SetProperty(prop, toValueFunc(control)));
            _bound.Add(control, handler);
            setControlFunc(control, bvalue);
            control.TextChanged += handler;
        }

        protected static string GetText(Control ctrl) => ctrl.Text;

        protected static void SetText<C>(C ctrl, string value) where C : Control => ctrl.Text = value;

        /// <summary>
        /// Gets list of hosts for given project.
        /// </summary>
        /// <remarks>
        /// Items with multiple host IDs are assigned to resulting collection along all the environments instead of new item.
        /// </remarks>
        protected static IReadOnlyCollection<PhpHostEnvironments> GetHosts(IProject project)
        {
            // Keyed by host id cast to KnownHost, so hosts reported by several providers with the
            // same id merge into one entry.
            var hosts = new Dictionary<ProjectProperties.KnownHost, PhpHostEnvironments>();

            if (project != null)
            {
                foreach (var p in Services.ComponentModel.GetExtensions<IPhpEnvironmentProvider>())
                {
                    // Each provider's GetHosts goes through GuardedOperations.Call with an empty
                    // sequence as the fallback result.
                    foreach (var h in GuardedOperations.Call(p, () => p.GetHosts(project), Enumerable.Empty<PhpHostEnvironments>()))
                    {
                        if (hosts.TryGetValue((ProjectProperties.KnownHost)h.HostId, out var existing))
                        {
                            // Example: if provider A and then provider B both report host id 1,
                            // the entry becomes a new PhpHostEnvironments whose environment list
                            // awaits A's list, then B's, and concatenates them; a third provider
                            // would wrap that result again. The first non-null display name wins.
                            hosts[(ProjectProperties.KnownHost)h.HostId] = new PhpHostEnvironments(
                                h.HostId,
                                async () => // GetEnvironmentsAsync
                                {
                                    var a = await existing.GetEnvironmentsAsync();
                                    var b = await h.GetEnvironmentsAsync();
                                    return a.Concat(b);
                                },
                                existing.HostDisplayName ?? h.HostDisplayName);
                        }
                        else
                        {
                            hosts[(ProjectProperties.KnownHost)h.HostId] = h;
                        }
                    }
                }
            }


            // Empty when project is null or no provider reports a host.
            return hosts.Values;
        }
    }
}
