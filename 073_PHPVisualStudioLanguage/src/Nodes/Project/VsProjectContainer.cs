/*
 * Abstract base for Visual Studio-hosted PHP project containers, adapting the shared
 * `ProjectContainer` to the IDE's global work queues. Newly enqueued files go to the analysis
 * queue, and idle and load-pending state are also derived from the global queues. Framework
 * re-evaluation and the update-completed notification are debounced through two delay actions,
 * which the constructor wires up and `Dispose` tears down. The container also resolves phar
 * archives through its own references and then its referenced projects, and acts as its own logger
 * writing to the IDE output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Renvilia.PHP.Nodes;
using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Providers;
using Renvilia.VisualStudio.Shell;
using PHP.VisualStudio.Language.Ast.Analysis;
using PHP.VisualStudio.Language.Nodes.Builtin;
using PHP.VisualStudio.Language.Nodes.Helpers;
using PHP.VisualStudio.Language.Nodes.Project.Containers;

namespace PHP.VisualStudio.Language.Nodes.Project
{
    [DebuggerDisplay("Project: {ProjectName}")]
    internal abstract class VsProjectContainer : ProjectContainer, IProjectWithPharFiles, IProjectLogger
    {
        internal PharReferencesProvider.PharReferences PharReferences => PharReferencesProvider.PharReferences.GetOrCreate(this);

        /// <summary>
        /// The project's own phar references are checked first. Then each referenced project that
        /// carries phar files is asked in turn, and the first non-null result is returned.
        /// </summary>
        public override IPharProject GetPharFile(string pharFilePath)
        {
            return
                PharReferences?.GetPharByFileName(pharFilePath) ??
                References.OfType<IProjectWithPharFiles>().Select(p => p.GetPharFile(pharFilePath)).FirstOrDefault(p => p != null);
        }

        #region DelayActions

        /// <summary>Notifies subscribers that update completed on this project.</summary>
        private readonly DelayAction _lazyUpdateCompleted = new DelayAction();

        /// <summary>Reevaluates project frameworks.</summary>
        private readonly DelayAction _lazyUpdateFrameworks = new DelayAction();

        #endregion

        /// <summary>
        /// The constructor subscribes to the global process queue. `Dispose` must unsubscribe,
        /// because the singleton's event otherwise keeps referencing this container.
        /// </summary>
        protected VsProjectContainer()
            : base()
        {
            // register events
            _lazyUpdateFrameworks.Elapsed += (sender, e) => UpdateFrameworks();
            _lazyUpdateCompleted.Elapsed += (sender, e) => RaiseUpdateCompleted();

            ProcessPhpQueue.Instance.OnTasksCompleted += OnTasksCompleted;
        }

        protected override void RaiseEvent(EventHandler handlers)
        {
            GuardedOperations.RaiseEvent(this, handlers);
        }

        protected override void RaiseEvent<TArgs>(EventHandler<TArgs> handlers, TArgs args)
        {
            GuardedOperations.RaiseEvent(this, handlers, args);
        }

        /// <summary>
        /// Gets a value indicating whether file node is opened in any editor.
        /// </summary>
        protected override bool IsOpenedInEditor(IFileInfo node) => node.Ast.GetTextSnapshot() != null;

        /// <summary>
        /// Plugin-defined frameworks come first, followed by one result per registered framework
        /// resolver.
        /// </summary>
        protected override IEnumerable<IProjectFrameworks> ResolveFrameworks() =>
            ResolveBuiltinFrameworks() // Frameworks defined in the plugin
                .Concat(NodesParts.FrameworkResolvers.Select(p => p.ResolveFrameworks(this)));

        protected override IEnumerable<IProjectReferences> ResolveReferences()
            => NodesParts.ReferenceProviders.Select(p => p.GetReferences(this));

        /// <summary>
        /// Re-evaluation is scheduled 3 seconds later and subscribers are notified, but only while
        /// the framework list is valid. While it is being rebuilt, the change is ignored.
        /// </summary>
        protected override void OnFrameworksChanged(object sender, FrameworksChangedEventArgs e)
        {
            if (_frameworksValid)
            {
                // evaluate in 3s:
                _lazyUpdateFrameworks.InvokeAfter(3000);
                base.OnFrameworksChanged(sender, e);
            }

            // case else:, frameworks are being recalculated, iterating here -> can cause error
        }

        protected override IPhpFrameworkProjectSession CreateFrameworkSession(IPhpFramework framework) => new FrameworkProjectSession(this, framework);

        #region Node Queue

        public override void EnqueueNode(IFileInfo file)
        {
            AnalysisQueue.Instance.Enqueue(file);
            base.EnqueueNode(file);
        }

        /// <summary>
        /// A reanalysis pass skips the analysis queue, so only first-time enqueues reach it; the
        /// base class sees both.
        /// </summary>
        public override void EnqueueNodes(IEnumerable<IFileInfo> files, bool isreanalysis)
        {
            if (!isreanalysis)
            {
                AnalysisQueue.Instance.Enqueue(files);
            }

            base.EnqueueNodes(files, isreanalysis);
        }

        #endregion

        /// <summary>
        /// Phar entries under the prefix are dropped before the file nodes under that same prefix.
        /// </summary>
        public override void RemoveNodesWithinDirectory(ReadOnlySpan<char> prefix)
        {
            this.PharReferences.RemovePharInDirectory(prefix);
            base.RemoveNodesWithinDirectory(prefix);
        }

        /// <summary>
        /// The user counts as idle only when the base check passes and both global queues hold
        /// fewer than 8 items; with 8 queued analyses the project is busy.
        /// </summary>
        public override bool IsUserIdle => base.IsUserIdle && AnalysisQueue.Instance.Count < 8 && ProcessPhpQueue.Instance.Count < 8;

        // use faster operation then Count
        public override bool IsLoadPending => ProcessPhpQueue.Instance.NewItemsPending != 0 || base.IsLoadPending;

        public override IProjectLogger Logger => this;

        private void OnTasksCompleted(object sender, EventArgs e)
        {
            CheckIfUpdateCompleted();
        }

        /// <summary>
        /// The completion notice is scheduled 500 ms later only when the process queue is empty,
        /// the container is not disposed, and no referenced common container still has a load
        /// pending.
        /// </summary>
        protected override void CheckIfUpdateCompleted()
        {
            if (ProcessPhpQueue.Instance.Count == 0 && !IsDisposed)
            {
                if (this.EnumerateReferences().OfType<ICommonProjectContainer>().All(p => !p.IsLoadPending))
                {
                    _lazyUpdateCompleted.InvokeAfter(500);
                }
            }
        }

        /// <summary>
        /// Delay actions are disposed before the base class, so no pending timer fires into a
        /// disposed container.
        /// </summary>
        public override void Dispose()
        {
            // unregister events and dispose them
            _lazyUpdateFrameworks.Dispose();
            _lazyUpdateCompleted.Dispose();

            ProcessPhpQueue.Instance.OnTasksCompleted -= OnTasksCompleted;

            base.Dispose();
        }

        public override IEnumerable<IKeywordNode> Keywords => BuiltinNodes.GlobalKeywords.Concat(BuiltinNodes.UserKeywords);

        public override IEnumerable<IKeywordNode> PHPDocKeywords => BuiltinNodes.PHPDocKeywords.Values.Concat(BuiltinNodes.UserPhpDocKeywords);

        /// <summary>
        /// Messages go to the IDE output prefixed by kind, e.g. "PHP [error] parse failed".
        /// </summary>
        void IProjectLogger.Log(bool isError, string message)
        {
            ShellUtils.OutputMessage($"PHP [{(isError ? "error" : "info")}] {message}", false);
        }
    }
}
