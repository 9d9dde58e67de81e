using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using static Renvilia.PHP.Nodes.Project.ProjectProperties;
using Renvilia.VisualStudio.Shell;
using static Renvilia.VisualStudio.Shell.Services;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text.Operations;
using PHP.VisualStudio.Language.Nodes.Project.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Xml;

namespace PHP.Project.GUI.CreateProjectWizard
{
    /// <summary>
    /// Abstract base class for project wizards which use import step.
    /// </summary>
    /// <remarks>
    /// These classes maintain a property settings/collection for a Project Wizard.
    /// </remarks>
    internal abstract class NewProjectWizardAbstract : PHP.Project.GUI.WizardDialog, IProjectSettingsStorage
    {
        protected abstract string TelemetryEventName { get; }

        /// <summary>
        /// Model accessor.
        /// </summary>
        public new NewProjectModel Model => (NewProjectModel)base.Model;

        /// <summary>
        /// The full path to the project file which was generated as a result of the Wizard process.
        /// </summary>
        public string CreatedProjectFullPath { get; private set; }

        /// <summary>
        /// Gets a value indicating whether Task of creating a project was scheduled but not finished.
        /// </summary>
        protected bool IsPendingCreate => _cancellation != null;

        /// <summary>
        /// Token for cancelling the Task of creating a project.
        /// </summary>
        private CancellationTokenSource? _cancellation;

        /// <summary>
        /// To process creating logic, a project it should be implement <see cref="IProjectCreatorService"/>.
        /// </summary>
        private IProjectCreatorService CreatorService { get; }

        /// <summary>
        /// Environment resolve service.
        /// </summary>
        protected IPhpEnvironmentResolverService ResolveService { get; }

        /// <summary>
        /// Settings dictionary
        /// </summary>
        private Dictionary<string, object> _settingsDictionary = new Dictionary<string, object>();

        public event EventHandler<ProjectPropertyChangedEventArgs> PropertyChanged;

        protected NewProjectWizardAbstract(NewProjectModel model, string title)
            : base(model, title)
        {
            // A model without a project creator is rejected at construction, so CreateProjectAsync
            // can rely on CreatorService being set.
            CreatorService = model.ProjectCreator ?? throw new ArgumentNullException(nameof(model.ProjectCreator));
            ResolveService = ComponentModel.GetService<IPhpEnvironmentResolverService>() ?? throw new InvalidOperationException($"Cannot get {nameof(IPhpEnvironmentResolverService)} component.");
        }

        private void UpdateStatusBar(string status) => IVsStatusbar.SetText(status);

        /// <summary>
        /// Update the message in the indeterminate progress window.
        /// </summary>
        /// <param name="title">The new status of the project creation.</param>
        /// <param name="message">Additional message text.</param>
        protected void UpdateStatusText(string title = null, string message = "") =>
            Dispatcher.Invoke(() => { if (CurrentPage is CreatingPage a) { a.UpdateStatusText(title, message); } });

        protected override bool CanGoBack() => !IsPendingCreate && base.CanGoBack();

        /// <summary>
        /// Determine if it is necessary to allow switching to the final page.
        /// </summary>
        /// <returns>True if the switch is allowed, otherwise false.</returns>
        public override bool CanFinish() => CurrentPage is not CreatingPage && Model.IsValid && base.CanFinish();

        /// <summary>
        /// Create a new project with creating wizard.
        /// </summary>
        public async override Task OnFinishAsync(CancelEventArgs e)
        {
            // A non-null token source is what IsPendingCreate reports, so from here until the
            // finally block Back is disabled and Cancel requests cancellation of this run.
            _cancellation = new CancellationTokenSource();

            var progresspage = new CreatingPage(Model);

            MoveToFinishPage(progresspage, canGoBack: true);

            Telemetry.TrackEvent(TelemetryEventName,
                new Dictionary<string, string>
                {
                    { "projectname", Model.ProjectName},
                    { "phpversion", Model.Platform?.Version.ToString()},
                    { "projecttype", Model.ProjectTemplateFile.ToString()},
                    { "framework", Model.Framework?.Name},
                });
            TrackHelpers.TrackFeature(Renvilia.VisualStudio.Features.KnownPhpFeatures.ProjectWizard);

            // Yields so the progress page can render before the project file is generated.
            await Task.Yield();

            UpdateStatusBar(string.Format(PHP.Project.Resources.StatusCreateProjectWizardStarting, Model.ProjectName));

            try
            {
                CreatedProjectFullPath = await CreateProjectAsync(_cancellation.Token);
                UpdateStatusBar("");
            }
            catch (Exception ex)
            {
                if (ErrorHandlerHelpers.IsCancelledException(ex))
                {
                    progresspage.UpdateStatusText("Cancelled.", "");
                    UpdateStatusBar(PHP.Project.Resources.StatusProjectCreationCancelled);
                }
                else
                {
                    // When an AggregateException wraps exactly one exception, that inner message
                    // is shown, since it is more specific than the wrapper's message. Otherwise
                    // the outer message is shown.
                    string caption = (ex as AggregateException) is { InnerExceptions.Count: 1 } ae ? ae.InnerException.Message : ex.Message;

                    // failed
                    progresspage.ShowErrorText(caption);
                    UpdateStatusBar(PHP.Project.Resources.StatusImportWizardError);
                    TrackHelpers.TrackException(ex);
                }

                // this wizard should not complete:
                e.Cancel = true;
            }
            finally
            {
                progresspage.Progress.Visibility = Visibility.Hidden;

                // change close translation:
                CloseButton.Content = Renvilia.VisualStudio.Resources.WpfButtons.Close;

                // Disposing and clearing the token source ends the pending state. OnCancelAsync
                // reads the field into a local first, and may still call Cancel on this instance
                // after disposal, which is why it catches ObjectDisposedException.
                _cancellation.Dispose();
                _cancellation = null;
            }
        }

        /// <inheritdoc/>
        public override Task OnCancelAsync(CancelEventArgs e)
        {
            // Reads the field once, because the finally block in OnFinishAsync can set it to null
            // at any point.
            var cancellation = _cancellation;
            if (cancellation != null && IsPendingCreate)
            {
                UpdateStatusText("Cancelling ...", "");

                if (cancellation != null)
                {
                    try
                    {
                        cancellation.Cancel();
                        // While a create is running, the cancel request only signals the token and
                        // keeps the dialog open. OnFinishAsync then reports the cancellation on
                        // the progress page.
                        e.Cancel = true;
                    }
                    catch (ObjectDisposedException)
                    {
                        // ok
                    }
                    catch (Exception ex)
                    {
                        TrackHelpers.TrackException(ex);
                    }
                }
            }

            return base.OnCancelAsync(e);
        }

        #region IProjectSettingsStorage implementation

        /// <summary>
        /// Gets the value of the given project property.
        /// </summary>
        public T GetProperty<T>(PropertyKey<T> key)
        {
            // A missing key leaves value null, which is returned as the default of T.
            _settingsDictionary.TryGetValue(key.Key, out var value);

            return value == null ? default : (T)value;
        }

        /// <summary>
        /// Removes a property value of the given property.
        /// </summary>
        public void RemoveProperty(IPropertyKey key)
        {
            _settingsDictionary.Remove(key.Key);
        }

        /// <summary>
        /// Does binding a property base with model.
        /// </summary>
        public void SetProperty<T>(PropertyKey<T> key, T value, bool user = false)
        {
            // Values flagged as user values are never stored here, and no event is raised for
            // them.
            if (user) return;

            // Only a change to an existing key raises PropertyChanged. The first assignment of a
            // key is added silently, and setting an equal value does nothing.
            if (_settingsDictionary.TryGetValue(key.Key, out var v))
            {
                if (!Equals(v, value))
                {
                    _settingsDictionary[key.Key] = value;
                    PropertyChanged?.Invoke(this, new ProjectPropertyChangedEventArgs(key, user));
                }
            }
            else
            {
                _settingsDictionary.Add(key.Key, value);
            }
        }
        #endregion

        /// <summary>
        /// Create a new project settings storage and do the binding with the default environment.
        /// </summary>
        /// <param name="envid">Identifier of the default environment selected in the project wizard creation.</param>
        protected IProjectFolder CreateProjectNode(out PhpEnvironmentId envid)
        {
            // make sure the folder exists:
            Directory.CreateDirectory(Model.ProjectDir);

            // The wizard itself serves as the settings storage, so settings bound to the node end
            // up in the dictionary passed to CreatorService.
            var node = new DummyProjectFolder(Model.ProjectName, Model.ProjectDir)
            {
                Settings = this,
            };
            if (Model.Framework != null)
            {
                node.Frameworks.Add(Model.Framework);
            }

            // binding with platform settings
            envid = new PhpEnvironmentId(EnvironmentType.Local, KnownHost.PHPDev, "PHP", Model.Platform?.Version);
            // Stores the environment id through this storage's SetProperty, so it lands in the
            // settings dictionary used for the project file.
            ResolveService.StoreId(node.Settings, envid);

            return node;
        }

        /// <summary>
        /// Create a project file with given configurations.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns>The full path of the generated project file.</returns>
        protected virtual async Task<string> CreateProjectAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            UpdateStatusText("Creating the project file ...", "");

            XmlDocument newProjectContents = CreatorService.CreateProjectFromFolder(
                Model.ProjectTemplateFile, Model.ProjectDir, Model.ProjectName, _settingsDictionary, Model.ExcludeFilesWildcard);

            // The file is named after the project and placed in its folder. For example, project
            // "Shop" in folder "C:\Work\Shop" gives "C:\Work\Shop\Shop.phpproj".
            var fullpath = Path.Combine(Model.ProjectDir, Model.ProjectName + ".phpproj");

            // This is the last cancellation check. Once Save starts the file is written even if
            // Cancel is pressed, and CreateProjectFromFolder above is never interrupted.
            cancellationToken.ThrowIfCancellationRequested();

            newProjectContents.Save(fullpath);

            return fullpath;
        }
    }
}
