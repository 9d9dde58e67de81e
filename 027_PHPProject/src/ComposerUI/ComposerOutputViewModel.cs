/*
 * Runs Composer commands one at a time on a dedicated background thread and shows their output and
 * status in a WPF window. Callers queue commands from any thread, and a shared lock plus Monitor
 * pulses wake the worker whenever the queue or the executing flag changes. The worker dequeues a
 * command, starts it through a commander from the controller, then blocks until the completion
 * event or Cancel clears the executing flag. Commander log events are posted to the UI dispatcher,
 * where each line is appended to a FlowDocument and the status text is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Renvilia.PHP.Composer;
using Renvilia.PHP.Composer.Commands;
using Renvilia.VisualStudio.Shell;
using PHP.Project.Composer;
using ShellResources = Renvilia.VisualStudio.Resources;

namespace PHP.Project.ComposerUI
{
    /// <summary>
    /// Encapsulates the view model part of MVVM providing properties to
    /// show composer output.
    /// </summary>
    internal class ComposerOutputViewModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Describes one queued command: either a free-form argument string or a package install,
        /// local or global. Two instances are equal when their rendered command lines match, which
        /// is what lets QueueCommand drop duplicates.
        /// </summary>
        private class QueuedComposerCommandInfo : EventArgs
        {
            public QueuedComposerCommandInfo(string arguments)
            {
                this.Name = arguments;
                this.IsFreeformArgumentCommand = true;
            }

            public QueuedComposerCommandInfo(string name, string version)
            {
                this.Name = name;
                this.Version = version;
                // The two-argument form means a global install; the three-argument constructor
                // chains here and then turns this flag back off.
                this.IsGlobalInstall = true;
                this.IsFreeformArgumentCommand = false;
            }

            public QueuedComposerCommandInfo(string name, string version, bool isDevelopment) : this(name, version)
            {
                this.IsDevelopment = isDevelopment;
                this.IsGlobalInstall = false;
            }

            /// <summary>
            /// Gets a value indicating whether name is used to indicate global commands
            /// e.g. 'install' or 'y'
            /// </summary>
            public bool IsFreeformArgumentCommand { get; private set; }

            /// <summary>
            /// Free-form commands keep their whole argument string in Name, so Arguments is just
            /// another view of it.
            /// </summary>
            public string Arguments { get { return Name; } }

            public string Name { get; private set; }

            public string Version { get; private set; }

            public bool IsDevelopment { get; private set; }

            public bool IsGlobalInstall { get; private set; }

            public bool Equals(QueuedComposerCommandInfo other)
            {
                // Compares the full command text, so the same name and version queued through two
                // separate calls counts as a duplicate.
                return other != null && StringComparer.CurrentCulture.Compare(this.ToString(), other.ToString()) == 0;
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as QueuedComposerCommandInfo);
            }

            public override int GetHashCode()
            {
                return ToString().GetHashCode();
            }

            public override string ToString()
            {
                StringBuilder str = new StringBuilder("composer ");

                if (this.IsFreeformArgumentCommand) {
                    str.Append(this.Arguments);
                } else {
                    // Package installs are rendered by the argument builder from name, version and
                    // both flags; this text is what equality, hashing and the status message use.
                    str.Append(ComposerArgumentBuilder.GetInstallPackageArguments(this.Name, this.Version, this.IsDevelopment, this.IsGlobalInstall));
                }

                return str.ToString();
            }
        }

        #region Construction

        private readonly IComposerController _composerController;
#pragma warning disable IDE0052 // Remove unread private members
        /// <summary>
        /// Read by the worker loop: once set, the loop stops waiting for new commands and exits
        /// after the queue drains.
        /// </summary>
        private bool _isDisposed = false;
#pragma warning restore IDE0052 // Remove unread private members

        /// <summary>
        /// Pending commands in arrival order; every access to it happens under _lock.
        /// </summary>
        readonly Queue<QueuedComposerCommandInfo> _commandQueue = new Queue<QueuedComposerCommandInfo>();
        /// <summary>
        /// Taken around queue and executing-flag access, and used as the monitor the worker thread
        /// waits on and is pulsed through.
        /// </summary>
        readonly object _lock = new object();

        private string _statusText;
        private bool _isExecutingCommand;
        private Visibility _commandCancelVisibility;
        private bool _withErrors;
        readonly FlowDocument _output = new FlowDocument();
        /// <summary>
        /// Second words of commands that printed an &lt;error&gt; line, listed in the status
        /// message; nothing clears it, so entries accumulate for the view model's lifetime.
        /// </summary>
        readonly HashSet<string> _failedCommands = new HashSet<string>();

        /// <summary>
        /// Creates an instance of the ComposerViewModel.
        /// </summary>
        /// <param name="controller">
        /// Provides access to composer using the composer.json file and 
        /// associated project directory.
        /// </param>
        public ComposerOutputViewModel(IComposerController controller)
        {
            _composerController = controller;
            // don't need space before and after
            var style = new Style(typeof(Paragraph));
            style.Setters.Add(new Setter(Paragraph.MarginProperty, new Thickness(0)));
            _output.Resources.Add(typeof(Paragraph), style);
            this.StatusText = Resources.ComposerStatusReady;
            // Marked as a background thread so it does not keep the process alive; it starts at
            // once and waits for the first queued command.
            _worker = new Thread(this.Run);
            _worker.Name = "composer UI Execution";
            _worker.IsBackground = true;
            _worker.Start();
        }

        #endregion

        #region Model-based properties

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            // Raised on the calling thread, which for IsExecutingCommand can be the worker thread.
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Notifies the background processing thread that state might have changed
        /// so it should check if a new command should be run maybe.
        /// </summary>
        private void Pulse()
        {
            lock (_lock)
            {
                // Wakes the worker from Monitor.Wait in Run so it re-checks its wait condition;
                // the lock is required because Monitor.PulseAll throws unless the caller owns the
                // monitor.
                Monitor.PulseAll(_lock);
            }
        }

        private CancellationTokenSource _cancellationSource;

        /// <summary>
        /// Creates a new cancellation token and allocates a new cancellation source.
        /// The old source will be disposed.
        /// </summary>
        private CancellationToken NewCancellation()
        {
            // Called by the worker before each command; replacing the source means Cancel only
            // reaches the most recent command.
            if (_cancellationSource != null)
                _cancellationSource.Dispose();
            return (_cancellationSource = new CancellationTokenSource()).Token;
        }

        public string StatusText
        {
            get { return _statusText; }
            set { _statusText = value; OnPropertyChanged(); }
        }

        public bool WithErrors
        {
            get { return _withErrors; }
            set { _withErrors = value; OnPropertyChanged(); }
        }

        public bool IsExecutingCommand {
            get {
                lock (_lock) {
                    return _isExecutingCommand;
                }
            }

            set
            {
                lock (_lock) {
                    _isExecutingCommand = value;
                    // Pulsing here lets the worker, blocked while a command runs, wake as soon as
                    // the flag drops to false.
                    Pulse();
                }

                OnPropertyChanged();
                OnPropertyChanged(nameof(ExecutionProgressVisibility));
                OnPropertyChanged(nameof(ExecutionIdleVisibility));
                OnPropertyChanged(nameof(IsCancellable));
            }
        }

        public Visibility ExecutionIdleVisibility => IsExecutingCommand ? Visibility.Collapsed : Visibility.Visible;

        public Visibility ExecutionProgressVisibility => IsExecutingCommand ? Visibility.Visible : Visibility.Collapsed;

        public Visibility CommandCancelVisibility
        {
            get { return _commandCancelVisibility; }
            set { _commandCancelVisibility = value; OnPropertyChanged(); }
        }

        private void SetCancellable(bool cancellable) {
            this.CommandCancelVisibility = cancellable ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// When not on main thread, dispatch to main thread with
        /// Application.Current.Dispatcher.BeginInvoke().
        /// </summary>
        public void SetCancellableSafe(bool cancellable)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                SetCancellable(cancellable);
            }));
        }

        public bool IsCancellable {
            get {
                lock (_lock) {
                    // True while anything is pending or running, e.g. one running command with an
                    // empty queue still allows cancelling.
                    return _commandQueue.Any() || this.IsExecutingCommand;
                }
            }
        }

        #endregion

        public void Cancel()
        {
            lock (_lock)
            {
                // Clearing the queue first means the worker, woken by the flag change below, finds
                // nothing to run and returns to waiting.
                _commandQueue.Clear();
                // Signals the running command's token; how quickly it stops depends on how the
                // commander observes it.
                _cancellationSource?.Cancel();
                this.IsExecutingCommand = false;
            }
            UpdateStatusMessage();
            OnPropertyChanged(nameof(IsCancellable));
        }

        private void QueueCommand(QueuedComposerCommandInfo info)
        {
            lock (_lock) {
                // Skips a command whose text matches one already queued or the one now running,
                // e.g. a second identical require request while the first is executing.
                if (_commandQueue.Contains(info) || (_isExecutingCommand && info.Equals(_currentCommand)))
                    // redundant command
                    return;
                _commandQueue.Enqueue(info);
                Monitor.PulseAll(_lock);
            }

            UpdateStatusMessageSafe();
            OnPropertyChanged(nameof(IsCancellable));
        }

        public void QueueCommand(string arguments)
        {
            this.QueueCommand(new QueuedComposerCommandInfo(arguments));
        }

        public void QueueCommand(string command, string arguments)
        {
            // Joins command and arguments with a space into one free-form line, e.g. "require" and
            // "foo/bar" give "require foo/bar".
            this.QueueCommand(string.Format("{0} {1}", command, arguments));
        }

        public void QueueInstallPackage(string name, string version, bool isDevelopment)
        {
            QueueCommand(new QueuedComposerCommandInfo(name, version, isDevelopment));
        }

        public void QueueInstallGlobalPackage(string name, string version)
        {
            QueueCommand(new QueuedComposerCommandInfo(name, version));
        }

        async Task ExecuteAsync(QueuedComposerCommandInfo info, CancellationToken cancellation)
        {
            // Set first so the worker loop, which returns to its wait right after starting this
            // task, blocks until completion or Cancel.
            this.IsExecutingCommand = true;
            IComposerCommander cmdr = null;
            try {
                // Handlers are attached before the command starts so none of its output is missed.
                lock (_lock)
                {
                    cmdr = _composerController.CreateComposerCommander();
                    cmdr.OutputLogged += commander_OutputLogged;
                    cmdr.ErrorLogged += commander_ErrorLogged;
                    cmdr.ExceptionLogged += commander_ExceptionLogged;
                    cmdr.CommandCompleted += commander_CommandCompleted;
                    _commander = cmdr;
                }
                // Free-form commands pass their raw arguments; installs choose the global or
                // project path by IsGlobalInstall, and IsDevelopment is used only for project
                // installs.
                if (info.IsFreeformArgumentCommand) {
                    await cmdr.ExecuteComposerCommandAsync(info.Arguments, cancellation);
                } else {
                    if (info.IsGlobalInstall) {
                        await cmdr.InstallGlobalPackageByVersionAsync(info.Name, info.Version, cancellation);
                    } else {
                        await cmdr.InstallPackageByVersionAsync(info.Name, info.Version, info.IsDevelopment, cancellation);
                    }
                }
            } finally {
                // Detaching in finally means events the commander raises after this point,
                // including after an exception, no longer reach the document.
                lock (_lock) {
                    _commander = null;
                    if (cmdr != null)
                    {
                        cmdr.OutputLogged -= commander_OutputLogged;
                        cmdr.ErrorLogged -= commander_ErrorLogged;
                        cmdr.ExceptionLogged -= commander_ExceptionLogged;
                        cmdr.CommandCompleted -= commander_CommandCompleted;
                    }
                }
            }
        }

        void HandleCompletionSafe()
        {
            UpdateStatusMessage();
            OnPropertyChanged(nameof(IsCancellable));
        }

        void commander_CommandCompleted(object sender, ComposerCommandCompletedEventArgs e)
        {
            // Clearing the flag pulses the worker so the next queued command can start right away.
            this.IsExecutingCommand = false;
            Application.Current.Dispatcher.BeginInvoke(new Action(HandleCompletionSafe));
        }

        public FlowDocument Output => _output;

        public event EventHandler OutputWritten;

        private void OnOutputWritten()
        {
            OutputWritten?.Invoke(this, EventArgs.Empty);
        }

        string Preprocess(string source)
        {
            // Drops one trailing newline so the split below gives no empty final paragraph, e.g.
            // "a\r\nb\r\n" becomes two lines instead of three.
            return source.EndsWith(Environment.NewLine) ? source.Substring(0, source.Length - Environment.NewLine.Length) : source;
        }

        /// <summary>
        /// Runs on the UI thread. Every line becomes a paragraph; a line starting "composer " with
        /// "&lt;error&gt;" or "&lt;warning&gt;" next gets that tag colored.
        /// </summary>
        private void WriteLines(string text, bool forceError)
        {
            text = Preprocess(text);
            if (forceError)
                this.WithErrors = true;

            // Both CRLF and bare LF separate lines; empty lines in the middle are kept as empty
            // paragraphs.
            var lines = text.Split(new string[]{"\r\n", "\n"}, StringSplitOptions.None);

            foreach (var line in lines)
            {
                var processedLine = line;
                var paragraph = new Paragraph();
                if (processedLine.StartsWith("composer ")) {
                    paragraph.Inlines.Add(new Run(processedLine.Substring(0, 9)));
                    processedLine = processedLine.Length > 9 ? processedLine.Substring(9) : string.Empty;

                    if (processedLine.StartsWith("<error>")) {
                        this.WithErrors = true;
                        // Records the second space-separated word of the running command, e.g.
                        // "require foo/bar" records "foo/bar"; a package install's Arguments is
                        // its bare name, so a name without spaces adds nothing.
                        var arguments = _currentCommand.Arguments.Split(new[] { ' ' });
                        if (arguments.Length >= 2) {
                            _failedCommands.Add(arguments[1]);
                        }

                        // The seven characters here are "<error>", shown in red; the rest of the
                        // line follows as plain text.
                        paragraph.Inlines.Add(new Run(processedLine.Substring(0, 7)) {
                            Foreground = Brushes.Red
                        });
                        processedLine = processedLine.Length > 7 ? processedLine.Substring(7) : string.Empty;
                    } else if (processedLine.StartsWith("<warning>")) {
                        paragraph.Inlines.Add(new Run(processedLine.Substring(0, 9)) {
                            Foreground = Brushes.Yellow
                        });
                        processedLine = processedLine.Length > 9 ? processedLine.Substring(9) : string.Empty;
                    }
                }
                paragraph.Inlines.Add(new Run(processedLine));
                _output.Blocks.Add(paragraph);
            }

            OnOutputWritten();
        }

        internal void commander_ExceptionLogged(object sender, ComposerExceptionEventArgs e)
        {
            // Each logger posts to the dispatcher because the FlowDocument belongs to the UI
            // thread; exception and error output also mark the run as having errors.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                this.WriteLines(Composer.ErrorHelper.GetExceptionDetailsText(e.Exception), true);
            }));
        }

        internal void commander_ErrorLogged(object sender, ComposerLogEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                this.WriteLines(e.LogText, true);
            }));
        }

        internal void commander_OutputLogged(object sender, ComposerLogEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                this.WriteLines(e.LogText, false);
            }));
        }

        void UpdateStatusMessage()
        {
            bool isExecutingCommand;
            QueuedComposerCommandInfo currentCommand;
            int queueCount;
            lock (_lock)
            {
                // Takes a consistent snapshot under the lock, then formats outside it so string
                // work does not hold up the worker.
                isExecutingCommand = IsExecutingCommand;
                currentCommand = _currentCommand;
                queueCount = _commandQueue.Count;
            }
            string message;
            var failedComposerPackages = string.Join(", ", _failedCommands);
            // Picks one of six resource formats by running state, queued count and WithErrors,
            // e.g. running with two queued and no errors uses ComposerStatusExecutingQueued with
            // the command text and 2.
            if (isExecutingCommand && currentCommand != null) {
                var cmd = currentCommand.ToString();
                if (queueCount > 0) {
                    message = this.WithErrors ? string.Format(Resources.ComposerStatusExecutingQueuedErrors, cmd, queueCount, failedComposerPackages) : string.Format(Resources.ComposerStatusExecutingQueued, cmd, queueCount, failedComposerPackages);
                } else {
                    message = this.WithErrors ? string.Format(Resources.ComposerStatusExecutingErrors, cmd, failedComposerPackages) : string.Format(Resources.ComposerStatusExecuting, cmd, failedComposerPackages);
                }
            } else {
                message = this.WithErrors ? string.Format(Resources.ComposerStatusReadyWithErrors, failedComposerPackages) : string.Format(Resources.ComposerStatusReady, failedComposerPackages);
            }
            this.StatusText = message;
        }

        void UpdateStatusMessageSafe()
        {
            // actual messages are passed through dispatcher
            Application.Current.Dispatcher.BeginInvoke(new Action(this.UpdateStatusMessage));
        }

        #region Background processing

        /// <summary>
        /// _currentCommand is written by the worker and read by status, duplicate and output code;
        /// _commander holds a commander only while a command runs.
        /// </summary>
        readonly Thread _worker;
        QueuedComposerCommandInfo _currentCommand;
        IComposerCommander _commander;

        void Run()
        {
            int queueCount = 0;
            // Keeps going after Dispose while commands remain, so already queued commands still
            // start before the thread ends.
            while (!_isDisposed || queueCount > 0)
            {
                // inner scope to avoid holding the lock for so long.
                lock (_lock)
                {
                    // Waits while there is nothing to do and not disposed, while there is no
                    // controller, or while a command runs; after Dispose with an empty queue and
                    // nothing running it falls through with no command and the outer loop ends.
                    while ((_commandQueue.Count == 0 && !_isDisposed) ||
                        _composerController == null || this.IsExecutingCommand)
                        Monitor.Wait(_lock);

                    if (_commandQueue.Count > 0) {
                        _currentCommand = _commandQueue.Dequeue();
                    } else {
                        _currentCommand = null;
                    }
                    queueCount = _commandQueue.Count;
                }
                if (_currentCommand != null)
                {
                    // The task is not awaited: the worker moves on and blocks in the wait above
                    // until the command completes, and faults are only reported to telemetry.
                    ExecuteAsync(_currentCommand, this.NewCancellation()).ContinueWith(
                        t => {
                            if (t.Exception != null)
                                Services.Telemetry.TrackException(t.Exception);
                        });

                    UpdateStatusMessageSafe();
                }
            }
        }

        #endregion

        public void Dispose()
        {
            // Commands already queued still run; the worker, woken by the pulse below, exits only
            // once the queue is empty, and OutputWritten subscribers such as the window's scroll
            // handler are dropped.
            _isDisposed = true;
            OutputWritten = null;
            Pulse();
        }
    }
}
