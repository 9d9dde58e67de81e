/*
 * Decides whether a named PHP framework is active in a project. It is enabled when an enabler
 * service turns it on explicitly, or when every required class, function, constant and composer
 * package is present. The first UpdateHasFramework call subscribes to container events. After
 * that, file additions, reference changes and composer changes recompute the state, and bursts of
 * file additions are collapsed through a one-shot timer. The last result is cached in
 * _hasFramework, so the log message and FrameworksChanged fire only when the state flips. Dispose
 * stops the timer, unsubscribes and drops all subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;


using Renvilia.PHP.Nodes.Frameworks;
using Renvilia.PHP.Nodes.Project;
using Renvilia.PHP.Nodes.Tables;
using Renvilia.PHP.Syntax;
using PHP.VisualStudio.Language.Nodes.Composer.Model;
using PHP.VisualStudio.Language.Nodes.Composer;
using PHP.VisualStudio.Language.Nodes.Project;
using PHP.VisualStudio.Language.Nodes.Helpers;

namespace PHP.VisualStudio.Language.Nodes.Frameworks.Helpers
{
    sealed class PhpFrameworkEnabler : IProjectFrameworks
    {
        /// <summary>
        /// Used in log messages and as the key passed to IFrameworkEnablerService.IsEnabled.
        /// </summary>
        readonly string frameworkName;
        readonly IProject project;
        /// <summary>
        /// Called on every read of Frameworks while the framework is enabled, so each read gets the
        /// instance the factory returns at that moment.
        /// </summary>
        readonly Func<IProject, IPhpFramework> frameworkFactory;

        /// <summary>
        /// Determines the global name is defined.
        /// </summary>
        readonly QualifiedName[] requiredClasses;

        /// <summary>
        /// Determines the global function is defined.
        /// </summary>
        readonly QualifiedName[] requiredFunctions;

        /// <summary>
        /// Determines the global constant is defined.
        /// </summary>
        readonly QualifiedName[] requiredConstants;

        /// <summary>
        /// Determines packages for "composer.json"
        /// </summary>
        readonly string[] requiredPackages;

        /// <summary>
        /// Timer that delays the update.
        /// </summary>
        readonly Timer _delayupdate;

        /// <summary>
        /// Due time of the one-shot timer that Container_NodeUpdated arms for additions close to
        /// the previous update.
        /// </summary>
        static TimeSpan DelayUpdateSpan => TimeSpan.FromSeconds(0.5); // delay 500ms:  stability + responsivity

        /// <summary>
        /// Gets value indicating whether the object has been disposed.
        /// </summary>
        public bool IsDisposed => _disposed != 0;

        /// <summary>
        /// Time of the last recompute. Container_NodeUpdated compares it against one second to
        /// choose between an immediate and a delayed update.
        /// </summary>
        DateTime _lastUpdate = DateTime.UtcNow;

        public PhpFrameworkEnabler(
            string frameworkName,
            IProject project,
            Func<IProject, IPhpFramework> frameworkFactory,
            QualifiedName[]? requiredClasses = null,
            QualifiedName[]? requiredFunctions = null,
            QualifiedName[]? requiredConstants = null,
            string[]? requiredPackages = null)
        {
            this.frameworkName = frameworkName ?? throw new ArgumentNullException(nameof(frameworkName));
            this.project = project ?? throw new ArgumentNullException(nameof(project));
            this.frameworkFactory = frameworkFactory ?? throw new ArgumentNullException(nameof(frameworkFactory));
            // Missing lists become empty arrays so the loops in IsEnabled skip those checks. With
            // no requirements at all, IsEnabled returns true until disposal.
            this.requiredClasses = requiredClasses ?? Array.Empty<QualifiedName>();
            this.requiredFunctions = requiredFunctions ?? Array.Empty<QualifiedName>();
            this.requiredConstants = requiredConstants ?? Array.Empty<QualifiedName>();
            this.requiredPackages = requiredPackages ?? Array.Empty<string>();

            // Created disarmed, with infinite due time and period. Only Container_NodeUpdated arms
            // it, and always as a single shot.
            this._delayupdate = new Timer(Timer_OnUpdate, this, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        void Timer_OnUpdate(object thisObj)
        {
            UpdateHasFramework(raiseEvents: true);
        }

        /// <summary>
        /// Subscribes to composer changes only when packages are required, because otherwise they
        /// cannot affect IsEnabled.
        /// </summary>
        void HookEvents(IProjectContainer container)
        {
            container.NodeUpdated += Container_NodeUpdated;
            container.ReferencesChanged += Container_ReferencesChanged;

            if (this.requiredPackages.Length != 0)
            {
                var composerService = container.GetService<IComposerNodesCollection>();
                if (composerService != null)
                {
                    composerService.OnComposerNodeChanged += Composer_OnComposerNodeChanged;
                }
            }
        }

        void UnhookEvents(IProjectContainer container)
        {
            container.NodeUpdated -= Container_NodeUpdated;
            container.ReferencesChanged -= Container_ReferencesChanged;

            var composerService = container.GetService<IComposerNodesCollection>();
            if (composerService != null)
            {
                composerService.OnComposerNodeChanged -= Composer_OnComposerNodeChanged;
            }
        }

        private void Composer_OnComposerNodeChanged(object sender, ComposerNodeChangeEventArgs e)
        {
            UpdateHasFramework(raiseEvents: true);
        }

        void Container_NodeUpdated(IFileInfo node, string code, ContainerUpdateFlags flags)
        {
            // Only additions trigger a recompute; updates without the Added flag are ignored here.
            if ((flags & ContainerUpdateFlags.Added) != 0 && !IsDisposed)
            {
                // Example: if the last recompute was 3 s ago, the pending timer is cancelled and
                // the state is recomputed now. If it was 0.4 s ago, the timer is re-armed for 0.5
                // s, and each further addition inside that second pushes the update back again.
                if ((DateTime.UtcNow - _lastUpdate) > TimeSpan.FromSeconds(1))
                {
                    // update now
                    _delayupdate.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
                    UpdateHasFramework(raiseEvents: true);
                }
                else
                {
                    // start delayed task:
                    _delayupdate.Change(DelayUpdateSpan, Timeout.InfiniteTimeSpan);
                }
            }
        }

        void Container_ReferencesChanged(object sender, EventArgs e)
        {
            UpdateHasFramework(raiseEvents: true);
        }

        /// <summary>
        /// Returns the current enabled state and lazily hooks container events. raiseEvents
        /// controls whether a state change is announced through FrameworksChanged.
        /// </summary>
        bool UpdateHasFramework(bool raiseEvents = false)
        {
            if (IsDisposed)
            {
                // framework is not enabled if project is already finished
                return false;
            }

            // hook events
            if (Interlocked.Exchange(ref _hooked, 1) == 0)
            {
                // The exchange returns 0 only on the first call, so hooking happens at most once.
                // If the project is not an IProjectContainer, nothing is hooked but the flag stays
                // set.
                if (project is IProjectContainer container) HookEvents(container);
            }

            // Stamped before the check, so additions arriving during or just after this recompute
            // go through the timer.
            _lastUpdate = DateTime.UtcNow;

            var hasFramework = IsEnabled;
            var hasFrameworkNumeric = hasFramework ? 1 : 0;

            // Stores the new state and compares it with the previous one. _hasFramework starts at
            // 0, so a first result of enabled is logged, while a first result of disabled is
            // silent.
            if (Interlocked.Exchange(ref _hasFramework, hasFrameworkNumeric) != hasFrameworkNumeric)
            {
                // logging
                project.LogMessage(frameworkName + " support " + (hasFramework ? "enabled" : "disabled") + " ...");

                // The Frameworks getter calls without raiseEvents, so reading it can record and
                // log a change without firing FrameworksChanged.
                if (raiseEvents)
                {
                    FrameworksChanged?.Invoke(this, new FrameworksChangedEventArgs(project));
                }
            }

            return hasFramework;
        }

        int _hasFramework;
        int _hooked;

        /// <summary>
        /// Determines whether the framework is enabled for given project.
        /// </summary>
        public bool IsEnabled
        {
            // Checks run in order and return false at the first missing class, function, constant
            // or package.
            get
            {
                // Check if not stopped:
                if (IsDisposed) return false;

                // Handle explicit IFrameworkEnablerService:
                var enablerService = project.GetService<IFrameworkEnablerService>();
                // The service can only force the framework on. If it reports false, the
                // requirement checks still run.
                if (enablerService?.IsEnabled(frameworkName) == true) return true;

                for (int i = 0; i < requiredClasses.Length; i++)
                {
                    var q = requiredClasses[i];
                    if (project.Tables.GetClass(q) == null)
                    {
                        return false;
                    }
                }

                for (int i = 0; i < requiredFunctions.Length; i++)
                {
                    var q = requiredFunctions[i];
                    if (project.Tables.GetFunction(q) == null)
                    {
                        return false;
                    }
                }

                for (int i = 0; i < requiredConstants.Length; i++)
                {
                    var q = requiredConstants[i];
                    if (project.Tables.GetConstant(q) == null)
                    {
                        return false;
                    }
                }

                if (requiredPackages.Length != 0)
                {
                    var composerService = project.GetService<IComposerNodesCollection>();
                    // Without a composer service the span is empty, so any required package makes
                    // the result false.
                    ReadOnlySpan<ComposerNode> composerNodes = (composerService != null) ? composerService.Nodes : ReadOnlySpan<ComposerNode>.Empty;
                    for (int i = 0; i < requiredPackages.Length; i++)
                    {
                        var q = requiredPackages[i];
                        if (!HasPackage(composerNodes, q, out _, out _))
                        {
                            return false;
                        }
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Takes the first composer node whose installed model has the package; nodes without an
        /// installed model are skipped.
        /// </summary>
        static bool HasPackage(ReadOnlySpan<ComposerNode> composerNodes, string q, out ComposerNode node, out PackageModel package)
        {
            foreach (var composerNode in composerNodes)
            {
                if (composerNode.InstalledModel != null && composerNode.InstalledModel.HasPackage(q, out package))
                {
                    node = composerNode;
                    return true;
                }
            }

            node = null;
            package = null;
            return false;
        }

        /// <summary>
        /// Gets the enabled frameworks.
        /// </summary>
        public IEnumerable<IPhpFramework> Frameworks => UpdateHasFramework() ? new IPhpFramework[] { frameworkFactory(project) } : EmptyArray<IPhpFramework>.Instance;

        /// <summary>
        /// Raised when frameworks change.
        /// </summary>
        public event EventHandler<FrameworksChangedEventArgs> FrameworksChanged;

        /// <summary>
        /// The timer is disposed only once, but unhooking and clearing the event run on every call.
        /// A timer callback still in flight finds IsDisposed set, and UpdateHasFramework then
        /// returns false.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _delayupdate.Dispose();
            }

            if (project is IProjectContainer container)
            {
                UnhookEvents(container);
            }

            FrameworksChanged = null;
        }

        /// <summary>
        /// Kept as an int so that Interlocked.Exchange can make disposal happen once across
        /// threads.
        /// </summary>
        int _disposed = 0;
    }
}
