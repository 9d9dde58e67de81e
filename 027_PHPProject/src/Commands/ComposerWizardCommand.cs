/*
 * Creates a new PHP project from a Composer package and then opens it through a shell command.
 * DoCommand reads optional "name|path|commandId" input, prepares ImportSettings, creates the
 * target folder and builds a Composer controller whose launch provider resolves a PHP executable
 * for that folder. A modal dialog collects the package choice, and an output window shows
 * Composer's progress. When the controller reports completion, the handler returns to the UI
 * thread, closes the output window and calls CreateProjectAndHandleErrors, which writes the
 * project file and raises the shell command with its path.
 */
using EnvDTE;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudioTools;
using Microsoft.VisualStudioTools.Infrastructure;
using Microsoft.VisualStudioTools.Project;
using PHP.Project.ComposerUI;
using PHP.Project.ImportWizard;
using System;
using System.ComponentModel.Design;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using PHP.Project.Composer;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using PHP.VisualStudio.Language.Nodes;

namespace PHP.Project.Commands
{
    /// <summary>
    /// Provides the command for creating a new project from a Composer package.
    /// </summary>
    internal class ComposerWizardCommand : Microsoft.VisualStudioTools.Command
    {
        private readonly PHPToolsPackage _package;
        private ComposerOutputViewModel _executeVm;
        private ComposerOutputWindow _outputWindow;

        public ComposerWizardCommand(PHPToolsPackage package)
        {
            _package = package;
        }

        /// <summary>
        /// Reports success only by raising the shell command. A project file that is missing, or
        /// any exception, falls through to the error status text at the end.
        /// </summary>
        private void CreateProjectAndHandleErrors(IVsStatusbar statusBar, ImportSettings importSettings, int commandIdToRaise, Renvilia.PHP.Composer.IComposerController controller)
        {

            try
            {
                string projectPath;
                using (new WaitDialog(Resources.StatusImportWizardStarting, Resources.ImportWizardStartingWait, _package))
                {
                    // The wait dialog stays up only while the project file is written and is
                    // disposed before the command is raised.
                    projectPath = importSettings.CreateProject(null);
                }

                if (File.Exists(projectPath))
                {
                    object _ = null;
                    // Quoting keeps a path containing spaces together as one argument for the
                    // raised command.
                    object vsProjPath = ProcessOutput.QuoteSingleArgument(projectPath);
                    // The "B" format gives the command-set GUID in braces. The quoted path is
                    // passed as the command's input value, and the output is discarded.
                    _package.DTE.Commands.Raise(typeof(VSConstants.VSStd97CmdID).GUID.ToString("B"), commandIdToRaise, ref vsProjPath, ref _);
                    statusBar.SetText("");
                    return;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Returns no detail for access errors, unlike the general case below, which also
                // writes the full exception to the activity log.
                MessageBox.Show(Resources.ErrorImportWizardUnauthorizedAccess, PHPSR.ProductName);
            }
            catch (Exception ex)
            {
                Microsoft.VisualStudio.Shell.ActivityLog.LogError(PHPSR.ProductName, ex.ToString());
                MessageBox.Show(string.Format(Resources.ErrorImportWizardException, ex.GetType().Name), PHPSR.ProductName);
            }

            statusBar.SetText(Resources.StatusImportWizardError);
        }

        public override void DoCommand(object sender, EventArgs args)
        {
            var statusBar = (IVsStatusbar)Microsoft.VisualStudio.Shell.Package.GetGlobalService(typeof(SVsStatusbar));

            statusBar.SetText(Resources.StatusImportWizardStarting);

            string projectName = null;
            string initialPath = null;
            // Default command raised after creation, replaced only when the input string supplies
            // all three parts.
            int commandIdToRaise = 217;

            var oleArgs = args as Microsoft.VisualStudio.Shell.OleMenuCmdEventArgs;
            if (oleArgs != null)
            {
                var inValueString = oleArgs.InValue as string;
                if (inValueString != null)
                {
                    // For example, "App|C:\Work\App|217" yields three parts. Any other count
                    // leaves all three defaults untouched.
                    var parts = inValueString.Split('|');
                    if (parts.Length == 3)
                    {
                        projectName = parts[0];
                        initialPath = parts[1];
                        commandIdToRaise = int.Parse(parts[2]);
                    }
                }
            }

            var importSettings = new ImportSettings(_package);

            // The name is applied before the path so the fallback path below combines the supplied
            // name.
            if (!string.IsNullOrEmpty(projectName))
            {
                importSettings.SetInitialProjectName(projectName);
            }

            if (!string.IsNullOrEmpty(initialPath))
            {
                importSettings.SetInitialSourcePath(initialPath);
            }
            else
            {
                // With no path given, the project gets its own subfolder, for example SourcePath
                // "C:\Projects" and name "App1" give "C:\Projects\App1".
                importSettings.SetInitialSourcePath(Path.Combine(importSettings.SourcePath, importSettings.ProjectName));
            }
            importSettings.UpdateIsValid();

            // The folder must exist before the controller is created on it. CreateDirectory does
            // nothing if the folder is already there.
            Directory.CreateDirectory(importSettings.SourcePath);
            var controller = Renvilia.PHP.Composer.ComposerControllerFactory.Create(importSettings.SourcePath, Renvilia.VisualStudio.Composer.ComposerManager.ComposerCachePath, false, new ComposerLaunchProvider(importSettings.SourcePath), composerFilename: null);

            _executeVm = new ComposerOutputViewModel(controller);
            _outputWindow = new ComposerOutputWindow()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.Manual,
                DataContext = _executeVm
            };

            // The event may arrive off the UI thread, so the window work is queued on the WPF
            // dispatcher. The closure keeps the status bar, settings and command id from this
            // call.
            controller.CommandCompleted += (s, e) =>
            {
                Application.Current.Dispatcher.BeginInvoke((Action<object, Renvilia.PHP.Composer.ComposerCommandCompletedEventArgs>)((ss, ee) =>
                {
                    _outputWindow.Close();
                    CreateProjectAndHandleErrors(statusBar, importSettings, commandIdToRaise, controller);
                }), sender, e);
            };

            // Nothing else happens unless the dialog returns true. Cancel or close only clears the
            // status text.
            using (var composerInstall = new ComposerCreateProjectWindow(controller, _executeVm, importSettings.SourcePath))
            {
                var result = composerInstall.ShowModal();
                if (result is true)
                {
                    // Places the output window to the left of the dialog with a 30-pixel gap,
                    // clamped to the screen edge. For example, Left 500 and Width 400 give 70,
                    // while Left 300 gives -130, clamped to 0.
                    _outputWindow.Left = Math.Max(0, composerInstall.Left - _outputWindow.Width - 30);
                    _outputWindow.Top = Math.Max(0, composerInstall.Top);
                    // Blocks until the completion handler or the user closes the window.
                    _outputWindow.ShowDialog();
                    // In case user minimized the window, bring it back to normal.
                    if (_outputWindow.WindowState == WindowState.Minimized)
                    {
                        _outputWindow.WindowState = WindowState.Normal;
                    }
                }
                else
                {
                    statusBar.SetText("");
                }
            }
        }

        /// <summary>
        /// Supplies Composer with the PHP executable resolved once, in the constructor, for the
        /// target folder.
        /// </summary>
        private class ComposerLaunchProvider : Renvilia.PHP.Composer.IComposerLaunchConfigurationProvider
        {
            readonly string _phpExe;
            readonly string _targetPath;

            public ComposerLaunchProvider(string targetPath)
            {
                _targetPath = targetPath;

                if (string.IsNullOrEmpty(_phpExe))
                {
                    // Builds a project reference from the target folder only to ask the
                    // environment resolver for its CLI PHP. If that yields null, _phpExe stays
                    // null.
                    var project = Renvilia.VisualStudio.Shell.Services.ComponentModel.GetService<INodesFactoryService>().CreateReferenceFromFolder(_targetPath, "Pre-CreateProject", null, null, true, new string[0]);
                    if (project != null)
                    {
                        _phpExe = GetProjectPhpExePath(project);
                    }
                }
            }

            /// <summary>
            /// Completes synchronously with the stored path and an empty php.ini path.
            /// </summary>
            public async Task<Renvilia.PHP.Composer.ComposerLaunchConfiguration> GetConfigurationAsync()
            {
                return new Renvilia.PHP.Composer.ComposerLaunchConfiguration
                {
                    PathToPhpExecutable = _phpExe,
                    PathToPhpIni = "",
                };
            }

            /// <summary>
            /// Get environment resolver service.
            /// </summary>
            /// <returns>Service resolver to named service or <c>null</c>.</returns>
            public static IPhpEnvironmentResolverService GetResolveEnvironmentService()
            {
                // Logs a feedback entry before returning null, so callers only need the null
                // check.
                var svc = Renvilia.VisualStudio.Shell.Services.ComponentModel.GetService<IPhpEnvironmentResolverService>();
                if (svc == null)
                {
                    Renvilia.VisualStudio.Shell.Services.IFeedbackService.LogEntry(true, "PHPProject", "IPhpEnvironmentResolverService failed.");
                    return null;
                }

                return svc;
            }

            /// <summary>
            /// Gets CLI PHP executable path associated to a project.
            /// </summary>
            /// <param name="project">Source project.</param>
            public static string GetProjectPhpExePath(IProject project)
            {
                var svc = GetResolveEnvironmentService();
                if (svc != null)
                {
                    // Environment resolution is run through the UI thread, and the calling thread
                    // waits for its result.
                    var env = Renvilia.VisualStudio.Shell.ShellUtils.GetUIThread().Invoke(() => svc.ResolveCliEnvironment(project));
                    if (env != null)
                    {
                        // path to php.exe.
                        return env.Id.Path;
                    }
                }

                return null;
            }
        }

        public override int CommandId
        {
            get { return 270; }
        }
    }
}
