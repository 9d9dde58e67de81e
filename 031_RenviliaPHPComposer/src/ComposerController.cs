/*
 * Runs Composer as a PHP script in one project folder and reports its output through events. Every
 * commander from CreateComposerCommander sends its commands into RunAsync. A one-slot semaphore
 * there makes commands from all commanders run one after another. RunAsync resolves the PHP
 * executable, finds the Composer script and starts PHP with redirected streams. It forwards each
 * line first to the commander's events and then to the controller's, waits for exit or
 * cancellation, raises completion and re-reads composer.json. RootPackage is filled by a
 * background Refresh at construction and again after each command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renvilia.PHP.Composer.Commands;
using Renvilia.PHP.Composer.Repositories;

namespace Renvilia.PHP.Composer
{
    /// <summary>
    /// Runs Composer (<c>php composer.phar ...</c>) in a project folder, one command at a time.
    /// </summary>
    sealed class ComposerController : IComposerController
    {
        readonly string _projectDir;
        readonly string _cachePath;
        readonly string _composerFilename;
        readonly string _phpIni;
        readonly IComposerLaunchConfigurationProvider _configurationProvider;
        /// <summary>
        /// A count of one lets a single command run at a time, and a second caller waits in
        /// WaitAsync.
        /// </summary>
        readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public ComposerController(string projectDir, string cachePath, IComposerLaunchConfigurationProvider configurationProvider, string composerFilename, string phpIni)
        {
            _projectDir = projectDir ?? throw new ArgumentNullException(nameof(projectDir));
            _cachePath = cachePath;
            _configurationProvider = configurationProvider;
            _composerFilename = composerFilename;
            _phpIni = phpIni;

            // Refresh runs on the thread pool, so RootPackage can still be null right after
            // construction. FinishedRefresh tells when it is set.
            Task.Run(Refresh);
        }

        public IRootPackage RootPackage { get; private set; }

        public event EventHandler FinishedRefresh;
        public event EventHandler CommandStarted;
        public event EventHandler<ComposerLogEventArgs> OutputLogged;
        public event EventHandler<ComposerLogEventArgs> ErrorLogged;
        public event EventHandler<ComposerExceptionEventArgs> ExceptionLogged;
        public event EventHandler<ComposerCommandCompletedEventArgs> CommandCompleted;

        /// <summary>Reads the project's composer.json again, after each command.</summary>
        void Refresh()
        {
            // A null filename gives the projectDir\composer.json path, while "composer-dev.json"
            // gives projectDir\composer-dev.json.
            var path = Path.Combine(_projectDir, string.IsNullOrEmpty(_composerFilename) ? "composer.json" : _composerFilename);
            // Null when the file does not exist.
            RootPackage = File.Exists(path) ? new RootPackage(path) : null;
            FinishedRefresh?.Invoke(this, EventArgs.Empty);
        }

        public IComposerCommander CreateComposerCommander() => new ComposerCommander(this);

        public void Dispose()
        {
            // Removes the FinishedRefresh handlers, so later refreshes notify no one.
            FinishedRefresh = null;
        }

        /// <summary>
        /// The Composer script: composer.phar beside this assembly, else composer.phar or composer on
        /// the PATH.
        /// </summary>
        static string FindComposer()
        {
            // The assembly's folder is searched first, then each trimmed, non-blank PATH entry. In
            // each folder composer.phar comes before composer, the first existing file wins, and
            // null means none was found.
            var here = Path.GetDirectoryName(typeof(ComposerController).Assembly.Location);
            var dirs = new[] { here }.Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator));
            return dirs.Where(d => !string.IsNullOrWhiteSpace(d))
                .SelectMany(d => new[] { Path.Combine(d.Trim(), "composer.phar"), Path.Combine(d.Trim(), "composer") })
                .FirstOrDefault(File.Exists);
        }

        internal async Task<ComposerLaunchConfiguration> GetConfigurationAsync()
        {
            // Having no provider and having a provider that names no executable both end in the
            // same exception.
            var config = _configurationProvider != null ? await _configurationProvider.GetConfigurationAsync().ConfigureAwait(false) : null;
            if (string.IsNullOrEmpty(config?.PathToPhpExecutable))
            {
                throw new ComposerCouldNotExecuteException("No PHP executable is configured to run Composer.");
            }
            return config;
        }

        /// <summary>
        /// Runs <c>composer {arguments}</c> and reports it through the commander's events and the
        /// controller's. An exception is reported through ExceptionLogged; the command then
        /// completes with exit code -1 and gives <c>false</c>.
        /// </summary>
        internal async Task<bool> RunAsync(ComposerCommander commander, string arguments, CancellationToken cancellationToken)
        {
            // Stays -1 when the command fails or is cancelled before PHP exits, which makes the
            // result false.
            int exitCode = -1;
            // Release must match a successful wait. A cancelled WaitAsync takes no slot, and
            // releasing it would let two commands run together.
            var entered = false;
            try
            {
                // Cancellation here throws OperationCanceledException, which is silently caught,
                // and completion is still raised with -1.
                await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                entered = true;

                var config = await GetConfigurationAsync().ConfigureAwait(false);
                var composer = FindComposer() ?? throw new ComposerCouldNotExecuteException("Composer (composer.phar) was not found.");
                // A php.ini from the launch configuration overrides the one given at construction.
                var ini = string.IsNullOrEmpty(config.PathToPhpIni) ? _phpIni : config.PathToPhpIni;

                // For an ini path with a space, a composer.phar path and "install", this builds
                // -c, the quoted ini path, the script path and install. Without an ini, the -c
                // part is left out.
                var psi = new ProcessStartInfo(config.PathToPhpExecutable)
                {
                    Arguments = (string.IsNullOrEmpty(ini) ? "" : "-c " + ComposerArgumentBuilder.Quote(ini) + " ") + ComposerArgumentBuilder.Quote(composer) + " " + arguments,
                    WorkingDirectory = _projectDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                // Setting these variables only when given leaves Composer's own defaults
                // otherwise.
                if (!string.IsNullOrEmpty(_cachePath)) psi.EnvironmentVariables["COMPOSER_CACHE_DIR"] = _cachePath;
                if (!string.IsNullOrEmpty(_composerFilename)) psi.EnvironmentVariables["COMPOSER"] = _composerFilename;

                using (var process = new Process { StartInfo = psi, EnableRaisingEvents = true })
                {
                    // Continuations run asynchronously so code after the await does not run inline
                    // on the thread that raises Exited.
                    var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    process.Exited += (s, e) => exited.TrySetResult(true);
                    // A null Data marks the end of the stream and is skipped. The newline is added
                    // back because line reading removes it.
                    process.OutputDataReceived += (s, e) => { if (e.Data != null) Log(commander, e.Data + Environment.NewLine, false); };
                    process.ErrorDataReceived += (s, e) => { if (e.Data != null) Log(commander, e.Data + Environment.NewLine, true); };

                    try
                    {
                        process.Start();
                    }
                    catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is FileNotFoundException)
                    {
                        // Start failures are wrapped so callers see one exception type through
                        // ExceptionLogged.
                        throw new ComposerCouldNotExecuteException("PHP could not be started: " + config.PathToPhpExecutable, ex);
                    }

                    // Composer gets no input: a question it would ask reads the end of the stream.
                    process.StandardInput.Close();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // Raised on the controller only, and only after PHP has started.
                    CommandStarted?.Invoke(this, EventArgs.Empty);

                    // Token cancellation kills the process, and InvalidOperationException is
                    // ignored because it may already have exited. Both registrations are removed
                    // before waiting on the streams.
                    using (cancellationToken.Register(() => { try { process.Kill(); } catch (InvalidOperationException) { } }))
                    using (commander.RegisterCancel(process))
                    {
                        await exited.Task.ConfigureAwait(false);
                    }

                    process.WaitForExit(); // the rest of the output
                    exitCode = process.ExitCode;
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // The same arguments object goes to the commander first, then to the controller.
                var args = new ComposerExceptionEventArgs(ex);
                commander.OnExceptionLogged(args);
                ExceptionLogged?.Invoke(this, args);
            }
            finally
            {
                // Freed before the completion events, so a waiting command can start while their
                // handlers run.
                if (entered) _gate.Release();
            }

            // Completion is raised on every path, including cancellation and exceptions.
            var completed = new ComposerCommandCompletedEventArgs(exitCode);
            commander.OnCommandCompleted(completed);
            CommandCompleted?.Invoke(this, completed);
            // Re-reads composer.json whatever the outcome.
            Refresh();

            return exitCode == 0;
        }

        /// <summary>
        /// Each line reaches the commander's handlers before the controller's, with one shared
        /// arguments object.
        /// </summary>
        void Log(ComposerCommander commander, string text, bool error)
        {
            var args = new ComposerLogEventArgs(text);
            commander.OnLogged(args, error);
            (error ? ErrorLogged : OutputLogged)?.Invoke(this, args);
        }

        /// <summary>
        /// Its events carry only the commands started through this commander, while the
        /// controller's events carry all of them.
        /// </summary>
        internal sealed class ComposerCommander : IComposerCommander
        {
            readonly ComposerController _controller;
            /// <summary>
            /// The process of this commander's running command, or null. It is read and written
            /// only under a lock on the commander.
            /// </summary>
            Process _process;

            public ComposerCommander(ComposerController controller)
            {
                _controller = controller;
            }

            public event EventHandler<ComposerLogEventArgs> OutputLogged;
            public event EventHandler<ComposerLogEventArgs> ErrorLogged;
            public event EventHandler<ComposerExceptionEventArgs> ExceptionLogged;
            public event EventHandler<ComposerCommandCompletedEventArgs> CommandCompleted;

            internal void OnLogged(ComposerLogEventArgs args, bool error) => (error ? ErrorLogged : OutputLogged)?.Invoke(this, args);
            internal void OnExceptionLogged(ComposerExceptionEventArgs args) => ExceptionLogged?.Invoke(this, args);
            internal void OnCommandCompleted(ComposerCommandCompletedEventArgs args) => CommandCompleted?.Invoke(this, args);

            /// <summary>Makes <see cref="CancelCurrentCommand"/> stop the process until the result is disposed.</summary>
            internal IDisposable RegisterCancel(Process process)
            {
                lock (this) _process = process;
                return new Unregister(this);
            }

            sealed class Unregister : IDisposable
            {
                readonly ComposerCommander _commander;
                public Unregister(ComposerCommander commander) { _commander = commander; }
                public void Dispose() { lock (_commander) _commander._process = null; }
            }

            /// <summary>
            /// Does nothing when no command is registered, and ignores the error from killing a
            /// process that has already exited.
            /// </summary>
            public void CancelCurrentCommand()
            {
                lock (this)
                {
                    try { _process?.Kill(); } catch (InvalidOperationException) { }
                }
            }

            public Task<bool> ExecuteComposerCommandAsync(string arguments, CancellationToken cancellationToken = default)
                => _controller.RunAsync(this, arguments, cancellationToken);

            /// <summary>
            /// A name of monolog/monolog, a version of ^2.0 and a development install give require,
            /// then the quoted monolog/monolog:^2.0 because ^ forces quotes, then --dev.
            /// </summary>
            public Task<bool> InstallPackageByVersionAsync(string name, string version, bool isDevelopment, CancellationToken cancellationToken = default)
                => _controller.RunAsync(this, ComposerArgumentBuilder.GetInstallPackageArguments(name, version, isDevelopment, false), cancellationToken);

            public Task<bool> InstallGlobalPackageByVersionAsync(string name, string version, CancellationToken cancellationToken = default)
                => _controller.RunAsync(this, ComposerArgumentBuilder.GetInstallPackageArguments(name, version, false, true), cancellationToken);

            public async Task<IRepository> GetRepositoryAsync()
            {
                // Called only for its exception when no PHP executable is configured, and the
                // result is discarded.
                await _controller.GetConfigurationAsync().ConfigureAwait(false);
                return ComposerRepositoryFactory.CreateDefault();
            }

            public void Dispose()
            {
                // Disposing kills this commander's running command, and that command then
                // completes through RunAsync.
                CancelCurrentCommand();
            }
        }
    }

    /// <summary>
    /// The project's composer.json.
    /// </summary>
    sealed class RootPackage : IRootPackage
    {
        /// <summary>
        /// Holds only the path. Refresh has already checked that the file exists.
        /// </summary>
        public RootPackage(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
