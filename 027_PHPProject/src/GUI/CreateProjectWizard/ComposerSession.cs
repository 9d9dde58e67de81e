/*
 * Runs Composer commands for the new-project wizard and sends their output to the Composer output
 * pane and to the wizard's progress reporter. The constructor builds one controller and subscribes
 * to its events. Each command goes through ExecuteCommandAsync, which shows the pane and opens a
 * fresh commander for that one call. The controller calls back into GetConfigurationAsync for the
 * PHP executable and a prepared php.ini. Dispose detaches the handlers and disposes the
 * controller, and any command after that throws ObjectDisposedException.
 */
using Renvilia.PHP.Composer;
using Renvilia.PHP.Composer.Commands;
using Renvilia.PHP.Nodes.Environments;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.VisualStudio.Shell;
using Renvilia.VisualStudio.Shell.OutputWindow;
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;

namespace PHP.Project.GUI.CreateProjectWizard
{
    class ComposerSession : INewProjectComposerSession, IDisposable, IComposerLaunchConfigurationProvider
    {
        /// <summary>
        /// Set once by Dispose, so later Dispose calls do nothing and new commands are refused.
        /// </summary>
        bool _disposed;

        string PhpExePath { get; }

        string ProjectDir { get; }

        public IComposerController Controller { get; }

        IProgress<string> Progress { get; }

        public ComposerSession(string projectDir, string phpExe, IProgress<string> progress)
        {
            ProjectDir = projectDir ?? throw new ArgumentNullException(nameof(projectDir));
            PhpExePath = phpExe ?? throw new ArgumentNullException(nameof(phpExe));

            this.Progress = progress;

            // Passing this as the configuration provider means the controller gets the PHP
            // executable and ini path from GetConfigurationAsync rather than from here.
            Controller = ComposerControllerFactory.Create(
                projectDir,
                Renvilia.VisualStudio.Composer.ComposerManager.ComposerCachePath,
                isPrivateLookup: false,
                configurationProvider: this,
                repositoryCachePath: null);

            Controller.CommandStarted += ComposerController_CommandStarted;
            Controller.OutputLogged += ComposerController_OutputLogged;
            Controller.ErrorLogged += ComposerController_ErrorLogged;
            Controller.ExceptionLogged += ComposerController_ExceptionLogged;
            Controller.CommandCompleted += ComposerController_CommandCompleted;
        }

        /// <summary>
        /// Builds the package id as vendor/name, so vendor "acme" and name "blog" give "acme/blog".
        /// It then runs composer create-project into ProjectDir with no version, preferring dist
        /// archives and never prompting.
        /// </summary>
        public Task<bool> CreateProjectAsync(string vendor, string name, CancellationToken cancellationToken)
        {
            return ExecuteCommandAsync(
                commander => commander.ExecuteComposerCommandAsync(
                    ComposerArgumentBuilder.GetCreateProjectArguments(vendor + "/" + name, null, ProjectDir, "--prefer-dist --no-interaction"),
                    cancellationToken),
                cancellationToken);
        }

        public Task<bool> InstallPackageAsync(string vendor, string name, bool development, CancellationToken cancellationToken)
        {
            return ExecuteCommandAsync(
                commander => commander.InstallPackageByVersionAsync(vendor + "/" + name, null, development, cancellationToken),
                cancellationToken);
        }

        /// <summary>
        /// Failures inside the command are caught, reported through Progress and returned as false.
        /// This includes an OperationCanceledException raised after the command started. Only the
        /// checks made before the command starts throw to the caller.
        /// </summary>
        private async Task<bool> ExecuteCommandAsync(Func<IComposerCommander, Task<bool>> action, CancellationToken cancellation)
        {
            ThrowIfDisposed();
            cancellation.ThrowIfCancellationRequested();

            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            ShowAndActivateComposerOutputPane();

            try
            {
                // Each call gets its own commander, which is disposed once the awaited command
                // finishes or throws.
                using (IComposerCommander commander = Controller.CreateComposerCommander())
                {
                    return await action(commander);
                }
            }
            catch (Exception ex)
            {
                Progress?.Report(ex.Message);
                return false;
            }
        }

        void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(ComposerSession));
            }
        }

        /// <summary>
        /// Removes the handlers before disposing the controller so that no late event reaches this
        /// session.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                Controller.CommandStarted -= ComposerController_CommandStarted;
                Controller.OutputLogged -= ComposerController_OutputLogged;
                Controller.ErrorLogged -= ComposerController_ErrorLogged;
                Controller.ExceptionLogged -= ComposerController_ExceptionLogged;
                Controller.CommandCompleted -= ComposerController_CommandCompleted;

                Controller.Dispose();

                _disposed = true;
            }
        }

        /// <summary>
        /// Any failure to get or create the pane is swallowed and yields null, so callers skip pane
        /// output instead of failing.
        /// </summary>
        IOutputPane GetComposerOutputPane()
        {
            try
            {
                return Services.OutputPaneProvider.GetOrCreatePane(
                    new Guid(StandardOutputPane.ComposerPaneGuid),
                    PHP.Project.Resources.ComposerOutputPaneTitle,
                    null);
            }
            catch
            {
                // ignore
            }

            return null;
        }

        void ShowAndActivateComposerOutputPane()
        {
            GetComposerOutputPane()?.Show();
        }

        void ComposerController_CommandStarted(object sender, EventArgs e)
        {
        }

        void ComposerController_CommandCompleted(object sender, ComposerCommandCompletedEventArgs e)
        {
        }

        void ComposerController_ErrorLogged(object sender, ComposerLogEventArgs e)
        {
            // Posted asynchronously to the UI dispatcher, so the thread that raises the event does
            // not wait for the pane or wizard updates.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => WriteComposerLogToOutputWindow(e)));
        }

        void ComposerController_OutputLogged(object sender, ComposerLogEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => WriteComposerLogToOutputWindow(e)));
        }

        void ComposerController_ExceptionLogged(object sender, ComposerExceptionEventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => WriteComposerLogToOutputWindow(PHP.Project.Composer.ErrorHelper.GetExceptionDetailsText(e.Exception))));
        }

        /// <summary>
        /// The pane gets the text unchanged. The wizard gets it with surrounding spaces, tabs,
        /// dashes and equals signs stripped, so "=== Installing ---" shows as "Installing".
        /// </summary>
        void WriteComposerLogToOutputWindow(string text)
        {
            // Output window pane
            GetComposerOutputPane()?.WriteLine(text);

            // Wizard
            Progress?.Report(text.Trim(' ', '-', '\t', '='));
        }

        void WriteComposerLogToOutputWindow(ComposerLogEventArgs args)
        {
            WriteComposerLogToOutputWindow(CommonUtils.TrimLastNewline(args.LogText));
        }

        public async Task<ComposerLaunchConfiguration> GetConfigurationAsync()
        {
            return new ComposerLaunchConfiguration
            {
                PathToPhpExecutable = PhpExePath,
                PathToPhpIni = PreparePhpIniForComposer(PhpExePath),
            };
        }

        /// <summary>
        /// Returns null for an empty path. Otherwise it prepares a php.ini for CLI tasks through an
        /// elevated host, which is disposed once the path is returned; this runs again on every
        /// configuration request.
        /// </summary>
        static string PreparePhpIniForComposer(string phpExe)
        {
            if (string.IsNullOrEmpty(phpExe))
            {
                return null;
            }

            using (var elevator = Renvilia.VisualStudio.Elevator.ElevatedHostProvider.CreateHost())
            {
                var config = new Renvilia.PHP.Nodes.Environments.Config.PhpPureConfiguration(phpExe, false);
                return config.PreparePHPIniForCliTasks(elevator);
            }
        }
    }
}
