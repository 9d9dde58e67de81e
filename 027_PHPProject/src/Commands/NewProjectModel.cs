/*
 * Runs new-project creation for a chosen PHP framework: a modal progress window drives the work,
 * the framework generates its files, and a project file is then written and opened in a new or the
 * current solution. CreateProject shows NewProjectSessionOutputWindow with CreateProjectAsync as
 * its task. That task records telemetry, creates the folder, stores the environment id, fixes
 * automatic environment issues and then calls CreateProjectFromFramework. The model is also the
 * in-memory settings store the framework writes to, and ImportSettings.CreateProject receives
 * those settings. A framework that runs Composer gets one lazily created
 * NewProjectComposerSession, which sends Composer output to an output pane and to the progress
 * window and can be cancelled together with the shared token source.
 */
using Renvilia.PHP.Composer;
using Renvilia.PHP.Composer.Commands;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio;
using Renvilia.VisualStudio.Composer;
using Renvilia.VisualStudio.Shell;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Infrastructure;
using PHP.Project.ImportWizard;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Project.Helpers;
using PHP.Project.Composer;
using Renvilia.VisualStudio.Elevator;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PHP.Project.Commands
{
    /// <summary>
    /// One object serves as the framework's host, its settings store and the Composer session's
    /// owner, so all three roles share one ImportSettings and one settings dictionary.
    /// </summary>
    internal class NewProjectModel : INewPhpProjectHost, IProjectSettingsStorage, INewProjectSession
    {
        readonly PHPToolsPackage _package;
        readonly int _commandIdToRaise;
        private ImportSettings _importSettings;
        private string _solutionName;
        private string _solutionDirectory;
        /// <summary>
        /// Created once and never replaced. After CancelCurrentTask has run, any later
        /// CreateProject on this model starts with a token that is already cancelled.
        /// </summary>
        private readonly CancellationTokenSource _cts;
        public const string DefaultStartupFile = "index.php";
        /// <summary>
        /// Compared with _commandIdToRaise in CreateProjectFromFramework: when they match, that
        /// command is raised to add the project file; otherwise a new solution is created.
        /// </summary>
        private const int CmdNewProjectFromExistingCode = 773;
        private const int CmdOpenFile = 222;
        /// <summary>
        /// Non-null only while the progress dialog is open. UpdateStatus and SetFailureState do
        /// nothing outside that window.
        /// </summary>
        private NewProjectSessionOutputWindow _projectCreationProcess;
        private IVsStatusbar _statusBar;
        #region INewPhpProjectHost implementation

        public IServiceProvider ServiceProvider { get { return _package; } }
        public string ProjectName => _importSettings.ProjectName;
        public string ProjectDir => _importSettings.SourcePath;
        public string SolutionName => _solutionName;
        public string SolutionDirectory => _solutionDirectory;
        private NewProjectComposerSession ComposerSession { get; set; }
        public NewProjectSessionOutputWindow ProjectCreationProcess => _projectCreationProcess;
        #endregion
        public IProjectSettingsStorage Settings => this;
        /// <summary>
        /// Keyed by PropertyKey.Key. SetProperty fills it, GetProperty reads it, and the whole
        /// dictionary is handed to ImportSettings.CreateProject.
        /// </summary>
        Dictionary<string, object> settings = new Dictionary<string, object>();
        public NewProjectModel(PHPToolsPackage package, string projectName, string projectDir, int commandIdToRaise, string solutionName = null, string solutionDirectory = null)
        {
            _package = package;
            _commandIdToRaise = commandIdToRaise;
            InitializeProperties(projectName, projectDir, solutionName, solutionDirectory);
            // Fetched once here. StatusbarWrite calls it without a null check.
            _statusBar = (IVsStatusbar)ServiceProvider.GetService(typeof(SVsStatusbar));
            _cts = new CancellationTokenSource();
        }

        /// <summary>
        /// Starts from new ImportSettings defaults, and a name or path overrides them only when
        /// non-empty. Example: no projectDir, a default SourcePath of C:\src and the name Site give
        /// C:\src\Site.
        /// </summary>
        public void InitializeProperties(string projectName, string projectDir, string solutionName, string solutionDirectory)
        {
            _importSettings = new ImportSettings(_package);
            if (!string.IsNullOrEmpty(projectName))
            {
                _importSettings.SetInitialProjectName(projectName);
            }
            if (!string.IsNullOrEmpty(projectDir))
            {
                _importSettings.SetInitialSourcePath(projectDir);
            }
            else
            {
                // Reads ProjectName after the optional override above, so a supplied projectName
                // becomes the last folder of the default path.
                _importSettings.SetInitialSourcePath(Path.Combine(_importSettings.SourcePath, _importSettings.ProjectName));
            }
            _solutionName = solutionName;
            _solutionDirectory = solutionDirectory;
        }

        /// <summary>
        /// Does not return until the dialog closes, because ShowDialog is modal. The MSWAP and CPS
        /// flags reach ImportSettings before any work starts.
        /// </summary>
        public void CreateProject(IPhpFramework framework, bool isMsWAP, bool isCPS, IPhpEnvironment phpEnvironment)
        {
            _importSettings.IsMSWAP = isMsWAP;
            _importSettings.IsCPS = isCPS;
            var msg = string.Format(Resources.StatusCreateProjectWizardStarting, ProjectName);
            StatusbarWrite(msg);

            try
            {
                // The assignment inside the using keeps the field pointing at the window while it
                // is shown. The finally clears the field even if ShowDialog throws.
                using (var s = _projectCreationProcess =
                    new NewProjectSessionOutputWindow(
                        this,
                        () => CreateProjectAsync(framework, isMsWAP, isCPS, phpEnvironment, _cts.Token)))
                {
                    s.Owner = Application.Current.MainWindow;
                    s.ShowDialog();
                }
            }
            finally
            {
                _projectCreationProcess = null;
            }
        }

        /// <summary>
        /// Returns true only when every step completes. Each caught failure is reported through the
        /// window or the status bar and yields false instead of propagating.
        /// </summary>
        private async Task<bool> CreateProjectAsync(IPhpFramework framework, bool isMsWAP, bool isCPS, IPhpEnvironment phpEnvironment, CancellationToken ct)
        {
            try
            {
                // track
                Services.Telemetry.TrackEvent("CreateProject", new Dictionary<string, string>()
                {
                    {"projectname", _importSettings.ProjectName},
                    {"phpversion", _importSettings.RuntimeVersion ?? phpEnvironment.Id.RuntimeVersion?.ToString(2)},
                    {"framework", framework.Name},
                });

                // Cancellation is checked between steps, so a cancel before this point stops the
                // work before any folder or environment id is written.
                if (ct.IsCancellationRequested) throw new OperationCanceledException();

                Directory.CreateDirectory(_importSettings.SourcePath);

                Services.ComponentModel.GetService<IPhpEnvironmentResolverService>().StoreId(this, phpEnvironment.Id);

                if (ct.IsCancellationRequested) throw new OperationCanceledException();

                // validating environment - might trigger downloads
                await ValidateEnvironment(phpEnvironment, framework, ct);

                if (ct.IsCancellationRequested) throw new OperationCanceledException();

                // create the project:
                await CreateProjectFromFramework(framework, ct);
            }
            catch (WebPlatformException ex)
            {
                SetFailureState(ex.Message, ex.LogPath);
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                SetFailureState(Resources.ErrorImportWizardUnauthorizedAccess, null);
                return false;
            }
            catch (OperationCanceledException)
            {
                StatusbarWrite(Resources.StatusProjectCreationCancelled);
                return false;
            }
            catch (Exception ex)
            {
                ex.TrackException();
                ActivityLog.LogError(PHPSR.ProductName, ex.ToString());
                SetFailureState(ex.Message, ActivityLog.LogFilePath);
                StatusbarWrite(string.Format(Resources.ErrorImportWizardException, ex.GetType().Name));
                return false;
            }

            return true;
        }

        private async Task ValidateEnvironment(IPhpEnvironment phpEnvironment, IPhpFramework framework, CancellationToken ct)
        {
            // Stands in for the project that does not exist yet. This model is its settings store,
            // so the resolver works from the settings gathered so far.
            var dummy = new DummyProjectFolder(ProjectName, ProjectDir)
            {
                Settings = this,
            };

            // Attaches the chosen framework before resolving, so the environment is resolved for a
            // project that uses it.
            dummy.Frameworks.Add(framework);

            var environment = Services.ComponentModel.GetService<IPhpEnvironmentResolverService>().ResolveEnvironment(dummy, phpEnvironment.Id);
            var issues = environment.Validate();

            // fix issues manually as frameworks can't signal and often do not execute composer during project creation
            await ResolveIssuesAsync(issues, ct);
        }

        /// <summary>
        /// Only issues flagged both Automatic and Fixable are attempted; the rest are skipped
        /// without notice. Each fix gets its own elevated host, which is disposed afterwards. A
        /// failing fix is tracked and swallowed, so later fixes and project creation still go
        /// ahead. Cancellation is checked before each issue.
        /// </summary>
        private async Task ResolveIssuesAsync(IEnumerable<IEnvironmentIssue> issues, CancellationToken ct)
        {
            foreach (var issue in issues)
            {
                if (ct.IsCancellationRequested) throw new OperationCanceledException();

                if ((issue.Flags & IssueFlags.Automatic) != 0 && (issue.Flags & IssueFlags.Fixable) != 0)
                {
                    UpdateStatus(issue.Description);

                    try
                    {
                        using (var elevator = ElevatedHostProvider.CreateHost())
                        {
                            await issue.TryFixAsync(elevator);
                        }
                    }
                    catch (Exception e)
                    {
                        e.TrackException();
                    }
                }
            }
        }

        /// <summary>
        /// Cancels both the token used by CreateProjectAsync and any Composer command in progress.
        /// ComposerSession is null unless the framework asked for one.
        /// </summary>
        public void CancelCurrentTask()
        {
            _cts.Cancel();
            if (ComposerSession != null) ComposerSession.Cancel();
        }

        private void StatusbarWrite(string msg)
        {
            _statusBar.SetText(msg);
        }


        /// <summary>
        /// Once the framework has written its files, the settings it collected are turned into a
        /// project file. If no file exists at the returned path, no solution change happens and the
        /// starting status-bar message stays.
        /// </summary>
        async Task CreateProjectFromFramework(IPhpFramework framework, CancellationToken ct)
        {
            await framework.CreateNewProjectAsync(this, ct);

            var projectFilePath = _importSettings.CreateProject(settings);
            if (File.Exists(projectFilePath))
            {
                if (_commandIdToRaise != CmdNewProjectFromExistingCode)
                {
                    var root = Microsoft.VisualStudioTools.CommonUtils.GetParent(projectFilePath);
                    // A blank solution name or directory falls back to the project name and the
                    // project file's folder, and given values are trimmed, for example " Web "
                    // becomes "Web".
                    var solutionName = string.IsNullOrWhiteSpace(_solutionName) ? _importSettings.ProjectName : _solutionName.Trim();
                    var solutionDir = string.IsNullOrWhiteSpace(_solutionDirectory) ? root : _solutionDirectory.Trim();
                    _package.DTE.Solution.Create(solutionDir, solutionName);
                    _package.DTE.Solution.AddFromFile(projectFilePath, false);
                    _package.DTE.Solution.SaveAs(solutionName);
                }
                else
                {
                    // add to the existing solution
                    object missing = null;
                    // The path is quoted as one argument so that spaces in it survive command-line
                    // parsing.
                    object projFile = ProcessOutput.QuoteSingleArgument(projectFilePath);
                    _package.DTE.Commands.Raise(VSConstants.GUID_VSStandardCommandSet97.ToString("B"), _commandIdToRaise, ref projFile, ref missing);
                }

                OpenStartupFileInEditor(projectFilePath);

                StatusbarWrite(string.Empty);
            }
        }

        /// <summary>
        /// Opens index.php under the web root if it exists. Example: a WebRoot of "public" gives
        /// &lt;projectDir&gt;\public\index.php, and no WebRoot gives &lt;projectDir&gt;\index.php.
        /// </summary>
        private void OpenStartupFileInEditor(string path)
        {
            object emptyParam = null;
            string projectDir = Microsoft.VisualStudioTools.CommonUtils.GetParent(path);
            if (!string.IsNullOrEmpty(projectDir) && Directory.Exists(projectDir))
            {
                // Reads the settings dictionary the framework filled during creation, not a stored
                // project.
                string webroot = this.GetProperty(ProjectProperties.WebRoot) ?? string.Empty;
                string startupFile = Path.Combine(projectDir, webroot, DefaultStartupFile);
                if (File.Exists(startupFile))
                {
                    object startupFileArg = startupFile;
                    _package.DTE.Commands.Raise(VSConstants.GUID_VSStandardCommandSet97.ToString("B"), CmdOpenFile, ref startupFileArg, ref emptyParam);
                }
            }
        }
        #region IProjectSettingsStorage implementation
        public event EventHandler<ProjectPropertyChangedEventArgs> PropertyChanged;

        /// <summary>
        /// A missing key leaves settingsValue null before the cast to T.
        /// </summary>
        public T GetProperty<T>(PropertyKey<T> key)
        {
            this.settings.TryGetValue(key.Key, out var settingsValue);

            return (T)settingsValue;
        }

        public void RemoveProperty(IPropertyKey key)
        {
            this.settings.Remove(key.Key);
        }

        /// <summary>
        /// A write marked user is dropped entirely. For an existing key, a changed value is stored
        /// and PropertyChanged fires, while an equal value does nothing. A new key is added without
        /// raising the event.
        /// </summary>
        public void SetProperty<T>(PropertyKey<T> key, T value, bool user = false)
        {
            if (user) return;

            if (this.settings.TryGetValue(key.Key, out var settingsValue))
            {
                if (!object.Equals(settingsValue, value))
                {
                    this.settings[key.Key] = value;
                    PropertyChanged?.Invoke(this, new ProjectPropertyChangedEventArgs(key, user));
                }
            }
            else
            {
                this.settings.Add(key.Key, value);
            }
        }
        #endregion

        #region IPhpProjectHost implementation
        /// <summary>
        /// Built on the first call and reused after that, so every Composer command shares one
        /// controller and output pane. Throws when no CLI PHP interpreter resolves, because
        /// Composer cannot run without one.
        /// </summary>
        INewProjectComposerSession INewPhpProjectHost.CreateComposerSession()
        {
            if (ComposerSession == null)
            {
                var phpExe = GetPhpInterpreterPath();
                if (string.IsNullOrEmpty(phpExe))
                {
                    throw new InvalidOperationException("php.exe could not be found.");
                }

                ComposerSession = new NewProjectComposerSession(this, phpExe);
            }

            return ComposerSession;
        }

        private string GetPhpInterpreterPath()
        {
            // Gives the resolver this model's settings and the current project name and folder.
            // The result is null when no CLI environment is found.
            var dummy = new DummyProjectFolder(null, null)
            {
                Settings = this,
                ProjectName = ProjectName,
                ProjectDir = ProjectDir,
            };

            var environment = Services.ComponentModel.GetService<IPhpEnvironmentResolverService>().ResolveCliEnvironment(dummy);

            return environment?.Id.Path;
        }
        #endregion

        /// <summary>
        /// Forwards to the progress window while it is open, and is also used for issue
        /// descriptions and Composer log lines.
        /// </summary>
        public void UpdateStatus(string message)
        {
            ProjectCreationProcess?.UpdateStatus(message);
        }

        public void SetFailureState(string message, string logFilePath = null)
        {
            ProjectCreationProcess?.SetFailureState(message, logFilePath);
        }

        /// <summary>
        /// Implements execution of Composer commands on new project that is about to be created.
        /// </summary>
        private class NewProjectComposerSession : INewProjectComposerSession, IDisposable, IComposerLaunchConfigurationProvider
        {
            /// <summary>
            /// A fixed id, so every session writes to the same Composer output pane.
            /// </summary>
            private static readonly Guid ComposerOutputPaneGuid = new Guid("1063AD95-FCFE-45D5-B0DF-48EDA7CC0075");

            /// <summary>
            /// Guards _commander and _isCancelled, which Cancel and ExecuteCommandAsync can reach
            /// from different threads.
            /// </summary>
            private readonly object _lock = new object();
            private bool _isDisposed = false;
            private bool _isCancelled = false;
            private IComposerCommander _commander;

            private INewProjectSession Session { get; }
            private readonly string _phpExe;

            /// <summary>
            /// Gets composer controller that is used to synchronize access to composer commander.
            /// </summary>
            public IComposerController Controller { get; }

            public NewProjectComposerSession(INewProjectSession session, string phpExe)
            {
                Session = session;
                this._phpExe = phpExe;

                Controller = ComposerControllerFactory.Create(session.ProjectDir, ComposerManager.ComposerCachePath, false, configurationProvider: this, phpIni: null);

                // attach handlers to composer controller
                Controller.CommandStarted += ComposerController_CommandStarted;
                Controller.OutputLogged += ComposerController_OutputLogged;
                Controller.ErrorLogged += ComposerController_ErrorLogged;
                Controller.ExceptionLogged += ComposerController_ExceptionLogged;
                Controller.CommandCompleted += ComposerController_CommandCompleted;
            }

            /// <summary>
            /// The flag is set even when no command is running and is never reset. Every later
            /// command on this session therefore ends in OperationCanceledException after its
            /// action returns.
            /// </summary>
            public void Cancel()
            {
                lock (_lock)
                {
                    this._isCancelled = true;

                    if (this._commander != null)
                    {
                        this._commander.CancelCurrentCommand();
                    }
                }
            }

            /// <summary>
            /// Passes a package name of the form "vendor/name", such as "acme/site", and installs
            /// into the project folder. --no-interaction keeps Composer from waiting on a prompt.
            /// </summary>
            public async Task<bool> CreateProjectAsync(string vendor, string name, CancellationToken cancellationToken)
            {
                return await ExecuteCommandAsync(cancellationToken, async (commander) =>
                {
                    return await commander.ExecuteComposerCommandAsync(ComposerArgumentBuilder.GetCreateProjectArguments(vendor + "/" + name, null, Session.ProjectDir, "--prefer-dist --no-interaction"));
                });
            }

            /// <summary>
            /// The version is null and the development flag is passed through to the commander
            /// unchanged.
            /// </summary>
            public async Task<bool> InstallPackageAsync(string vendor, string name, bool development, CancellationToken cancellationToken)
            {
                return await ExecuteCommandAsync(cancellationToken, async (commander) =>
                {
                    return await commander.InstallPackageByVersionAsync(vendor + "/" + name, null, development);
                });
            }

            /// <summary>
            /// Before running command, open the Composer output window.
            /// </summary>
            private void DoPreCommandActions()
            {
                ShowAndActivateComposerOutputPane();
            }

            /// <summary>
            /// Shows the pane, then creates a commander under the lock so Cancel can reach it, and
            /// runs the action while the token is linked to Cancel. It then throws if cancelled,
            /// and always detaches the commander and clears the reference. The result is the
            /// action's bool.
            /// </summary>
            private async Task<bool> ExecuteCommandAsync(CancellationToken cancellationToken, Func<IComposerCommander, Task<bool>> action)
            {
                if (action == null)
                {
                    throw new ArgumentNullException("action");
                }

                IComposerCommander commander = null;

                var result = false;

                // initialize ui
                DoPreCommandActions();

                try
                {
                    lock (_lock)
                    {
                        commander = this.Controller.CreateComposerCommander();
                        commander.CommandCompleted += Commander_CommandCompleted;

                        this._commander = commander;
                    }

                    // The framework's token cancels the command as the wizard's Cancel does.
                    using (cancellationToken.Register(Cancel))
                    {
                        result = await action(commander);
                    }

                    // Read after the registration is disposed, so a cancel from either the token
                    // or the wizard turns even a successful result into
                    // OperationCanceledException.
                    if (this._isCancelled)
                    {
                        throw new OperationCanceledException();
                    }
                }
                finally
                {
                    lock (_lock)
                    {
                        if (commander != null)
                        {
                            commander.CommandCompleted -= Commander_CommandCompleted;
                        }

                        this._commander = null;
                    }
                }

                return result;
            }

            private void Commander_CommandCompleted(object sender, ComposerCommandCompletedEventArgs e)
            {
            }

            #region IDisposable Members

            /// <summary>
            /// A second call does nothing, because of _isDisposed. The handlers are detached before
            /// the controller is disposed.
            /// </summary>
            public void Dispose()
            {
                if (!this._isDisposed)
                {
                    if (Controller != null)
                    {
                        // detach handlers from the events
                        Controller.CommandStarted -= ComposerController_CommandStarted;
                        Controller.OutputLogged -= ComposerController_OutputLogged;
                        Controller.ErrorLogged -= ComposerController_ErrorLogged;
                        Controller.ExceptionLogged -= ComposerController_ExceptionLogged;
                        Controller.CommandCompleted -= ComposerController_CommandCompleted;
                        Controller.Dispose();
                    }

                    this._isDisposed = true;
                }
            }

            #endregion

            #region Output to Composer Output Pane

            /// <summary>
            /// Gets output window redirector for composer output messages.
            /// </summary>
            private OutputWindowRedirector GetComposerOutputPane()
            {
                // Returns null when the pane cannot be created yet, and callers then skip writing
                // to it.
                try
                {
                    return OutputWindowRedirector.Get(Session.ServiceProvider, ComposerOutputPaneGuid, Resources.ComposerOutputPaneTitle);
                }
                catch (InvalidOperationException)
                {
                    // cannot provide output window (yet)
                    return null;
                }

            }

            /// <summary>
            /// Ensures that Composer Output Pane is shown and activated, if one exists.
            /// </summary>
            private void ShowAndActivateComposerOutputPane()
            {
                var outputPane = GetComposerOutputPane();
                if (outputPane != null)
                {
                    outputPane.ShowAndActivate();
                }
            }

            #endregion

            #region Composer controller event handlers

            private void ComposerController_CommandStarted(object sender, EventArgs e)
            {
            }

            private void ComposerController_CommandCompleted(object sender, ComposerCommandCompletedEventArgs e)
            {
            }

            private void ComposerController_ErrorLogged(object sender, ComposerLogEventArgs e)
            {
                // Queued to the application's dispatcher without waiting, so the pane and progress
                // window are updated on that thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { WriteComposerLogToOutputWindow(e); }));
            }

            private void ComposerController_OutputLogged(object sender, ComposerLogEventArgs e)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { WriteComposerLogToOutputWindow(e); }));
            }

            private void ComposerController_ExceptionLogged(object sender, ComposerExceptionEventArgs e)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    WriteComposerLogToOutputWindow(ErrorHelper.GetExceptionDetailsText(e.Exception));
                }));
            }

            /// <summary>
            /// Removes last new line   character from given text.
            /// </summary>
            private static string TrimLastNewline(string text)
            {
                // Removes only one line ending. Examples: "done\r\n" gives "done", "a\n\n" gives
                // "a\n", and null gives "".
                if (string.IsNullOrEmpty(text))
                {
                    return string.Empty;
                }

                if (text.EndsWith("\r\n"))
                {
                    return text.Remove(text.Length - 2);
                }

                if (text.EndsWith("\r") || text.EndsWith("\n"))
                {
                    return text.Remove(text.Length - 1);
                }

                return text;
            }

            /// <summary>
            /// Writes given log into Composer output pane.
            /// </summary>
            /// <param name="logText">Text to be written.</param>
            private void WriteComposerLogToOutputWindow(string logText)
            {
                // Each line goes to the pane when one exists and to the session status, which the
                // progress window displays.
                var outputPane = GetComposerOutputPane();
                if (outputPane != null)
                {
                    outputPane.WriteLine(logText);
                }

                Session.UpdateStatus(logText);
            }

            private void WriteComposerLogToOutputWindow(ComposerLogEventArgs args)
            {
                var text = TrimLastNewline(args.LogText);

                WriteComposerLogToOutputWindow(text);
            }

            #endregion

            #region IComposerLaunchConfigurationProvider
            /// <summary>
            /// Builds a fresh configuration on each call, and the php.ini is prepared for the
            /// interpreter given to the session.
            /// </summary>
            public async Task<ComposerLaunchConfiguration> GetConfigurationAsync()
            {
                return new ComposerLaunchConfiguration
                {
                    PathToPhpExecutable = this._phpExe,
                    PathToPhpIni = PreparePhpIniForComposer(this._phpExe),
                };
            }

            /// <summary>
            /// Prepares php.ini that removes all 'zend_extension' items.
            /// </summary>
            private static string PreparePhpIniForComposer(string phpExe)
            {
                // With no interpreter path there is no prepared ini, and PathToPhpIni stays null.
                if (string.IsNullOrEmpty(phpExe))
                {
                    return null;
                }

                var config = new Renvilia.PHP.Nodes.Environments.Config.PhpPureConfiguration(phpExe, false);
                return config.PreparePHPIniForCliTasks();
            }
            #endregion
        }
    }
}
