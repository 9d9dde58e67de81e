/*
 * Connects one framework to one project. Callbacks and event handlers registered through the
 * session are invoked whenever the shared analysis queue reports a file of that project as
 * analysed. The session subscribes to the queue lazily, on the first registration of either kind,
 * and Dispose unsubscribes and drops every handler. IsEmpty tells whether the session still holds
 * custom data or any listener.
 */
using System;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.VisualStudio.Shell;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    /// <summary>
    /// A framework hooked into a project of the solution: its data and its callbacks after the project's files are analysed.
    /// </summary>
    internal sealed class FrameworkProjectSession : IPhpFrameworkProjectSession, IDisposable
    {
        readonly VsProjectContainer _project;
        readonly IPhpFramework _framework;
        Action<IFileInfo> _callbacks;
        EventHandler<SourceFileAnalysedEventArgs> _sourceFileAnalysed;
        /// <summary>
        /// Keeps Advise from subscribing to AnalysisQueue.Instance.FileAnalysed more than once,
        /// however many handlers are added; Dispose resets it.
        /// </summary>
        bool _advised;

        public FrameworkProjectSession(VsProjectContainer project, IPhpFramework framework)
        {
            _project = project ?? throw new ArgumentNullException(nameof(project));
            _framework = framework ?? throw new ArgumentNullException(nameof(framework));
        }

        public IProject Project => _project;

        public object Custom { get; set; }

        public event EventHandler<SourceFileAnalysedEventArgs> SourceFileAnalysed
        {
            add { _sourceFileAnalysed += value; Advise(); }
            // Removing the last handler leaves the queue subscription in place; only Dispose
            // unsubscribes.
            remove { _sourceFileAnalysed -= value; }
        }

        public void RegisterOnSourceFileAnalysed(Action<IFileInfo> callback)
        {
            _callbacks += callback ?? throw new ArgumentNullException(nameof(callback));
            Advise();
        }

        public bool IsEmpty => Custom == null && _callbacks == null && _sourceFileAnalysed == null;

        public void LogMessage(string message)
        {
            _project.Logger?.Log(false, $"{_framework.GetType().Name}: {message}");
        }

        void Advise()
        {
            if (!_advised)
            {
                _advised = true;
                AnalysisQueue.Instance.FileAnalysed += OnFileAnalysed;
            }
        }

        void OnFileAnalysed(object sender, IFileInfo file)
        {
            // The queue reports the files of every project, so comparing references keeps only the
            // files of this session's project.
            if (ReferenceEquals(file.Project, _project))
            {
                // The plain callbacks run before the event handlers are raised.
                _callbacks?.Invoke(file);
                GuardedOperations.RaiseEvent(this, _sourceFileAnalysed, new SourceFileAnalysedEventArgs(file));
            }
        }

        public void Dispose()
        {
            if (_advised)
            {
                _advised = false;
                AnalysisQueue.Instance.FileAnalysed -= OnFileAnalysed;
            }

            _callbacks = null;
            _sourceFileAnalysed = null;
        }
    }
}
